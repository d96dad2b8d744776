/*
 * Unmounts a virtual copy by first looking up in the repository which host it is mounted on, then
 * running checks and the unmount against that host. Validate fills the fields that Execute uses,
 * so it must succeed first. If the repository records no mount host, the copy is reported as not
 * mounted and nothing else happens.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class UnMount : ICmd
    {
        #region Implementation of ICmd

        /// <summary>
        /// Rejects any sub-command, then checks the flags against the static table before copying
        /// values into fields.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint result = 0;
            log = RmsShared.log;

            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", Logger.RMSAction.TUI_Error);
                return (uint)ExitCodes.InvalidUserInput;
            }

            //Before we invoke the validation based on the commandflags.
            //it is important to validate loop through the dictionary to
            //see if there are any invalid or missing inputs passed from the user
            result = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (result != 0)
                return result;

            // -s and -t are required with one value each, so both indexes are safe once
            // ValidateFlags returns 0.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            timestamp = flags["t"][0];

            // -bypass takes no value; its presence alone skips the owner check in Execute.
            if (flags.ContainsKey("bypass"))
                bypass = true;

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            SQLObject sqlobj = null;
            uint ret = 0;
            bool diff = false;
            string mountserver = "";
            string snapinstance = "";
            int sizeOfarray = 0;
            string snapdatabase = "";
            try
            {
                // The source server is validated before the repository lookup, and a code that is
                // not Success is returned unchanged.
                ret = RmsShared.ValidateServer(virtualserver);
                if (ret != (uint)ExitCodes.Success)
                {
                    return ret;
                }
                // Looks up the mount host for this timestamp and server, passing the local host
                // name. snapinstance, snapdatabase and sizeOfarray are filled by reference. An
                // empty result means no mount is recorded.
                mountserver = XmlRepository.MountServer(timestamp, virtualserver, System.Net.Dns.GetHostName().ToUpper(),
                                                           ref snapinstance, ref snapdatabase, log, ref sizeOfarray);
                if (mountserver.Equals(""))
                {
                    Logger.Write(log, "The Virtual Copy " + timestamp + " is not mounted\n", Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
                // The recorded mount host is validated as well as the source server, and all later
                // work targets that host.
                ret = RmsShared.ValidateServer(mountserver);
                if (ret != (uint)ExitCodes.Success)
                {
                    return ret;
                }

                Logger.Write(log, "The Virtual copy mounted at " + mountserver + "\n", Logger.RMSAction.Debug);
                RmsShared.CreateSQLObject(mountserver, ref sqlobj);
                // diff is still false here, so the pre-run check runs in its non-sync form. A
                // failed pre-run check or InServ check returns InvalidUserInput.
                if (!RmsShared.PreRunCheck(mountserver, virtualserver, instance, database, diff))
                    return (uint)ExitCodes.InvalidUserInput;
                if (!InServ.Inservecheck(mountserver))
                    return (uint)ExitCodes.InvalidUserInput;

                // The owner check is skipped only with -bypass. If it throws, the catch block
                // reports the error and the unmount does not run.
                if(!bypass)//if used bypass, do not check
                   RmsShared.CheckOwnerName(timestamp, virtualserver);
                
                Logger.Write(log, "<<UnMount function called>>", Logger.RMSAction.Debug);
                RmsShared.UnMount(sqlobj, timestamp, virtualserver, mountserver, database, instance);
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(),
                                Logger.RMSAction.Debug);

                string err = "0x" + string.Format("{0:X}", rme.ErrorCode);
                // Codes holding every bit of RmsBaseErrorCode print as "RMS" plus the low 16 bits
                // in decimal; all other codes print in hex.
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    err = "RMS" + (rme.ErrorCode & 0xFFFF);

                Logger.Write(log, err + ": ERROR: " + rme.Message + "\n",
                                Logger.RMSAction.TUI_Error);
                ret = rme.ErrorCode;
            }
            return ret;
        }

        public void Usage()
        {
            Console.WriteLine("");
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql unmount -s <SQL Server> -t <timestamp>");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to unmount");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will unmount virtual copy 020405162103");
            Console.WriteLine("");
            Console.WriteLine("             RMSql unmount -s server1 -t 020405162103 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

        #endregion

        #region Structures
        #region Members

        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private bool bypass = false;
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string log;
        #endregion
        #endregion

        /// <summary>
        /// -s and -t are required with one value each, while -bypass and -non are bare switches.
        /// </summary>
        static UnMount()
        {
            Dictionary<string, OptionProperties> optionValues = new Dictionary<string, OptionProperties>();
            optionValues.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("t", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("bypass", new OptionProperties { ArgCount = 0, Required = false });
            optionValues.Add("non", new OptionProperties { ArgCount = 0, Required = false });
            _supportedFlags = optionValues;
        }
    }
}
