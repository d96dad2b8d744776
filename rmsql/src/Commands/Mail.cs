/*
 * Validate reads the server from -s, upper-cased, and the optional instance from -i into fields.
 * Execute then builds a SendMail from the shared data file path and those two fields, loads the
 * stored SMTP configuration and sends one fixed test message. Validate must run before Execute,
 * because Execute only reads the fields that Validate sets. The outcome is printed to the console:
 * one success line, or one of two error lines depending on whether loading or sending failed.
 */
using System;
using System.Collections.Generic;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
    /// <summary>
    /// Sends a test e-mail using the SMTP settings stored for a server and instance.
    /// </summary>
    class Mail : ICmd
    {
        /// <summary>
        /// Shared by every instance, and Validate checks the flags against it, so an unknown flag
        /// or a missing -s fails before any field is set.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;

        private string virtualserver = "";
        /// <summary>
        /// Stays empty when -i is absent, and the console message then shows "Default" in place of
        /// the instance name.
        /// </summary>
        private string instance = "";

        #region ICmd Members

        /// <summary>
        /// Unlike the other commands, any sub-command is ignored here.
        /// </summary>
        public UInt32 Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            // This starting value is overwritten by the ValidateFlags result on the next line.
            UInt32 retCode = 1;

            retCode = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (retCode != CliCommandErrCode.SUCCESS)
            {
                return (retCode);
            }

            // ValidateFlags guarantees that -s is present. An empty instance means the default
            // instance.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0];
            }
                        
            return CliCommandErrCode.SUCCESS;
        }

        public UInt32 Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            string dataPath = RmsShared.DataFilePath;
            SendMail conf = new SendMail(dataPath, virtualserver, instance);

            // For example, "-s sql1" without -i prints "Reading SMTP configuration for
            // SQL1\Default".
            Console.WriteLine("Reading SMTP configuration for {0}\\{1}", virtualserver, 
                (string.IsNullOrEmpty(instance)) ? "Default" : instance);

            // Call load to read default values at least.
            if (conf.Load())
            {
                Console.WriteLine("Sending a test mail based on configuration");

                // The subject and body are fixed text, and the boolean from Send alone decides
                // between the success and network-error paths.
                if (conf.Send("RMSQL Mail Notification", "Testing SMTP Configuration.\n\nSent by RMSQL"))
                {
                    Console.WriteLine("Mail command successfully send an SMTP message for given configuration.");
                    return (CliCommandErrCode.SUCCESS);
                }
                else
                {
                    Console.WriteLine("ERROR: Configuration/Network error; Send mail test failed");
                }
            }
            else
            {
                Console.WriteLine("ERROR: Configuration file doesnt exist or there is an error; Send mail test failed");
            }
            // Every failure path returns 1 rather than a specific error code.
            return (1);
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql mail -s <SQL Server> [-i <SQL instance>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which SMTP configuration belongs.");
            Console.WriteLine("      -i SQL instance     SQL server instance for which SMTP configuration belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance will be used");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will send a test mail based on the SMTP configuration");
            Console.WriteLine("      for SQL server (SQLServer) and instane (Instance1)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql mail -s SQLServer -i Instance");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") for names that include spaces.");
            Console.WriteLine("");
        }
        #endregion
        /// <summary>
        /// Runs once before Mail is first used, so _supportedFlags is filled before any Validate
        /// call; both -s and -i take exactly one value.
        /// </summary>
        static Mail()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>()
            {
                {"s", new OptionProperties{ArgCount = 1, Required = true}},
                {"i", new OptionProperties{ArgCount = 1, Required = false}},
            };

        }

    }
}
