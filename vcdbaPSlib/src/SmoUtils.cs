/*
 * Wraps SQL Server Management Objects (SMO) for one SQL instance, named by a virtual server plus
 * an instance name. It lists the instance's databases, checks its configuration and the caller's
 * permissions, reads its network and cluster properties, lists its cluster drives and attaches a
 * copy of a database under a new name. Each public method builds its own server name and opens its
 * own ServerConnection, so no state is shared and the calls need no set order. Results come back
 * as numeric codes, ref parameters or RmException, with details written through Logger to the log
 * named by the first argument. GetVolumeMountPoint calls Win32 directly to find the volume root
 * that holds a path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO;
using System.Security.Principal;

using RM.Utils;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace vcdbaPSlib
{
    /// <summary>
    /// Holds only static members, and each method connects on its own, so callers need no setup
    /// between calls.
    /// </summary>
    class SmoUtils
    {
        /// <summary>
        /// These extensions are searched for in lowercased file names by AttachDb, so they must
        /// stay lowercase for a match to succeed.
        /// </summary>
        private const String LogFileExt = ".ldf";
        private const String PrimaryDbExt = ".mdf";
        private const String SecondaryDbExt = ".ndf";

        /// <summary>
        /// Win32 call that writes into the buffer the root of the volume that holds the given path,
        /// either a drive root or a mounted-folder path. The buffer length is given in characters,
        /// and the Unicode charset matches the W entry point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetVolumePathNameW(
        [MarshalAs(UnmanagedType.LPWStr)]
        string lpszRootPathName,
        [MarshalAs(UnmanagedType.LPWStr)]
        [Out]
        StringBuilder lpszVolumeMountPoint,
        int cchBufferLength);

        /// <summary>
        /// Fills sqlSvrInfo with server details and one DbInfo for each readable database that is
        /// not a snapshot. Errors while reading srv.Information are not caught here, so a server
        /// that can't be reached throws to the caller. An error on a single database only drops
        /// that database. The method returns true whenever it reaches the end.
        /// </summary>
        public static bool GetSqlServerInfo(String log, String virtualserver, String instance, ref SqlServerInfo sqlSvrInfo)
        {
            String sqlServer = virtualserver;
            Logger.Write(log, "<<GetSqlServerInfo function called>>", MsgLogLevelEnum.DEBUG_MSG);
            Logger.Write(log, "Current thread is run by: " + WindowsIdentity.GetCurrent().Name, MsgLogLevelEnum.DEBUG_MSG);

            // An empty instance or "(local)" means the default instance, so only the server name
            // is used. Otherwise the SMO name is server\instance; for example, NODE1 and SQL01
            // give NODE1\SQL01. Every method below repeats this rule.
            if (!instance.Equals("") && !instance.Equals("(local)")) 
            {
                sqlServer = virtualserver + "\\" + instance;
            }
            ServerConnection serverConnection = new ServerConnection(sqlServer);
            Server srv = new Server(serverConnection);

            // This is the first read that needs a live connection. The summary joins product,
            // edition and level with spaces and puts the version string in parentheses.
            String sqlVersion = srv.Information.Product + " " + srv.Information.Edition + " " + srv.Information.ProductLevel + " (" + srv.Information.VersionString + ")";
            // The server name is stored uppercased, while the instance name is kept as passed,
            // including "(local)".
            sqlSvrInfo.ServerName = virtualserver.ToUpper();
            sqlSvrInfo.IsCluster = srv.Information.IsClustered.ToString();
            sqlSvrInfo.SqlVersion = sqlVersion;
            sqlSvrInfo.InstanceName = instance;
 
            // Reference the database.
            DatabaseCollection dbs = srv.Databases;
            // A new list replaces whatever Databases held, so a reused SqlServerInfo does not keep
            // databases from an earlier call.
            sqlSvrInfo.Databases = new List<DbInfo>();
            // Collect the database information.
            for (int i = 0; (i < dbs.Count); i++) 
            {
                Database db = dbs[i];
                DbInfo dbInfo = new DbInfo();

                try
                {
                    // Each property read below fetches data for that database. An empty value is
                    // turned into an ArgumentException so that it ends in the same catch as a read
                    // that throws, and the database is left out.
                    if (db.Name == null || db.Name == "")
                        throw new System.ArgumentException("Fail to get database name.");
                    if (db.Size.ToString() == null || db.Size.ToString() == "")
                        throw new System.ArgumentException("Fail to get database size.");
                    if (db.IsSystemObject.ToString() == null || db.IsSystemObject.ToString() == "")
                        throw new System.ArgumentException("Fail to check if database is a system object.");
                    if (db.PrimaryFilePath == null || db.PrimaryFilePath == "")
                        throw new System.ArgumentException("Fail to get database primary file path.");
                    if (db.Owner == null || db.Owner == "")
                        throw new System.ArgumentException("Fail to get database owner.");
                    if (db.Status.ToString() == null || db.Status.ToString() == "")
                        throw new System.ArgumentException("Fail to get database status.");

                    // We don't want to include database snapshot, because the snapshot will
                    // be deleted if VC or VV on it is removed.
                    if (db.IsDatabaseSnapshot)
                        continue;

                    // Fields are copied only after every check and the snapshot test have passed,
                    // so a partly filled DbInfo is never added to the list.
                    dbInfo.DbName = db.Name;
                    dbInfo.Size = db.Size.ToString();
                    dbInfo.IsSystemObject = db.IsSystemObject.ToString();
                    dbInfo.PrimaryFilePath = db.PrimaryFilePath;
                    dbInfo.Owner = db.Owner;
                    dbInfo.Status = db.Status.ToString();
                    
                    sqlSvrInfo.Databases.Add(dbInfo);
                }
                catch (Exception e)
                {
                    // The loop index is logged because the database name itself may be the value
                    // that could not be read.
                    Logger.Write(log, "SQL DB access error: " + i + ") " + e.Message, MsgLogLevelEnum.DEBUG_MSG);
                    continue;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Checks that the server can be reached. When a database is named, it also checks that the
        /// database exists and is not a snapshot. With no database, and only on major version 9, it
        /// checks that the server holds no snapshots. Return codes: 0 passed, 1 no connection, 2
        /// error while scanning databases, 3 database not found, 4 the server holds a snapshot, 5
        /// the named database is a snapshot.
        /// </summary>
        public static uint VerifySqlConfig(String log, String virtualserver, String instance, String database)
        {
            int index = 0;

            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                virtualserver = virtualserver + "\\" + instance;
            }

            Logger.Write(log, "Validating SQL Server [" + virtualserver + "] configuration...\n", MsgLogLevelEnum.MAJOR_MSG);
            // The Server is built from the name alone, and its connection is made on the first
            // property read in the try below.
            Server srv = new Microsoft.SqlServer.Management.Smo.Server(virtualserver);

            Logger.Write(log, "Returned server: " + srv.Name + "\n", MsgLogLevelEnum.DEBUG_MSG);
            // Reference the database.  
            DatabaseCollection dbs;
            // Reading Databases, its Count and its first element makes SMO connect and enumerate.
            // A wrong name or a stopped service therefore surfaces here as an exception and yields
            // code 1. The values read are not used afterwards.
            try
            {
                dbs = srv.Databases;
                int i = dbs.Count;
                Database db = dbs[0];
            }
            catch (Exception e)
            {
                Logger.Write(log, "Failed to connect SQL Server [" + virtualserver + "]. Either the server and instance names are incorrect or the SQL Server service is not started.\n", MsgLogLevelEnum.MAJOR_MSG);
                Logger.Write(log, "Exception: \n" + e.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                return 1;
            }

            Logger.Write(log, "Connected to SQL server + instance\n", MsgLogLevelEnum.DEBUG_MSG);

            // if user specifies database
            if (!database.Equals(""))
            {
                // Must convert the passing database to upper case
                string databaseUpper = database.ToUpper();
                Logger.Write(log, "Performing -d validation...\n", MsgLogLevelEnum.DEBUG_MSG);
                try
                {
                    // index is declared outside the loop so that the test after the loop can tell
                    // whether a break happened.
                    for (index = 0; (index < dbs.Count); index++)
                    {
                        Database db = dbs[index];
                        Logger.Write(log, index + ") db name: " + db.Name + "\n", MsgLogLevelEnum.DEBUG_MSG);

                        if (databaseUpper.Equals(db.Name.ToUpper()))
                        {
                            Logger.Write(log, "Database validated\n", MsgLogLevelEnum.DEBUG_MSG);
                            // If VC is expanded into a database snapshot, the VC will be
                            // lost due to snapshot replacement.
                            if (db.IsDatabaseSnapshot)
                            {
                                Logger.Write(log, "VC can't allowed on database snapshot, database snapshot name is ["
                                    + db.Name.ToUpper() + "] .\n", MsgLogLevelEnum.DEBUG_MSG);
                                // Returning from inside the loop ends the check before the
                                // not-found test runs.
                                return 5;
                            }
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Database validation failed.\n", MsgLogLevelEnum.DEBUG_MSG);
                    Logger.Write(log, "Exception: " + e.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                    Logger.Write(log, "We are NOT able to access database [" + database + "]\n", MsgLogLevelEnum.MAJOR_MSG);
                    Logger.Write(log, "Please check your SQL server for privilege setting of that database.\n", MsgLogLevelEnum.MAJOR_MSG);
                    return 2;
                }

                // A break leaves index below Count, while running off the end leaves it equal to
                // Count. Example: with three databases and a match at index 1, index stays 1 and
                // validation passes. With no match, index is 3 and the result is code 3.
                if (index == dbs.Count)
                {
                    Logger.Write(log, "Database [" + database + "] is not found. Please check your input parameters.\n", MsgLogLevelEnum.MAJOR_MSG);
                    return 3;
                }
            }
            else
            {
                // Before removing VV with no database option, we need to verify that
                // SQL server contains database snapshot. If it contains, we won't be
                // able to expose VV online because this SQL server has VC sitting 
                // on db snapshot. Adding database snapshot for replication is not supported.
                bool isContainSnapshot = false;
                // Any major version other than 9 passes at once with 0, without scanning the
                // databases.
                Int32 versionMajor = srv.VersionMajor;

                // Only SQL server 2005 (9) is checked
                if (versionMajor != 9) //SQL 2005
                {
                    // Bypass
                    return 0;
                }

                Logger.Write(log, "sql server major version [" + versionMajor + "] and name " + srv.Name + "\n", MsgLogLevelEnum.DEBUG_MSG);
                // The loop does not stop at the first snapshot, so every snapshot name is logged
                // before code 4 is returned.
                for (index = 0; (index < dbs.Count); index++)
                {
                    Database db = dbs[index];
                    if (db.IsDatabaseSnapshot)
                    {
                        isContainSnapshot = true;
                        Logger.Write(log, "The database snapshot name is ["
                                      + db.Name.ToUpper() + "] .\n", MsgLogLevelEnum.DEBUG_MSG);
                    }
                }

                if (isContainSnapshot)
                {
                    Logger.Write(log, "SQL server [" + virtualserver + "] contains database snapshot.\n", MsgLogLevelEnum.DEBUG_MSG);
                    Logger.Write(log, " VC can't be allowed on database snapshot.\n", MsgLogLevelEnum.DEBUG_MSG);
                    return 4;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 when the login is a sysadmin, or when it owns the named database. Otherwise it
        /// returns 1 when no database was given, 2 when the database is not found, 3 when the login
        /// does not own it, and 4 for any exception, SMO or not. Failures are reported through the
        /// log and the code, never thrown.
        /// </summary>
        public static uint SqlAccessCheck(String log, String virtualserver, String instance, String database)
        {
            string sqlServer = virtualserver;
            Logger.Write(log, "<<SqlAccessCheck function called>>", MsgLogLevelEnum.DEBUG_MSG);
            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                sqlServer = virtualserver + "\\" + instance;
            }

            ServerConnection serverConnection = new ServerConnection(sqlServer);
            try
            {
                // The properties logged below are read from the server, so a failure to reach it
                // or log in is caught below and returns 4.
                Server srv = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);

                Logger.Write(log, "Version string: " + srv.Information.VersionString, MsgLogLevelEnum.DEBUG_MSG);

                Logger.Write(log, "Server name: " + srv.Name + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "Network name: " + srv.Information.NetName + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "Instance name: " + srv.InstanceName + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nIs cluster: " + srv.Information.IsClustered.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nProduct name: " + srv.Information.Product, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nEdition name: " + srv.Information.Edition, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nProduct level: " + srv.Information.ProductLevel, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nState: " + srv.Information.State.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nVersion: " + srv.Information.Version, MsgLogLevelEnum.DEBUG_MSG);
                if (!srv.InstanceName.Equals(""))
                    Logger.Write(log, "\nInstance : " + srv.InstanceName, MsgLogLevelEnum.DEBUG_MSG);

                // Without the sysadmin role, the user must own the specified database
                bool isSysAdmin = Convert.ToBoolean(srv.ConnectionContext.ExecuteScalar("IF (IS_SRVROLEMEMBER ('sysadmin') = 1 ) BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END"));
                // The query yields 1 or 0, which Convert.ToBoolean turns into true or false. A
                // sysadmin skips every check below and gets 0.
                if (!isSysAdmin)
                {
                    // An instance-level operation, with no database given, needs sysadmin; there
                    // is no owner fallback.
                    if (database.Equals(""))
                    {
                        Logger.Write(log, "\nERROR: User has to be a member of the sysadmin role to perform instance level operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                        return 1;
                    }
                    
                    // The indexer looks the database up by name and gives null when none matches,
                    // which the next check relies on.
                    Database db = srv.Databases[database];
                    if (db == null)
                    {
                        Logger.Write(log, "\nERROR: Unable to identify the database [" + database + "] in the targeted SQL server.\n", MsgLogLevelEnum.MAJOR_MSG);
                        return 2;
                    }

                    // IsDbOwner is evaluated for the current login on that database.
                    if (!db.IsDbOwner)
                    {
                        Logger.Write(log, "\nERROR: User has to be a member of sysadmin role or the owner of the database to perform this operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                        return 3;
                    }
                }
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException se)
            {
                // The SmoException's full text goes to the debug log and only its message to the
                // main log. The advice line differs by whether a database was named.
                Logger.Write(log, "SMO:" + se.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nERROR: " + se.Message + "\n", MsgLogLevelEnum.MAJOR_MSG);
                if (database.Equals(""))
                {
                    Logger.Write(log, "Make sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                }
                else
                {
                    Logger.Write(log, "Make sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                }
                return 4;
            }
            catch (Exception e)
            {
                Logger.Write(log, "\nERROR: " + e.Message + "\n", MsgLogLevelEnum.MAJOR_MSG);
                if (database.Equals(""))
                {
                    Logger.Write(log, "\nMake sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                }
                else
                {
                    Logger.Write(log, "\nMake sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.\n", MsgLogLevelEnum.MAJOR_MSG);
                }
                return 4;
            }

            return 0;
        }

        /// <summary>
        /// This function will get network properties of the SQL instance 
        /// 		NetName       - The network name that was used in the
		///	connection string
        /// 		HostName	PhysicalHostName
        /// </summary>
        public static void GetSqlNetworkProperties(String log, String virtualserver, String instance, ref String sqlNetworkName, ref String physicalHostName, ref bool isClustered)
        {

            // The ref results get fallbacks first: the passed server name, this machine's host
            // name uppercased, and not clustered. If connecting or reading fails, the exception is
            // only logged. The caller then keeps the fallbacks and gets no error signal.
            Logger.Write(log, "<<GetSqlNetworkProperties function called>>", MsgLogLevelEnum.DEBUG_MSG);
            string sqlServer = virtualserver;
            sqlNetworkName = virtualserver;
            physicalHostName = Dns.GetHostName().ToUpper();
            isClustered = false;

            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                sqlServer = virtualserver + "\\" + instance;
            }
            ServerConnection serverConnection = new ServerConnection(sqlServer);
            try
            {
                Server srv = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                // On success, NetName is the network name the server reports, and
                // ComputerNamePhysicalNetBIOS is the machine it runs on. For a clustered instance,
                // that machine can differ from the virtual server name.
                sqlNetworkName = srv.Information.NetName;
                isClustered = srv.Information.IsClustered;
                physicalHostName = srv.Information.ComputerNamePhysicalNetBIOS;
                Logger.Write(log, "Connected to server: " + srv.Name + " Network Name: " + sqlNetworkName, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "Physical Server Name: " + physicalHostName + "Clustered: " + isClustered.ToString(), MsgLogLevelEnum.DEBUG_MSG);
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException se)
            {
                Logger.Write(log, "SMO:" + se.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nERROR: " + se.Message + "\n", MsgLogLevelEnum.DEBUG_MSG);
            }
            catch (Exception e)
            {
                Logger.Write(log, "non-SMO:" + e.ToString(), MsgLogLevelEnum.DEBUG_MSG);
            }

        }

        /// <summary>
        /// Returns whether a database of that name exists on the instance. An SmoException becomes
        /// an RmException with code 1, carrying the inner exception's message when there is one and
        /// the SmoException's own message otherwise. Other exceptions propagate unchanged.
        /// </summary>
        public static bool IsDatabaseExists(String log, String virtualserver, String instance, String database)
        {
            Logger.Write(log, "<<IsDatabaseExists function called>>", MsgLogLevelEnum.DEBUG_MSG);

            string sqlServer;
            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                sqlServer = virtualserver + "\\" + instance;
            }
            else
            {
                sqlServer = virtualserver;
            }

            ServerConnection serverConnection = new ServerConnection(sqlServer);
            try
            {
                Server srv = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                Database db = srv.Databases[database];
                if (db == null)
                {
                    return (false);
                }
                else
                {
                    return (true);
                }
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException se)
            {
                Logger.Write(log, "SMO:" + se.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                throw new RmException("Failed to check database existence [" + database + "]. " + (se.InnerException ?? se).Message, 1);
            }
        }

        /// <summary>
        /// Attaches, under newDbName, a list of files whose paths are derived from the files of
        /// orgDbName. The files must already sit at those paths. Returns 0 on success. A missing
        /// original database and any SmoException are thrown as RmException with code 1.
        /// </summary>
        public static uint AttachDb(String log, String virtualserver, String instance, String orgDbName, String newDbName, String altLocation)
        {
            Logger.Write(log, "<<AttachDb function called>>", MsgLogLevelEnum.DEBUG_MSG);

            string sqlServer;
            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                sqlServer = virtualserver + "\\" + instance;
            }
            else
            {
                sqlServer = virtualserver;
            }

            ServerConnection serverConnection = new ServerConnection(sqlServer);
            try
            {
                Server srv = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                Logger.Write(log, "Version string: " + srv.Information.VersionString, MsgLogLevelEnum.DEBUG_MSG);

                Logger.Write(log, "Server name: " + srv.Name + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "Network name: " + srv.Information.NetName + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "Instance name: " + srv.InstanceName + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nIs cluster: " + srv.Information.IsClustered.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nProduct name: " + srv.Information.Product, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nEdition name: " + srv.Information.Edition, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nProduct level: " + srv.Information.ProductLevel, MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nState: " + srv.Information.State.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nVersion: " + srv.Information.Version, MsgLogLevelEnum.DEBUG_MSG);
                if (!srv.InstanceName.Equals(""))
                    Logger.Write(log, "\nInstance : " + srv.InstanceName, MsgLogLevelEnum.DEBUG_MSG);

                // The original database is only read, to learn its file layout.
                Database db = srv.Databases[orgDbName];
                if (db == null)
                {
                    throw new RmException("Failed to attach database. Original database [" + orgDbName + "] does not exist.", 1);
                }
                FileGroupCollection fgc = db.FileGroups;
                Logger.Write(log, "\nOwner: "+db.Owner+" name: "+db.Name+" passed:"+orgDbName,MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nPrimaryFilePath: " + db.PrimaryFilePath, MsgLogLevelEnum.DEBUG_MSG);
                StringCollection sc = new StringCollection();
                Int32 count;
                // numbering of the secondary data files starts at 2 and runs across all filegroups
                Int32 dataFileCount = 2;

                // The separator is added once, before the loops, so every file below uses the same
                // directory. Path.Combine adds no second one; for example, E:\clone becomes
                // E:\clone\ and then E:\clone\Copy.mdf.
                if (altLocation != "")
                {
                    altLocation = altLocation + "\\";
                }

                // List filegroups, list file associated with each group to form a new StringCollection
                foreach (FileGroup fg in fgc)
                {
                    Logger.Write(log, "\nFileGroup: " + fg.Name, MsgLogLevelEnum.DEBUG_MSG);
                    for (count = 0; (count < fg.Files.Count); count++)
                    {
                        Logger.Write(log, "\nFile: " + fg.Files[count].ToString(), MsgLogLevelEnum.DEBUG_MSG);
                    }
                    // The loop above only logs the files; this one builds the new paths.
                    foreach (DataFile df in fg.Files)
                    {
                        Logger.Write(log, "\nDataFile: " + df.FileName, MsgLogLevelEnum.DEBUG_MSG);

                        // assume all the DB have [/dir/a/b/c/MyDB.mdf, /dir/a/b/c/MyDB_1.ndf, /dir/a/b/c/MyDB_2.ndf etc.]
                        String orgFileName = df.FileName;

                        // get the x:\dir\a\b
                        String orgDir = Path.GetDirectoryName(orgFileName);

                        // check if we have alternate path. if no alt path, orgdir is our assumed path.
                        if (altLocation != "")
                        {
                            orgDir = altLocation;
                        }

                        // The extension is matched anywhere after the first character of the
                        // lowercased name. Secondary files are numbered in the order they are met
                        // across all filegroups. Example: with newDbName Copy, no altLocation, and
                        // originals D:\data\Sales.mdf and D:\data\Sales_1.ndf, the new paths are
                        // D:\data\Copy.mdf and D:\data\Copy_2.ndf.
                        if (orgFileName.ToLower().IndexOf(SecondaryDbExt) > 0)
                        {
                            //  orgDir should be X:\dir\d\e\f
                            orgDir = Path.Combine(orgDir, newDbName + "_" + dataFileCount + SecondaryDbExt);
                            dataFileCount++;
                        }
                        else if (orgFileName.ToLower().IndexOf(PrimaryDbExt) > 0)
                        {
                            orgDir = Path.Combine(orgDir, newDbName + PrimaryDbExt);
                        }
                        else
                        {
                            // A data file with neither extension adds nothing to the attach list,
                            // and its number is not used.
                            Logger.Write(log, "Ignoring unknown SQL file extension:" + orgFileName, MsgLogLevelEnum.DEBUG_MSG);
                            continue;
                        }

                        Logger.Write(log, "\nNew Datafile: " + orgDir, MsgLogLevelEnum.DEBUG_MSG);

                        // Data files go into the list before log files, in the order the
                        // filegroups and their files are enumerated.
                        sc.Add(orgDir);
                     
                    }
                }

                // do it again for the log files
                Int32 logFileCount = 0;
                // Every log file is renamed whatever its extension. Only the original's directory
                // is kept, or altLocation when one is given.
                foreach (LogFile lf in db.LogFiles)
                {
                    Logger.Write(log, "\nLogFile: " + lf.FileName, MsgLogLevelEnum.DEBUG_MSG);
       
                    // assume all the log files are same extension [/dir/a/b/c/myLog.ldf]
                    String orgFileName = lf.FileName;

                    // get the x:\dir\a\b
                    String orgDir = Path.GetDirectoryName(orgFileName);

                    // check if we have alternate path. if no alt path, orgdir is our assumed path.
                    if (altLocation != "")
                    {
                        orgDir = altLocation;
                    }

                    // The first log file maps to "<newDbName>_log.ldf", the next ones to
                    // "<newDbName>_log2.ldf" and so on. Example: newDbName "Copy" gives Copy_log.ldf.
                    logFileCount++;
                    orgDir = Path.Combine(orgDir, newDbName + "_" + "log" + (logFileCount > 1 ? logFileCount.ToString() : "") + LogFileExt);

                    Logger.Write(log, "\nNew LogFile: " + orgDir, MsgLogLevelEnum.DEBUG_MSG);

                    sc.Add(orgDir);

                }

                // attach the new database using the new name and the new file collection
                srv.AttachDatabase(newDbName, sc);
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException se)
            {
                // SMO failures from the attach, or from any earlier read of the server, become an
                // RmException with code 1 that carries the inner message when present.
                Logger.Write(log, "SMO:" + se.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                throw new RmException("Failed to attach database [" + newDbName + "]. " + (se.InnerException ?? se).Message, 1);
            }
        
            return (0);
        }
        
        /// <summary>
        /// Copies the drives that the server reports as clustered media into clusterDrives, one
        /// string per row. Returns 0 on success and 1 on an SmoException. Other exceptions
        /// propagate, and an error before the array is created leaves clusterDrives as it was.
        /// </summary>
        public static uint GetClusterDrives(String log, String virtualserver, String instance, ref String [] clusterDrives)
        {
            Logger.Write(log, "<<GetClusterDrives function called>>", MsgLogLevelEnum.DEBUG_MSG);

            String sqlServer;
            if (!instance.Equals("") && !instance.Equals("(local)"))
            {
                sqlServer = virtualserver + "\\" + instance;
            }
            else
            {
                sqlServer = virtualserver;
            }

            ServerConnection serverConnection = new ServerConnection(sqlServer);
            try
            {
                Server server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                Logger.Write(log, "Network name: " + server.Information.NetName + "\\" + server.InstanceName + "\n", MsgLogLevelEnum.DEBUG_MSG);
                Microsoft.SqlServer.Management.Smo.MediaTypes mt = Microsoft.SqlServer.Management.Smo.MediaTypes.ClusteredDrive;
                // EnumAvailableMedia with ClusteredDrive returns a table of the cluster disks the
                // server reports; only the first column of each row is used.
                System.Data.DataTable av = server.EnumAvailableMedia(mt);
                // The array is sized from the row count before filling, so i stays within its
                // bounds. The logged list ends with a trailing ", ".
                clusterDrives = new string[av.Rows.Count];
                int i = 0;
                String buffer = "";
                foreach (System.Data.DataRow r in av.Rows)
                {
                    clusterDrives[i++] = r[0].ToString();
                    buffer = buffer + r[0].ToString() + ", ";
                }
                Logger.Write(log, "Cluster Media: " + buffer + "\n", MsgLogLevelEnum.DEBUG_MSG);
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException se)
            {
                Logger.Write(log, "SMO:" + se.ToString(), MsgLogLevelEnum.DEBUG_MSG);
                Logger.Write(log, "\nERROR: " + se.Message + "\n", MsgLogLevelEnum.MAJOR_MSG);
                return 1;
            }
            return (0);
        }

        /// <summary>
        /// Sets mountPoint to the uppercased root of the volume that holds path, such as C:\ for a
        /// file on drive C, or a mounted-folder root when the path lies under one. mountPoint is
        /// left unchanged when path has fewer than two characters or when the Win32 call fails, and
        /// that failure is not logged.
        /// </summary>
        public static void GetVolumeMountPoint(String log, String path, ref String mountPoint)
        {
            Logger.Write(log, String.Format("GetVolumeMountPoint {0}\n", path), MsgLogLevelEnum.DEBUG_MSG);

            if (path.Length < 2 )
            {
                return;
            }

            // The capacity is passed as the length limit, so a mount point longer than 260
            // characters makes the call return false.
            StringBuilder buff = new StringBuilder(260); // MAX_PATH (260)

            if (GetVolumePathNameW(path, buff, buff.Capacity))
            {
                mountPoint = buff.ToString().ToUpper();
                buff.Length = 0;

                Logger.Write(log, String.Format("GetVolumePathNameW returned {0}\n", mountPoint), MsgLogLevelEnum.DEBUG_MSG);
            }
        }
    }                                    
}
