/*
 * Reads or changes three timing settings in the tool's registry key on a chosen Windows host: the
 * backup timeout in minutes, the promote timeout in seconds and the analyze interval in minutes.
 * Validate parses and range-checks the optional flags into fields, where 0 means the flag was not
 * given, and Execute must run after it. Execute first checks the server and probes the registry
 * key by reading Version. It then writes each non-zero setting; when none was given, it reads and
 * logs all three current values instead.
 */
using System;
using System.Collections.Generic;
using System.Net;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    internal class Time : ICmd
    {
        /// <summary>
        /// All four flags are optional and take one value each: -s host, -prt promote timeout, -bkt
        /// backup timeout and -ai analyze interval.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s",new OptionProperties(){ArgCount=1,Required=false}},
            {"prt",new OptionProperties(){ArgCount=1,Required=false}},
            {"bkt",new OptionProperties(){ArgCount=1,Required=false}},
            {"ai",new OptionProperties(){ArgCount=1,Required=false}},
        };
        private string virtualserver = "";
        /// <summary>
        /// A zero in any of these three fields means the flag was absent, and Execute writes
        /// nothing for it.
        /// </summary>
        private uint backupTimeout = 0;
        private uint promoteTimeout = 0;
        private uint analyzeInterval = 0;
        private string log = null;

        
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnval = Command.SUCCESS;
            log = RmsShared.log;
            // A subcommand of ? returns 1 at once, before any flag is checked or any field is set.
            if (subCmd == "?")
            {
                return 1;
            }

            // Flag validation is skipped when no flags are given, which is the query-all case.
            if (flags.Count != 0)
            {
                returnval = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (returnval != Command.SUCCESS)
                {
                    return returnval;
                }
            }
            if (flags.ContainsKey("s") == true)
            {
                virtualserver = flags["s"][0].ToUpper();
            }
            else
            {
                // Without -s the upper-cased local host name is used.
                virtualserver = Dns.GetHostName().ToUpper();
            }
            try
            {
                // Convert.ToUInt32 throws on non-numeric text, on negative numbers and on values
                // above the uint range. All of these end in the format message and FAILURE.
                if (flags.ContainsKey("bkt") == true)
                    backupTimeout = Convert.ToUInt32(flags["bkt"][0]); 
                if (flags.ContainsKey("prt") == true)
                    promoteTimeout = Convert.ToUInt32(flags["prt"][0]); 
                if (flags.ContainsKey("ai") == true)
                    analyzeInterval = Convert.ToUInt32(flags["ai"][0]); 
            }
            catch (Exception)
            {
                Logger.Write(log, "The input for [-bkt], [-prt] or [-ai] was not in the correct format", Output.DEFAULT_STATUS);
                return Command.FAILURE;
            }

            // Because 0 stands for an absent flag, only upper bounds are checked for these two:
            // -bkt accepts 0 to 120 and -prt accepts 0 to 720. A given 0 is treated as absent.
            if (backupTimeout > 120)
            {
                Logger.Write(log, "Backup wait time value should be between 1 - 120 minutes\n", Output.DEFAULT_STATUS);
                return Command.FAILURE;
            }
            if (promoteTimeout > 720)
            {
                Logger.Write(log, "Promote query time value should be between 1 - 720 seconds\n", Output.DEFAULT_STATUS);
                return Command.FAILURE;
            }  
            // The analyze interval also has a lower bound: a given value must be 10 to 1440, so 5
            // fails and 30 passes, while 0 is treated as absent.
            if (analyzeInterval != 0)
            {
                if (analyzeInterval < 10 || analyzeInterval > 1440)
                {
                    Logger.Write(log, "The analyze interval value should be between 10 - 1440 minutes\n", Output.DEFAULT_STATUS);
                    return Command.FAILURE;
                }
            }
            return Command.SUCCESS; 
        }
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            SQLObject sqlobj = null;
            string value = "";
            int returnval = 0;
            uint returncode = Command.SUCCESS;
            // The server is checked before any registry access, and a failure code from that check
            // is returned unchanged.
            returncode = RmsShared.ValidateServer(virtualserver);
            if (returncode != Command.SUCCESS)
            {
                return returncode;
            }
            try
            {
                RmsShared.CreateSQLObject(virtualserver, ref sqlobj);
                // Reading Version acts as a probe that the registry key can be opened. A result of
                // 1 from OperateRemoteReg counts as failure here and in every call below.
                returnval = sqlobj.OperateRemoteReg("get", "Version", null, ref value);
            }
            catch (Exception ex)
            {
                Logger.Write(log, "Timeconfig error: " + ex.ToString(), Output.DEBUG_STATUS);
                return Command.FAILURE;
            }
            
            if (returnval == 1)
            {
                Logger.Write(log, "Could not open the RM SQL registry key, please check the installation", Output.DEFAULT_STATUS); 
                return Command.FAILURE;
            }
            // Each non-zero setting is written in turn as a DWORD. If a later write fails, writes
            // already made stay in place.
            if (backupTimeout != 0)
            {
                returnval = sqlobj.OperateRemoteReg("setDword", "BackupTimeout", backupTimeout.ToString(), ref value);
                if (returnval == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not set port.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "Updated the BackupTimeout for server [" + virtualserver + "] to [" + backupTimeout + "] minutes. \n", Output.DEFAULT_STATUS);
            }
            if (promoteTimeout != 0)
            {
                returnval = sqlobj.OperateRemoteReg("setDword", "PromoteTimeOut", promoteTimeout.ToString(), ref value);
                if (returnval == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not set port.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "Updated the PromoteTimeout for server [" +virtualserver + "] to [" +  promoteTimeout + "] seconds. \n", Output.DEFAULT_STATUS);
            }
            // Only a change to the analyze interval adds a request to restart the service in its
            // log message.
            if (analyzeInterval != 0)
            {                
                returnval = sqlobj.OperateRemoteReg("setDword", "AnalyzeInterval", analyzeInterval.ToString(), ref value);
                if (returnval  == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not set port.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "Updated the AnalyzeInterval for server [" + virtualserver + "] to [" + analyzeInterval + "] minutes." +
                    "\nPlease restart the service \"Recovery Manager for SQL\" on [" + virtualserver + "] to make the changes effective.\n", Output.DEFAULT_STATUS);
            }
            // With no setting given, the three current values are read and logged. The value
            // variable is reused across the reads, so it holds the text from the latest call.
            if (backupTimeout == 0 && promoteTimeout == 0 && analyzeInterval == 0)
            {
                returnval = sqlobj.OperateRemoteReg("getDword", "PromoteTimeOut", null, ref value);
                if(returnval == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not get PromoteTimeOut.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "The promote time out is [" + value + "] seconds. \n", Output.DEFAULT_STATUS);
                returnval = sqlobj.OperateRemoteReg("getDword", "BackupTimeout", null, ref value);
                if (returnval == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not get BackupTimeout.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "The backup time out is [" + value + "] minutes. \n", Output.DEFAULT_STATUS);

                returnval = sqlobj.OperateRemoteReg("getDword", "AnalyzeInterval", null, ref value);
                if (returnval == 1)
                {
                    Logger.Write(log, "Timeconfig error: can not get AnalyzeInterval.", Output.DEBUG_STATUS);
                    return Command.FAILURE;
                }
                Logger.Write(log, "The analyze interval is [" + value + "] minutes. \n", Output.DEFAULT_STATUS);
            }
            return Command.SUCCESS;
        }
        /// <summary>
        /// Prints the syntax, the default stated for each option and example command lines to the
        /// console.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql.exe timeconfig [-s <WindowsHost>] [-prt <promotetime>] [-bkt <backuptime>] [-ai <analyzeinterval>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s   WindowsHost     Optional: Specify a Windows Host where Recovery Manager is installed (default is local host)");
            Console.WriteLine("      -prt promotetime     Optional: Promote time to query the status (default is 30 seconds) ");
            Console.WriteLine("      -bkt backuptime      Optional: Backup time to wait for the backup to complete (default is 5 mins) ");
            Console.WriteLine("      -ai  analyzeinterval Optional: Interval to automatically analyze the repository with InServ (default is 60 mins)");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will query the time value for each setting ");
            Console.WriteLine("      RMSql timeconfig ");
            Console.WriteLine("      The following command will change the promote time to 50 seconds ");
            Console.WriteLine("      RMSql timeconfig -prt 50");
            Console.WriteLine("      The following command will change promote time of SQLserver to 20 seconds ");
            Console.WriteLine("      RMSql timeconfig -prt 20 -s SQLserver");
            Console.WriteLine("      The following command will change the backup time to 7 minutes ");
            Console.WriteLine("      RMSql timeconfig -bkt 7");
            Console.WriteLine("      The following command will change the analyze interval to 30 minutes ");
            Console.WriteLine("      RMSql timeconfig -ai 30");
            Console.WriteLine("");
        }
    }
}
