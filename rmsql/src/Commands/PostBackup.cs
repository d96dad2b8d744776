/*
 * Handles the post-backup command: Validate parses the command-line flags into instance fields,
 * and Execute relies on those fields, so it must run after Validate. When the target server is
 * this machine, Execute cleans up the backup for the timestamp and calls the post-backup routine
 * locally. The target comes from -ts, or is the local host when -ts is absent. Otherwise Execute
 * removes the local writer and repository XML files and starts rmsql.exe on the target with the
 * same arguments, without waiting. An RmException is turned into a logged error text and its code
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RM.Utils; 
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Purpose: Runs the post-backup steps on the target server, or forwards the command to it.
    /// </summary>
    internal class PostBackup : ICmd
    {
        /// <summary>
        /// Flag table passed to ValidateFlags: -s, -t and -r are required with one value each; -i,
        /// -d and -ts are optional with one value; -non takes no value and is not read anywhere
        /// else in this class.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s",new OptionProperties(){ArgCount=1,Required=true}},
            {"i",new OptionProperties(){ArgCount=1,Required=false}},
            {"d",new OptionProperties(){ArgCount=1,Required=false}},
            {"t",new OptionProperties(){ArgCount=1,Required=true}},
            {"ts",new OptionProperties(){ArgCount=1,Required=false}},
            {"r",new OptionProperties(){ArgCount=1,Required=true}},
            {"non",new OptionProperties(){ArgCount=0,Required=false}}
        };
        
        private string virtualserver = "";
        /// <summary>
        /// Instance used when -i is not given.
        /// </summary>
        private string instance = "(local)";
        private string database = ""; 
        private string timestamp = "";
        /// <summary>
        /// Execute compares this case-insensitively with the local host name to choose between the
        /// local path and the forwarding path.
        /// </summary>
        private string targetserver = "";
        private string backupStatus = "";
        private string log = null;
        
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            
            log = RmsShared.log;
            // A non-success result from flag checking is returned unchanged, before any flag value
            // is read into the fields.
            uint returnval = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (returnval != Command.SUCCESS)
            {
                return returnval;
            }
            
            // Server names are upper-cased so that they match the upper-cased host name whatever
            // case was typed.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i") == true)
            {
                instance = flags["i"][0];
            }
            if (flags.ContainsKey("d") == true)
            {
                database = flags["d"][0];
            }
            timestamp = flags["t"][0];
            if (flags.ContainsKey("ts") == true)
            {
                targetserver = flags["ts"][0].ToUpper();
            }
            else
            {
                // Without -ts the local host becomes the target, which sends Execute down the
                // local path.
                targetserver = Dns.GetHostName().ToUpper();
            }
            backupStatus = flags["r"][0];
            return Command.SUCCESS;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint returnval = Command.SUCCESS;
            SQLObject sqlobj = null ;
            RCObject rcobj = null;
            RmSqlObject rmssobj = null;
            
            try
            {
                Logger.Write(log, "<<Postbackup function called>>",Output.DEBUG_STATUS);

                if (targetserver.ToUpper().Equals(Dns.GetHostName().ToUpper()))
                {
                    Logger.Write(log, "Running postbackup on server [" + targetserver + "]", Output.DEBUG_STATUS);
                    RmsShared.CreateSQLObject(targetserver, ref sqlobj);
                    RmsShared.CreateRmSqlObject(targetserver, ref rmssobj); 
                        // Check if target need cleanup
                    returnval = RmsShared.backupcleanup(sqlobj, timestamp, virtualserver, targetserver, database, instance,true);
                    // The cleanup result becomes the method's return value; a failed cleanup is
                    // logged, but the post-backup call below still runs.
                    if (returnval != Command.SUCCESS)
                    {
                        Logger.Write(log, "Failed to cleanup backup for [" + timestamp + "]\n", Output.DEFAULT_STATUS);       
                    }
                    // A non-zero result from PostBackup is only logged at debug level and does not
                    // change the returned code.
                    if (rmssobj.PostBackup(virtualserver, instance, database, timestamp, backupStatus) != 0)
                    {
                        Logger.Write(log, "Failed in PostBackup call for [" + timestamp + "]\n", Output.DEBUG_STATUS);
                    }
                }
                else
                {
                    // On the forwarding path the writer and repository XML cleanup runs against
                    // the local host, not the target; only the RC object is created for the
                    // target.
                    RmsShared.CreateSQLObject(Dns.GetHostName().ToUpper(), ref sqlobj);
                    RmsShared.DeleteWriterXml(timestamp, virtualserver, sqlobj);
                    // Cleanup the repository xmls created on vdi node
                    RmsShared.DeleteRepositoryXmls(timestamp, virtualserver, sqlobj);
                    RmsShared.CreateRCObject(targetserver, ref rcobj);
                    Logger.Write(log, "Sending command [" + arguments + "] to target server [" + targetserver + "]", Output.DEBUG_STATUS);
                    // The remote rmsql.exe is started without waiting, so returnval stays SUCCESS
                    // on this path unless an RmException is thrown.
                    bool wait = false;
                    // Start rmsql to do the postbackup on the target server
                    rcobj.backExecute("rmsql.exe", arguments, wait);
                }
            }
            catch (RmException rmex)
            {
                Logger.Write(log, "Exception: " + rmex.ToString(), Output.DEBUG_STATUS);
                string errormsg = "0x" + string.Format("{0:X}", rmex.ErrorCode);
                // When every bit of the base error code is set in ErrorCode, the code is shown as
                // RMS plus its low 16 bits in decimal, so low bits 0x0065 give RMS101. Any other
                // code is shown in hex with a 0x prefix.
                if ((rmex.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                {
                    errormsg = "RMS" + (rmex.ErrorCode & 0x0000FFFF);
                }
                Logger.Write(log, errormsg + ": ERROR: " + rmex.Message + "\n", Output.DEFAULT_STATUS);
                returnval = rmex.ErrorCode;
            }
            return returnval;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql postbackup -r <backup status> ");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -r backup status         The backup status report by NetBackup.");
            Console.WriteLine("");
        }
    }
}
