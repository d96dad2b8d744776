/*
 * Compares the virtual copies recorded in a server's repository file with those present on the
 * InServ and prints both difference lists. With -sync it also removes the repository entries whose
 * copies are missing from the InServ. Validate parses the flags into instance fields that Execute
 * then reads, so Validate must succeed before Execute runs. Execute asks for typed confirmation
 * unless -f is given, checks that the repository file exists, and hands the comparison to an
 * RmSqlObject created for the local host. Copies found only on the InServ are reported but never
 * removed.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using rmsql.Helper;
using vcdbaPSlib;
using System.IO;
using System.Collections;

namespace rmsql.Commands
{
    class Analyze : ICmd
    {
        #region Implementation of ICmd

        /// <summary>
        /// Returns 0 when the flags pass the table built in the static constructor and -f is paired
        /// with -sync. Any other result is an exit code the caller should stop on.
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

            // -s is required with one value, so once ValidateFlags returns 0 flags["s"][0] exists.
            // The uppercased name is used to build the repository path in Execute.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            // -sync and -f take no value, so only their presence counts.
            sync = flags.ContainsKey("sync");
            force = flags.ContainsKey("f");
            // -f changes behaviour only together with -sync, where it skips the confirmation
            // prompt, so -f on its own is refused.
            if (force && !sync)
            {
                Logger.Write(log, "[-sync] option is needed in order to forcefully remove the virtual copies", Logger.RMSAction.TUI_Error);
                return (uint)ExitCodes.InvalidUserInput;
            }
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint ret = 0;
            RmSqlObject rmsqlobj = null;
            ArrayList repList = null;
            ArrayList rcList = null;
            // Keyed by timestamp so that each distinct timestamp is removed only once, even when
            // several listed copies share it.
            Dictionary<string, bool> removeUniqueTimestamps = new Dictionary<string, bool>();

            try
            {
                Logger.Write(log, "Analyzing repository and InServ for any Out-Of-Sync Virtual Copies...\n", Logger.RMSAction.TUI_Action);
                Logger.Write(log, "<<Analyze>>\n", Logger.RMSAction.Debug);
                // A plain -sync needs the user to type exactly "yes". Any other reply, including
                // "Yes" or an empty line, returns InvalidUserInput before the repository is
                // touched. With -f the prompt is skipped.
                if (!force && sync)
                {
                    Logger.Write(log, "\nWe will remove all the Out-Of-Sync Virtual Copies from the repository\n", Logger.RMSAction.TUI_Action);
                    Logger.Write(log, "Are you sure you want to continue? (yes/no)-->", Logger.RMSAction.TUI_Action);
                    string input = System.Console.ReadLine();
                    if (String.Compare(input, "yes") == 0)
                    {
                        Logger.Write(log, "Confirmed. User actually wants analyze to remove", Logger.RMSAction.Debug);
                    }
                    else
                    {
                        Logger.Write(log, "User aborted analyze -f.", Logger.RMSAction.Debug);
                        return (uint)ExitCodes.InvalidUserInput;
                    }
                }
                // For server "SQL1" the path is DataFilePath\SQL1\SQL1_ followed by
                // RmsShared.rcrepository.
                string repname = RmsShared.DataFilePath + "\\" + virtualserver + "\\" + virtualserver + "_" + RmsShared.rcrepository;

                if (!File.Exists(repname))
                {
                    Logger.Write(log, "Failed to analyze because repository for server " + virtualserver + " does not exist.\n", Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsqlobj);
                // Fills repList with copies in the repository but not on the InServ, and rcList
                // with the reverse. The code below treats a null list as nothing to report, and
                // both lists null as in sync.
                rmsqlobj.AnalyzeRepository(virtualserver, instance, database, ref repList, ref rcList, false);

                if (repList != null)
                {
                    Logger.Write(log, "\nVirtual Copies found in the repository but not in the InServ:\n", Logger.RMSAction.TUI_Action);
                    foreach (string snap in repList)
                    {
                        Logger.Write(log, "[" + snap + "]\n", Logger.RMSAction.TUI_Action);
                        if (sync)
                        {
                            // The timestamp is the text after the last underscore, so
                            // "DB1_102309144857" gives "102309144857". A name with no underscore
                            // gives LastIndexOf -1, so the whole name is used.
                            string virtual_copy_timestamp = snap.Substring(snap.LastIndexOf("_") + 1);
                            if (!removeUniqueTimestamps.ContainsKey(virtual_copy_timestamp))
                            {
                                removeUniqueTimestamps.Add(virtual_copy_timestamp, true);
                            }
                        }
                    }
                    if (sync)
                    {
                        // Removal starts only after every entry has been listed. It runs once per
                        // distinct timestamp, with empty instance and database arguments.
                        foreach (string virtualCopyTimestamp in removeUniqueTimestamps.Keys)
                        {
                            RmsShared.RemoveClean(virtualCopyTimestamp, virtualserver, "", "");
                        }
                    }
                }

                if (rcList != null)
                {
                    Logger.Write(log, "\nVirtual Copies found in the InServ but not in the repository:\n", Logger.RMSAction.TUI_Action);
                    foreach (string snap in rcList)
                    {
                        Logger.Write(log, "[" + snap + "]\n", Logger.RMSAction.TUI_Action);
                    }
                    // Copies present only on the InServ are not deleted here, even with -sync; the
                    // user is told to remove them by hand.
                    if (sync)
                    {
                        Logger.Write(log, "\nThe above list is for information only.\n", Logger.RMSAction.TUI_Action);
                        Logger.Write(log, "Please remove the virtual copies from the InServ if you no longer need it.\n", Logger.RMSAction.TUI_Action);
                    }

                }
                if (rcList == null && repList == null)
                {
                    Logger.Write(log, "\nThe Virtual Copies in the repository and the InServ are In-Sync.\n", Logger.RMSAction.TUI_Action);
                }
                
                

                Logger.Write(log, "\nAnalysis done.\n", Logger.RMSAction.TUI_Action);
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(), Logger.RMSAction.Debug);
                // Codes that contain every bit of RmsBaseErrorCode print as "RMS" plus the low 16
                // bits in decimal, so a low word of 0x0010 gives "RMS16". Other codes print in
                // hex, so 255 gives "0xFF".
                string err = "0x" + string.Format("{0:X}", rme.ErrorCode);
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    err = "RMS" + (rme.ErrorCode & 0xFFFF);

                Logger.Write(log, err + ": ERROR: " + rme.Message + "\n", Logger.RMSAction.TUI_Error);
                // The exception's code becomes the command's result, so a failure anywhere in the
                // try block is returned instead of 0.
                ret = rme.ErrorCode;
            }
            return ret;

        }

        public void Usage()
        {
            Console.WriteLine("");
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql analyze -s <SQL Server> [-sync] [-f]");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -sync               Optional: remove Virtual Copy entries from the repository that are not in the InServ.");
            Console.WriteLine("      -f                  Optional: used in conjunction with -sync option to forcefully remove ");
            Console.WriteLine("                          Virtual Copy entries from the repository that are not in the InServ.");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will analyze virtual copies for SQL server (SQLServer)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql analyze -s SQLServer ");
            Console.WriteLine("");
        }

        #endregion

        #region Structures
        #region Members

        /// <summary>
        /// Set by Validate and read by Execute. These defaults remain unless Validate assigns a
        /// parsed value.
        /// </summary>
        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private bool force = false;
        private bool sync = false;
        private string log;
        #endregion
        #endregion

        /// <summary>
        /// Builds the option table once for the type: -s is required with one value, while -f and
        /// -sync are bare switches. ValidateFlags rejects any other option.
        /// </summary>
        static Analyze()
        {
            Dictionary<string, OptionProperties> optionValues = new Dictionary<string, OptionProperties>();
            optionValues.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("f", new OptionProperties { ArgCount = 0, Required = false });
            optionValues.Add("sync", new OptionProperties { ArgCount = 0, Required = false });
            _supportedFlags = optionValues;
        }



       
    }
}
