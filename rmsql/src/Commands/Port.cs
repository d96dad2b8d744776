/*
 * Reads or sets the port number of the Recovery Manager service on a Windows host, through remote
 * registry calls made by an SQLObject for that host. Validate picks the host and, with -n, the new
 * port. Execute pings the host and probes the connection by reading the Version value. It then
 * writes PortNo when a port was given, and otherwise reads and prints it. A portNumber of 0 means
 * query mode.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class Port : ICmd
    {
        #region Implementation of ICmd

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint result = 0;

            log = RmsShared.log;
            // A "?" sub-command fails validation with InvalidUserInput.
            if (subCmd == "?")
            {
                return (uint)ExitCodes.InvalidUserInput;
            }

            //Before we invoke the validation based on the commandflags.
            //it is important to validate loop through the dictionary to
            //see if there are any invalid or missing inputs passed from the user
            if (0 != flags.Count)
            {
                // ValidateFlags fails on an empty dictionary, so it is called only when options
                // were given. A bare "portconfig" therefore passes and queries the local host.
                result = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (result != 0)
                    return result;
            }

            // Without -s the target is the local machine's DNS host name, uppercased.
            if (flags.ContainsKey("s"))
                virtualserver = flags["s"][0].ToUpper();
            else
                virtualserver = System.Net.Dns.GetHostName().ToUpper();
            try
            {                
                if (flags.ContainsKey("n"))
                {
                    // UInt32.Parse throws on non-numeric text, a minus sign, or values above
                    // 4294967295. Each of these is reported as a format error.
                    portNumber = UInt32.Parse(flags["n"][0]);
                }
            }
            catch (Exception)
            {
                Logger.Write(log, "The input for [-n] was not in the correct format", Logger.RMSAction.TUI_Error);
                return (uint)ExitCodes.InvalidUserInput;
            }
            // 0 is reserved for query mode, so "-n 0" reads the port instead of setting it. Other
            // values must lie in 1024 to 65535: -n 80 and -n 70000 are refused, while -n 9999 is
            // accepted.
            if (portNumber != 0)
            {
                if (portNumber <= 1023 || portNumber >= 65536)
                {
                    Logger.Write(log, "Port number should be in between 1024 and 65535 " + portNumber, Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
            }
            
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            SQLObject sqlobj = null;
            string result = "";
            int ret = 0;
            // The host must answer a ping before any remote object is created. On failure the
            // ping's code is returned unchanged.
            uint pingResult = RmsShared.PingServer(virtualserver);
            if (pingResult != (uint)ExitCodes.Success)
            {
                return pingResult;
            }
            try
            {
                // Reading the Version registry value tests that the service is reachable on the
                // host. An exception is logged and treated the same as a return value of 1.
                RmsShared.CreateSQLObject(virtualserver, ref sqlobj);
                //Now check to see whether this host has sql server installed
                ret = sqlobj.OperateRemoteReg("get", "Version", null, ref result);

            }
            catch (Exception e)
            {
                Logger.Write(log, "Portconfig error: " + e.ToString(), Logger.RMSAction.Debug);
                ret = 1;
            }
            // Only a result of exactly 1 counts as failure, here and in the registry calls below.
            if (ret == 1)
            {
                Logger.Write(log, "Error: Failed to get/set the port. Could not connect to Recovery Manager " +
                                  "for SQL on server [" + virtualserver + "]\n", Logger.RMSAction.TUI_Error);
                return (uint)ExitCodes.InvalidUserInput;
            }

            if (portNumber != 0)
            {
                // The new port is written as text, and the message then asks the user to restart
                // the service on that host.
                ret = sqlobj.OperateRemoteReg("set", "PortNo", portNumber.ToString(), ref result);
                if (ret == 1)
                {
                    Logger.Write(log, "Portconfig error: can not set port.", Logger.RMSAction.Debug);
                    return (uint)ExitCodes.InvalidUserInput;
                }
                string log_string = "Updated the server [" + virtualserver + "] Port to [" +
                                 portNumber + "]\nPlease restart the service \"Recovery Manager for SQL\" on [" +
                                 virtualserver + "] to make the changes effective.\n";
                Logger.Write(log, log_string, Logger.RMSAction.TUI_Action);
            }
            else
            {
                // In query mode, result receives the stored value by reference and is printed as
                // it is.
                ret = sqlobj.OperateRemoteReg("get", "PortNo", null, ref result);

                if (ret == 1)
                {
                    Logger.Write(log, "Portconfig error: can not get port.", Logger.RMSAction.Debug);
                    return (uint)ExitCodes.InvalidUserInput;
                }
                Logger.Write(log, "Current port number is: " + result, Logger.RMSAction.TUI_Action);
            }
            return 0;
        }
        public void Usage()
        {
            Console.WriteLine("");
            Console.WriteLine("Usage:");
            Console.WriteLine("      RMSql.exe portconfig [-s <WindowsHost>] [<-n number>]");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("      -s WindowsHost Optional: Specify a Windows Host where Recovery Manager is installed");
            Console.WriteLine("                               if not specified, local hostname will be used");
            Console.WriteLine("      -n number      Optional: port number (default is 9932) ");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will query the port number that is using now ");
            Console.WriteLine("      RMSql portconfig ");
            Console.WriteLine("      The following command will change the local port to 9999 ");
            Console.WriteLine("      RMSql portconfig -n 9999");
            Console.WriteLine("      The following command will change the server SQLserver port to 9999 ");
            Console.WriteLine("      RMSql portconfig -s SQLserver -n 9999 ");
            Console.WriteLine("");
        }

        #endregion

        #region Structures
        #region Members

        private string virtualserver = "";
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private uint portNumber;

        private string log;
        #endregion
        #endregion

        /// <summary>
        /// Both -s and -n take one value, and neither is required.
        /// </summary>
        static Port()
        {
            Dictionary<string, OptionProperties> optionValues = new Dictionary<string, OptionProperties>();
            optionValues.Add("s", new OptionProperties { ArgCount = 1, Required = false });
            optionValues.Add("n", new OptionProperties { ArgCount = 1, Required = false });            
            _supportedFlags = optionValues;
        }

       

        
    }
}
