/*
 * Cleans up one backup job recorded under the product's BACKUP registry key. Validate stores the
 * upper-cased server and the required timestamp, along with the instance and database as typed,
 * defaulting them when -i or -d is absent. Execute first builds the registry path of that job and
 * stops with 1 if no key is there. If the key exists, it creates a SQLObject for the local host
 * and hands the job to RmsShared.backupcleanup. RmException codes are logged and returned, the
 * same way as in the other commands.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Handles jobclean: cleans up a backup job that never got its end notice, as postbackup does
    /// for a failed backup, so that a new backup of that database is no longer blocked.
    /// </summary>
    class JobClean : ICmd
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
        /// The default "(local)" matches the instance part of job keys recorded for the default
        /// instance, once it is upper-cased in Execute.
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
            SQLObject sqlobj = null;
            uint ret = 0;
            // Example: server SERVER1 with no -i, -d test and -t 102309144857 gives
            // ...\BACKUP\SERVER1\(LOCAL)@@TEST\102309144857. Here the instance and database are
            // upper-cased, while Validate keeps them as typed.
            string job = RmsShared.RegProdKey + @"\BACKUP\" + virtualserver + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp;
            // The key is opened only to test that it exists and is released at once; the cleanup
            // itself goes through backupcleanup.
            using (RegistryKey tKey = Registry.LocalMachine.OpenSubKey(job))
            {
                if (tKey == null)
                {
                    Logger.Write(log, "No backup job [" + timestamp + "] is recorded for the given server, instance and database.\n", Logger.LevelFull);
                    // Returning before the try means no SQLObject is created when no job is
                    // recorded.
                    return 1;
                }
            }
            try
            {
                string targetserver = Dns.GetHostName().ToUpper();
                RmsShared.CreateSQLObject(targetserver, ref sqlobj);
                // The local host is passed both as the machine to create the object for and as the
                // target server, while virtualserver names the SQL server of the job.
                ret = RmsShared.backupcleanup(sqlobj, timestamp, virtualserver, targetserver, database, instance, false);
                // A nonzero code from backupcleanup is returned without a success line, and the
                // command prints nothing further.
                if (ret == 0)
                    Logger.Write(log, "Backup job [" + timestamp + "] cleaned up.\n", Logger.LevelFull);
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(), Logger.LevelTraceOnly);
                string err = "0x" + string.Format("{0:X}", rme.ErrorCode);
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    err = "RMS" + (rme.ErrorCode & 0xFFFF);
                Logger.Write(log, err + ": ERROR: " + rme.Message + "\n", Logger.LevelFull);
                ret = rme.ErrorCode;
            }
            return ret;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql jobclean -s <SQL Server> [-i <SQL instance>] [-d <database>] -t <timestamp>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         Optional: The database of the backup job.");
            Console.WriteLine("      -t timestamp        The timestamp of the backup job to clean up.");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command cleans up the backup job 102309144857 of database test");
            Console.WriteLine("");
            Console.WriteLine("             RMSql jobclean -s server1 -d test -t 102309144857");
            Console.WriteLine("");
        }
    }
}
