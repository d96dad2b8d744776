/*
 * Lists the backup jobs recorded in the local machine registry for one SQL server. Validate checks
 * the flags and stores the upper-cased server, instance and database in fields. Execute then reads
 * those fields, so Validate must run first. Execute walks the registry under the product key's
 * BACKUP\SERVER subkey, where each child key is named INSTANCE@@DATABASE and each of its subkeys
 * is one job named by its timestamp. It writes one table row per job, with a header before the
 * first row and a count at the end.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Handles bkupstatus: lists the backup jobs that backup recorded under
    /// BACKUP\SERVER\INSTANCE@@DATABASE\timestamp and that have not ended yet.
    /// </summary>
    class BackupStatus : ICmd
    {
        /// <summary>
        /// Each flag takes exactly one argument, and only -s is required; ValidateFlags checks the
        /// parsed flags against this table.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties() { ArgCount = 1, Required = true}},
            {"i", new OptionProperties() { ArgCount = 1, Required = false}},
            {"d", new OptionProperties() { ArgCount = 1, Required = false}}
        };

        private string virtualserver = "";
        /// <summary>
        /// Null means no filter on instance; a value set by -i restricts the listing to job keys of
        /// that instance.
        /// </summary>
        private string instance = null;
        private string database = null;
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            // The log is only set here, so Execute writes to it correctly only after Validate has
            // run.
            log = RmsShared.log;
            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", Logger.LevelFull);
                return 1;
            }
            uint result = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (result != 0)
                return result;
            // The filter values are upper-cased because Execute upper-cases the job key names
            // before comparing, so the match ignores case.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
                instance = flags["i"][0].ToUpper();
            if (flags.ContainsKey("d"))
                database = flags["d"][0].ToUpper();
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            int count = 0;
            // Each column is left-aligned and padded to a fixed width (14, 16, 16, 14, 16 and 8
            // characters), so the rows line up under the header.
            string row = "{0,-14}{1,-16}{2,-16}{3,-14}{4,-16}{5,-8}\n";
            // OpenSubKey returns null when no backup was recorded for this server; count then
            // stays 0 and the no-job message is written.
            using (RegistryKey serverKey = Registry.LocalMachine.OpenSubKey(RmsShared.RegProdKey + @"\BACKUP\" + virtualserver))
            {
                if (serverKey != null)
                {
                    foreach (string job in serverKey.GetSubKeyNames())
                    {
                        // The job key is INSTANCE@@DATABASE.
                        string[] names = job.ToUpper().Split(new string[] { "@@" }, StringSplitOptions.None);
                        // Example: key "Inst1@@Sales" splits into ["INST1", "SALES"], so it passes
                        // with -d sales and is skipped with -i inst2.
                        if ((instance != null && names[0] != instance) || (database != null && names[1] != database))
                            continue;
                        using (RegistryKey jobKey = serverKey.OpenSubKey(job))
                        {
                            foreach (string timestamp in jobKey.GetSubKeyNames())
                            {
                                using (RegistryKey tKey = jobKey.OpenSubKey(timestamp))
                                {
                                    // The post-increment is 0 only for the first job found across
                                    // all matching keys, so the two header lines are written once.
                                    if (count++ == 0)
                                    {
                                        Logger.Write(log, String.Format(row, "Timestamp", "Policy", "Master Server", "Schedule", "Backup Host", "Mounted"), Logger.LevelFull);
                                        Logger.Write(log, String.Format(row, "---------", "------", "-------------", "--------", "-----------", "-------"), Logger.LevelFull);
                                    }
                                    // GetValue falls back to "" when a value is missing, which
                                    // leaves that column blank instead of failing.
                                    Logger.Write(log, String.Format(row, timestamp, tKey.GetValue("policy", ""), tKey.GetValue("nbuserver", ""),
                                        tKey.GetValue("nbuschedule", ""), tKey.GetValue("backuphost", ""), tKey.GetValue("mount", "")), Logger.LevelFull);
                                }
                            }
                        }
                    }
                }
            }
            // count holds the number of timestamp subkeys under all matching job keys, which is
            // the number of jobs listed.
            if (count == 0)
                Logger.Write(log, "No backup job is running for server [" + virtualserver + "]\n", Logger.LevelFull);
            else
                Logger.Write(log, "\nThere are " + count + " backup job(s) running.\n", Logger.LevelFull);
            // Returns 0 both when jobs were found and when there were none.
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql bkupstatus -s <SQL Server> [-i <SQL instance>] [-d <database>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     Optional: only the jobs of this SQL server instance.");
            Console.WriteLine("      -d database         Optional: only the jobs of this database.");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command lists the backup jobs of server1 that are running");
            Console.WriteLine("");
            Console.WriteLine("             RMSql bkupstatus -s server1");
            Console.WriteLine("");
        }
    }
}
