using System;
using System.Collections.Generic;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Handles the update command; "clean" is the only operation, and it removes one copy's entry
    /// from the repository.
    /// </summary>
    class Update : ICmd
    {
        #region Implementation of ICmd
        /// <summary>
        /// Validates the command specified by the user
        /// </summary>
        /// <param name="subCmd">Sub-command specified (if any)</param>
        /// <param name="flags">A dictionary of options</param>
        /// <returns>Zero if valid. Any other value if invalid</returns>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint result = 0;
            log = RmsShared.log;
            //Before we invoke the validation based on the commandflags.
            //it is important to validate loop through the dictionary to
            //see if there are any invalid or missing inputs passed from the user
            result = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (result != 0)
                return result;
            // The sub-command is required: an empty one fails validation.
            if (!OptionProperties.ValidateSubCmd(subCmd, _supportedSubCmds))
                return (uint)ExitCodes.InvalidUserInput;
       
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            timestamp = flags["t"][0];            
            
            clean = subCmd=="clean"?true:false;           
            return 0;
        }

        /// <summary>
        /// Executes the command specified by the user
        /// </summary>
        /// <param name="subCmd">Sub-command (if any) specified by the user</param>
        /// <param name="flags">A dictionary of flags that were</param>
        /// <param name="arguments">All the arguments that need to be passed to the command</param>
        /// <returns>Zero if the operation succeeds. Any other value in case of an error</returns>
        public uint Execute(string subCmd, Dictionary<string,List<string>> flags, string arguments)
        {
            RmSqlObject rmsqlobj = null;
            uint ret = 0;

            try
            {
                // The repository is updated through an object created on the local host, not on
                // the -s server.
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsqlobj);
                if (clean)
                {
                    ret = rmsqlobj.UpdateClean(virtualserver, instance, database, timestamp);
                    if (ret != (uint)ExitCodes.Success)
                        Logger.Write(log, "Failed to update the repository for virtual copy [" + timestamp + "]\n", Logger.RMSAction.TUI_Error);
                    else
                        Logger.Write(log, "Removed virtual copy [" + timestamp + "] from the repository\n", Logger.RMSAction.TUI_Error);
                    return ret;
                }
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(),
                                 Logger.RMSAction.Debug);
                string err = "0x" + string.Format("{0:X}", rme.ErrorCode);
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    err = "RMS" + (rme.ErrorCode & 0xFFFF);

                Logger.Write(log, err + ": ERROR: " + rme.Message + "\n",
                                Logger.RMSAction.TUI_Error);
                ret = rme.ErrorCode;
            }
            return ret;
        }

        /// <summary>
        /// Prints the usage string for this command 
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("");
            Console.WriteLine("USAGE:");
            Console.WriteLine("      RMSql update clean -s <SQL Server> [-i <SQL instance>] [-d <database>] -t <timestamp>");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs.");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database to virtual copy.");           
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to remove");            
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("      The following command will cleanup the virtual copy entry 102309144857 from the repository.");
            Console.WriteLine("");
            Console.WriteLine("              RMSql update clean -s SQLServer -d test -t 102309144857");
            Console.WriteLine("");
        }

        #endregion

        #region Structures
        #region Members

        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private bool clean = false;
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private static string[] _supportedSubCmds;
        private string log;
        #endregion
        #endregion

        static Update()
        {
            Dictionary<string, OptionProperties> optionValues = new Dictionary<string, OptionProperties>();
            optionValues.Add("s", new OptionProperties { ArgCount = 1, Required = true });
            optionValues.Add("i", new OptionProperties { ArgCount = 1, Required = false });
            optionValues.Add("d", new OptionProperties { ArgCount = 1, Required = false });
            optionValues.Add("t", new OptionProperties { ArgCount = 1, Required = true });            
            optionValues.Add("non", new OptionProperties { ArgCount = 0, Required = false });            
            _supportedFlags = optionValues;
            // The sub-command list is matched exactly by ValidateSubCmd.
            _supportedSubCmds = new string[] { "clean"};
        }
    }
}
