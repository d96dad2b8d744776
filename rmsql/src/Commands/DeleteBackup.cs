/*
 * Removes one backup's record from the repository. Validate stores the upper-cased server and the
 * required timestamp, along with the instance and database as typed, using defaults when -i or -d
 * is absent. Execute first has RmsShared.ValidateTimestamp check the timestamp against that
 * server, instance and database, and stops with its code if the check fails. It then creates an
 * RmSqlObject for the local host and asks it to delete the backup. An RmException is logged and
 * its error code becomes the return value.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Handles deletebackup: removes a backup's record from the NBU repository that listbackup
    /// reads.
    /// </summary>
    class DeleteBackup : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties() { ArgCount = 1, Required = true}},
            {"i", new OptionProperties() { ArgCount = 1, Required = false}},
            {"d", new OptionProperties() { ArgCount = 1, Required = false}},
            {"t", new OptionProperties() { ArgCount = 1, Required = true}}
        };

        private string virtualserver = "";
        /// <summary>
        /// Without -i the instance is "(local)", and without -d the database stays "", which
        /// reaches ValidateTimestamp and DeleteBackup unchanged.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            log = RmsShared.log;
            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", Logger.LevelFull);
                return 1;
            }
            uint result = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (result != 0)
                return result;
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0];
            if (flags.ContainsKey("d"))
                database = flags["d"][0];
            timestamp = flags["t"][0];
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RmSqlObject rmsqlobj = null;
            uint ret = 0;
            try
            {
                // A nonzero result ends the command before any repository object is created, so
                // nothing is deleted.
                ret = RmsShared.ValidateTimestamp(virtualserver, instance, database, timestamp, false);
                if (ret != 0)
                    return ret;
                // The object is created for this machine's upper-cased host name, not for the SQL
                // server named by -s.
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsqlobj);
                ret = rmsqlobj.DeleteBackup(virtualserver, instance, database, timestamp);
                Logger.Write(log, "Removed backup [" + timestamp + "] from the repository\n", Logger.LevelFull);
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(), Logger.LevelTraceOnly);
                // The code is shown in hex by default; example: ErrorCode 0x1F4 gives "0x1F4".
                string err = "0x" + string.Format("{0:X}", rme.ErrorCode);
                // When every bit of RmsBaseErrorCode is set in the code, only its low 16 bits are
                // shown, in decimal with an RMS prefix; example: a low word of 0x0010 gives
                // "RMS16".
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    err = "RMS" + (rme.ErrorCode & 0xFFFF);
                Logger.Write(log, err + ": ERROR: " + rme.Message + "\n", Logger.LevelFull);
                // The exception's code becomes the command's return value, replacing the ret of
                // the last call.
                ret = rme.ErrorCode;
            }
            return ret;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql deletebackup -s <SQL Server> [-i <SQL instance>] [-d <database>] -t <timestamp>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database of the backup.");
            Console.WriteLine("      -t timestamp        The timestamp of the backup to remove from the repository.");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command removes the backup 102309144857 of database test");
            Console.WriteLine("");
            Console.WriteLine("             RMSql deletebackup -s server1 -d test -t 102309144857");
            Console.WriteLine("");
        }
    }
}
