/*
 * Mounts a virtual copy, chosen by server and timestamp, on a target host that defaults to the
 * local machine. Validate stores the parsed options in fields that Execute reads, so Validate has
 * to succeed first. Execute validates both the source and the target server and runs the pre-run
 * and InServ checks against the target. Unless -bypass was given it checks the copy's owner, then
 * passes the mount to RmsShared.Mount. An RmException becomes an error message and its code is
 * returned.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    class Mount : ICmd
    {
        #region Implementation of ICmd

        /// <summary>
        /// Returns 0 once no sub-command is present and the flags pass the static option table. The
        /// values are then copied into fields.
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

            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            // -t is required with one value, so after ValidateFlags passes flags["t"][0] exists.
            // The timestamp is kept exactly as typed, unlike the server names.
            timestamp = flags["t"][0];
            if (flags.ContainsKey("m")) 
                mountpoint = flags["m"][0];
            // Without -ts the copy is mounted on the machine running the command, using its DNS
            // host name in uppercase.
            if (flags.ContainsKey("ts"))
                targetserver = flags["ts"][0].ToUpper();
            else
                targetserver = System.Net.Dns.GetHostName().ToUpper();
            // -bypass takes no value; its presence alone skips the owner check in Execute.
            if(flags.ContainsKey("bypass"))
                bypass = true;

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string,List<string>> flags, string arguments)
        {
            SQLObject sqlobj = null;
            uint ret = 0;
            bool diff = false;
            bool target_mount_for_sync = false;
            try
            {
                // Both servers are validated before any object is created, and the first code that
                // is not Success is returned unchanged.
                ret = RmsShared.ValidateServer(virtualserver);
                if (ret != (uint)ExitCodes.Success)
                {
                    return ret;
                }
                ret = RmsShared.ValidateServer(targetserver);
                if (ret != (uint)ExitCodes.Success)
                {
                    return ret;
                }
                Logger.Write(log, "<<Mount function called>>", Logger.RMSAction.Debug);
                RmsShared.CreateSQLObject(targetserver, ref sqlobj);
                // The pre-run check runs against the target host with the sync flag false. A
                // failed pre-run check or InServ check returns 1 without mounting.
                if (!RmsShared.PreRunCheck(targetserver, virtualserver, instance, database, target_mount_for_sync))
                {
                    return 1;
                }
                if (!InServ.Inservecheck(targetserver))
                {
                    return 1;
                }
                Logger.Write(log, "Server: " + virtualserver +
                          " instance: " + instance +
                          " database: " + database,
                          Logger.RMSAction.Debug);
				
				// Without -bypass, CheckOwnerName runs before the mount. Any RmException it throws
				// skips the mount and is handled by the catch block.
				if(!bypass)
                    RmsShared.CheckOwnerName(timestamp, virtualserver);
                // The mount point stays empty when -m was not supplied, and the data file path
                // comes from RmsShared. diff is passed by reference.
                RmsShared.Mount(sqlobj, timestamp, virtualserver, targetserver, mountpoint,
                                              database, instance, RmsShared.DataFilePath, ref diff);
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
            Console.WriteLine("      RMSql mount -s <SQL Server> -t <timestamp> [-m <mount point>] [-ts <hostname>]");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to be mounted.");
            Console.WriteLine("      -m mount point      Optional: Mount point for virtual copy.");
            Console.WriteLine("                          Default mount point: <SystemDrive:>\\zentetraSnapshot");
            Console.WriteLine("      -ts target server   Optional: the destination server where virtual copy will be mounted.");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will perform a mount of virtual copy 020405162103 to mount path j:\\MNT ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql mount -s server1 -t 112233445566 -m J:\\MNT -ts server2");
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
        private string targetserver = "";
        private string timestamp = "";
        private string mountpoint = "";
        private static Dictionary<string,OptionProperties> _supportedFlags;
        private bool bypass = false;       
        private string log;
        #endregion
        #endregion

        /// <summary>
        /// -s and -t are required with one value each. -ts and -m are optional with one value each,
        /// and -bypass and -non are bare switches.
        /// </summary>
        static Mount()
        {
            Dictionary<string,OptionProperties> optionValues = new Dictionary<string,OptionProperties>();
            optionValues.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("t", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("ts", new OptionProperties { ArgCount = 1, Required = false });
            optionValues.Add("m", new OptionProperties { ArgCount = 1, Required = false });
            optionValues.Add("bypass", new OptionProperties { ArgCount = 0, Required = false });            
            optionValues.Add("non", new OptionProperties { ArgCount = 0, Required = false });
            _supportedFlags = optionValues;
        }
 
    }
}
