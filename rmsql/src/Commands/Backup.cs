/*
 * Holds the backup command's option table, the fields that store the parsed options, the Validate
 * step that fills them, and the usage text. Validate must run before Execute in the other part of
 * this class, because Execute and BackupToMedia read these fields and log to the log path that
 * Validate sets. The fields are shared state for one run. BackupToMedia also writes timestamp when
 * it creates a new virtual copy, and it fills physicalHostName and IsClustered from the SQL
 * network properties. Validate returns 0 when every option is accepted, 1 for a rule it checks
 * itself, or the code returned by the flag validation.
 */
using System;
using System.Collections.Generic;
using System.Net;

using vcdbaPSlib;
using RM.Utils;
using Microsoft.Win32;
using rmsql.Helper;

namespace rmsql.Commands
{
    partial class Backup : ICmd
    {
        /// <summary>
        /// -s, -p, -u and -M are required; -r and -c are switches that take no value.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties> {
            { "s"          , new OptionProperties{ ArgCount = 1, Required = true  } },
            { "i"          , new OptionProperties{ ArgCount = 1, Required = false } },
            { "d"          , new OptionProperties{ ArgCount = 1, Required = false } },
            { "t"          , new OptionProperties{ ArgCount = 1, Required = false } },
            { "r"          , new OptionProperties{ ArgCount = 0, Required = false } },
            { "ts"         , new OptionProperties{ ArgCount = 1, Required = false } },
            { "p"          , new OptionProperties{ ArgCount = 1, Required = true } },
            { "u"          , new OptionProperties{ ArgCount = 1, Required = true } },
            { "M"          , new OptionProperties{ ArgCount = 1, Required = true } },
            { "c"          , new OptionProperties{ ArgCount = 0, Required = false } },
            { "non"        , new OptionProperties{ ArgCount = 0, Required = false } },
            { "noemail"    , new OptionProperties{ ArgCount = 0, Required = false } }
        };

        /// <summary>
        /// Upper-cased -s value. It forms the server part of the BACKUP registry key path and names
        /// the folder that holds the notify batch files.
        /// </summary>
        string virtualserver = "";
        /// <summary>
        /// "(local)" stands for the default instance throughout the backup command.
        /// </summary>
        string instance = "(local)";
        string database = "";
        /// <summary>
        /// Empty means no -t was given. BackupToMedia then creates a point-in-time copy and stores
        /// the new copy's timestamp here through CreateVC.
        /// </summary>
        string timestamp = "";
        /// <summary>
        /// Upper-cased -ts value or local host name. Compared to the "backuphost" registry value
        /// when looking for a running job.
        /// </summary>
        string targetserver = "";
        /// <summary>
        /// Set by -r. It is recorded in the registry and, when no timestamp is given, makes
        /// BackupToMedia apply the retention lock policy before creating the copy.
        /// </summary>
        private bool retain = false;
        string policyname = "";
        string nbubkupserver = "";
        string nbuschedule = "";
        /// <summary>
        /// Set by -c and passed to CreateVC when a new copy is made.
        /// </summary>
        private bool copyBackup = false;
        /// <summary>
        /// When true, Execute neither clears the log buffer nor sends the notification mail.
        /// </summary>
        private bool noEmail = false;
        /// <summary>
        /// Filled by GetSqlNetworkProperties at the start of BackupToMedia, then used for the
        /// storage check and CreateVC.
        /// </summary>
        string physicalHostName = "";
        bool IsClustered;
        /// <summary>
        /// Log path taken from RmsShared.log in Validate. Until Validate runs it is null.
        /// </summary>
        string log;

        public Backup()
        {
        }

        /// <summary>
        /// Parses and checks the flags in order. It rejects a sub-command, then runs the table
        /// check, then reads each value, and finally rejects -t combined with -r.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnValue = 0;
            log = RmsShared.log;
            // Backup takes no sub-command.
            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + @"] specified. Sub-Commands are not supported with this command." + "\n", Logger.LoggingSeverity.CRITICAL);
                return 1;
            }

            //validate against the supported flags
             returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
             // The flag validation code is returned unchanged.
             if (returnValue != 0)
             {
                 return returnValue;
             }

             // The server and target names are upper-cased because registry keys and comparisons
             // use that form.
             virtualserver = flags["s"][0].ToUpper();
             // The instance keeps the case the user typed. When -i is absent it stays "(local)".
             if (flags.ContainsKey("i"))
             {
                instance = flags["i"][0];
             }

             if (flags.ContainsKey("d"))
             {
                 database = flags["d"][0];
             }

             // A given timestamp selects an existing copy.
             if (flags.ContainsKey("t"))
             {
                 timestamp = flags["t"][0];
             }

             if (flags.ContainsKey("ts"))
             {
                 targetserver = flags["ts"][0].ToUpper();
             }
             else
             {
                 // With no -ts, the local host is the backup target.
                 targetserver = Dns.GetHostName().ToUpper();
             }

             // -r and -c take no value, so only their presence is tested.
             retain = flags.ContainsKey("r");

             // These lookups index element 0 directly and rely on -p, -u and -M being marked
             // required in the option table.
             policyname = flags["p"][0];

             nbuschedule = flags["u"][0];

             nbubkupserver = flags["M"][0];

             copyBackup = flags.ContainsKey("c");

             // -r only applies to a newly created point-in-time copy, so it cannot be combined
             // with -t.
             if (!timestamp.Equals("") && retain == true)
             {
                 Logger.Write(log, "\n-r retain parameter can not be used on an existing timestamp.\n\n", Logger.LoggingSeverity.CRITICAL);
                 return 1;
             }

             // -noemail is read last, so a failure on -t with -r returns before it is set.
             noEmail = flags.ContainsKey("noemail");

            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine(@"      RMSql backup -s <SQL Server> [-i <SQL instance>] [-d <database>] ");
            Console.WriteLine(@"                   [-t <timestamp> | -r ] [-ts <Target Server>]");
            Console.WriteLine(@"                    -p <policyName> -u <fullScheduleName> -M <masterServer> [-noemail]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine(@"      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine(@"      -i SQL instance     SQL server instance for which database belongs.");
            Console.WriteLine(@"                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine(@"      -d database         Optional: The database to virtual copy.");
            Console.WriteLine(@"      -t timestamp        The timestamp of virtual copy to backup");
            Console.WriteLine(@"                          Optional: Without <-t timestamp> specified, a point-in-time");
            Console.WriteLine(@"                                    virtual copy will be created for backup purpose,");
            Console.WriteLine(@"                                    and then removed after backup completed.");
            Console.WriteLine(@"      -r                  Optional: Retain the virtual copy created when without -t option");

            Console.WriteLine(@"      -ts                           Target Server to do the backup");
            Console.WriteLine(@"                          Optional: use current server name as default");

            Console.WriteLine(@"      -p policyName       NBU Policy name");
            Console.WriteLine(@"      -u ScheduleName     NBU backup schedule name");
            Console.WriteLine(@"      -M masterServer     NBU master server name");
            Console.WriteLine(@"      -noemail            Optional: If no email notification is required for this operation.");
            Console.WriteLine("");

            Console.WriteLine("\nExample:");
            Console.WriteLine(@"      The following command will do a backup of virtual copy 020405162103 whose data has currently been mounted to drives i:\ and j:\ ");
            Console.WriteLine("");
            Console.WriteLine(@"             RMSql backup -s inst1 -d test_db -t 020405162103 -p test -u full -M host1 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }
    }
}
