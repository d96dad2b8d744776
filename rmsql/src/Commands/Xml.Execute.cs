/*
 * Registers a SQL Server host and instance by building its SQL object tree under the data file
 * path. Validate in the other part of this class must run first, because it sets log,
 * virtualserver and instance. Execute validates the server name, requires a matching OS version,
 * and then generates the tree. It returns 0 on success, the server validation code if that check
 * fails, or 1 when the OS check or tree generation fails.
 */
using System;
using System.Collections.Generic;

using RM.Utils;
using Microsoft.Win32;

using vcdbaPSlib;
using rmsql.Helper;


namespace rmsql.Commands
{
    partial class Xml
    {
        /// <summary>
        /// Registers a server and instance by building its SQL object tree under the data file
        /// path.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
			uint returnValue= 0;
			Logger.Write(log, "<<xml function called>>");
            // A nonzero validation code is passed straight back to the caller.
            returnValue = RmsShared.ValidateServer(virtualserver);
            if (returnValue != 0)
            {
                return returnValue;
            }
            
            // check OS version      
            if (!RmsShared.IsOSVersionMatch( virtualserver ))
            {
                Logger.Write(log, "OS versions did not match for " + "server " + virtualserver + " instance " + instance, Logger.LevelFull);
                return 1;
            }

            // A false result from tree generation is reported as no databases found and ends the
            // command with 1.
            if (!Smo.SMOGenerateSQLTree(log, virtualserver, instance, RmsShared.DataFilePath, "", ""))
            {
                Logger.Write(log, "Could not find databases for server " + virtualserver + " instance " + instance, Logger.LevelFull);
                return 1;          
            }

            // The instance is appended only for the success message, e.g. "SRV\INST1".
            if (instance != "(local)")
                virtualserver = virtualserver + "\\" + instance;

			// After the default-instance check, virtualserver may hold "SERVER\INSTANCE". The
			// field keeps that value after the method returns.
			Logger.Write(log, "Successfully registered server [" + virtualserver + "]\n", Logger.LevelFull);            
			return 0;
        }

        /// <summary>
        /// Prints help text only and is not called by Execute.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine(@"      RMSql.exe xml -s <Server> [-i <instance>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine(@"      -s Server  SQL server");
            Console.WriteLine(@"      -i instance name (default is MSSQLSERVER)");
            Console.WriteLine(@"");
            Console.WriteLine("\nExample:");
            Console.WriteLine(@"      The following register the SQL serverA with Default instance");
            Console.WriteLine(@"      RMSql xml -s SQLserverA");
            Console.WriteLine(@"      The following register the SQL serverA with instanceB");
            Console.WriteLine(@"      RMSql xml -s SQLserverA -i instanceB");
            Console.WriteLine(@"");
        }

    }
}
