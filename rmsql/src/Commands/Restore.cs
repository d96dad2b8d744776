/*
 * Restores SQL Server data for a whole instance or a single database from a timestamped copy, by
 * one of three paths: an NBU media restore when -M is given, a volume restore with -snap, or a
 * file-copy restore otherwise. Validate must run first, because it sets the fields that every
 * later method reads and it rejects conflicting flag combinations. Execute wraps RestoreSQL, which
 * resolves the target server, runs shared checks, creates the SQLObj that the helpers use and then
 * dispatches. Failures arrive as a nonzero code or as an RmException whose code is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Microsoft.SqlServer.Management.Smo;
using vcdbaPSlib;
using RM.Utils;
using System.Net;
using rmsql.Helper;
using eSeverity = vcdbaPSlib.eSeverity;

namespace rmsql.Commands
{
    class Restore : ICmd
    {
        /// <summary>
        /// Value flags take one argument, while snap, norecovery, non and noemail are switches that
        /// take none. Only s and t are required.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties(){ArgCount = 1, Required = true}},
            {"i", new OptionProperties(){ArgCount = 1, Required = false}},
            {"d", new OptionProperties(){ArgCount = 1, Required = false}},
            {"t", new OptionProperties(){ArgCount = 1, Required = true}},
            {"ts", new OptionProperties(){ArgCount = 1, Required = false}},
            {"M", new OptionProperties(){ArgCount = 1, Required = false}},
            {"a", new OptionProperties(){ArgCount = 1, Required = false}},
            {"clonedb", new OptionProperties(){ArgCount = 1, Required = false}},
            {"snap", new OptionProperties(){ArgCount = 0, Required = false}},
            {"norecovery", new OptionProperties(){ArgCount = 0, Required = false}},
            {"non", new OptionProperties(){ArgCount = 0, Required = false}},
            {"noemail", new OptionProperties(){ArgCount = 0, Required = false}}
        };

        string virtualserver = "";
        string instance = "(local)";
        string database = "";
        string timestamp = "";
        /// <summary>
        /// Set from -ts; otherwise set to the local host when -M is given; otherwise still empty
        /// until RestoreSQL fills it from the agent registry name.
        /// </summary>
        string targetserver = "";
        string nbubkupserver = "";
        /// <summary>
        /// Holds the -a path without trailing backslashes, or a default folder for media restores
        /// given without -a.
        /// </summary>
        string alterLocation = "";
        string newDbName = "";
        bool snaprestore = false;
        bool noRecovery = false;
        bool noEmail = false;
        bool IsClustered = false;
        String log;

        /// <summary>
        /// RestoreSQL creates this before any restore helper runs, and those helpers use it for
        /// mounts, XML copies and cleanup.
        /// </summary>
        private SQLObject SQLObj;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint rc = 0;
            // log is only assigned here, so Execute and every helper depend on Validate having
            // run.
            log = RmsShared.log;

            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", eSeverity.error);

                return 1;
            }

            rc = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (rc != 0) return rc;

            // The -s and -t flags are indexed without a ContainsKey check, so this relies on
            // ValidateFlags having rejected a missing required flag.
            virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i")) instance = flags["i"][0];
            if (flags.ContainsKey("d")) database = flags["d"][0];
            timestamp = flags["t"][0];

            // -M, -snap, -norecovery and -noemail must be read before the combination checks
            // below, which test them.
            if (flags.ContainsKey("M")) nbubkupserver = flags["M"][0];

            snaprestore = flags.ContainsKey("snap");
            noRecovery = flags.ContainsKey("norecovery");
            noEmail = flags.ContainsKey("noemail");

            if (flags.ContainsKey("a"))
            {
                alterLocation = flags["a"][0];
                try
                {
                    // GetFullPath is called only to see whether it throws on a malformed path; its
                    // result is discarded. Trimming turns "J:\" into "J:", which is the
                    // two-character drive form that the cluster check in RestoreSQL compares.
                    System.IO.Path.GetFullPath(alterLocation);
                    alterLocation = alterLocation.TrimEnd('\\');
                }
                catch (System.Exception e)
                {
                    Logger.Write(log, alterLocation + " is not a valid path : " + e.Message + "\n", eSeverity.error);
                    return 1;
                }
            }

            if (flags.ContainsKey("clonedb"))
            {
                newDbName = flags["clonedb"][0];
                // -clonedb is accepted only for a database-level file-copy restore, which means -d
                // is required and -snap and -M are both rejected.
                if(database == "" || snaprestore == true || nbubkupserver.Equals("") == false)
                {
                    Logger.Write(log, "Invalid option specified. [-clonedb] can only be specified for Database File Copy Restore.\n", eSeverity.error);
                    return 1;
                }
            }

            if (flags.ContainsKey("ts"))
            {
                targetserver = flags["ts"][0].ToUpper();
            }
            else if (nbubkupserver.Equals("") == false)
            {
                targetserver = System.Net.Dns.GetHostName().ToUpper();
            }

            if (noRecovery == true)
            {
                // Once the first two tests fail, the third reduces to "database is empty". So
                // -norecovery needs -d, no -snap and no -M, and it is also refused together with
                // -clonedb.
                if (snaprestore == true ||
                    nbubkupserver.Equals("") == false || 
                    ((database.Equals("") && nbubkupserver.Equals("") && snaprestore == false)))
                {
                    Logger.Write(log, "Invalid option specified. [-norecovery] can only be specified for Database File Copy Restore.\n", eSeverity.error);
                    return 1;
                }

                if (newDbName.Equals("") == false)
                {
                    Logger.Write(log, "Invalid option specified. [-norecovery] option can not work with [-clonedb] option.\n", eSeverity.error);
                    return 1;
                }

            }
 
            // Without -M, -a is allowed only together with -clonedb. With -M and no -a, the drive
            // letter of the system directory is used, so a system directory of "C:\Windows" gives
            // "C:\zentetraSnapshot".
            if (nbubkupserver.Equals(""))
            {
                
                if (flags.ContainsKey("a") && flags.ContainsKey("clonedb") == false)
                {
                    Logger.Write(log, "New Database name [-clonedb] must be specified with the alternate restore location [-a] option.\n", eSeverity.error);
                    return 1;
                }

            }
            else
            {
                if (!flags.ContainsKey("a"))
                    alterLocation = Environment.SystemDirectory.Substring(0, 1) + ":\\zentetraSnapshot";
                
            }                            

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            // The logger's message buffer is reset only when email is enabled, so messages written
            // during this restore start from empty before SendMail4Config receives the result
            // code.
            if (noEmail == false)
                Logger.LogMessages = "";

            uint rc = RestoreSQL(arguments);

            if (noEmail == false)
                SendMail.SendMail4Config(virtualserver, instance, "restore", rc, arguments);

            return rc;
        }

        /// <summary>
        /// Returns 0 on success, a failing check's code, 1 for local failures, or an RmException's
        /// ErrorCode. Any other exception propagates, and Execute then never reaches
        /// SendMail4Config.
        /// </summary>
        public uint RestoreSQL(string arguments)
        {
            bool needMount = false;
            RmSqlObject rmsql = null;
            RmSqlObject rmsqltarget = null;
            uint rc = 0;
            string servername = "";
            bool IsServiceRunning = false;

            String sInstanceRegistryName = "";
            String sSQLAgentRegistryName = "";
            
            try
            {
                Logger.Write(log, "<<Restore function called>>", eSeverity.info);

                try
                {
                    // Fills both registry names and IsClustered by ref. Any exception here is
                    // logged with its stack trace and turned into return code 1.
                    Smo.GetSqlNetworkProperties(log, virtualserver, instance, ref sInstanceRegistryName, ref sSQLAgentRegistryName, ref IsClustered);

                    // This fallback applies only when neither -ts nor -M was given.
                    if (targetserver.Equals(""))
                        targetserver = sSQLAgentRegistryName;
                    
                }
                catch (Exception f)
                {
                    Logger.Write(log, f.StackTrace, eSeverity.info);
                    Logger.Write(log, "ERROR: " + f.Message, eSeverity.error);
                    return 1;
                }

                rc = RmsShared.ValidateServer(targetserver);
                if (rc != 0)
                {
                    return rc;
                }

                // SQLObj must exist before any restore helper runs, since each of them uses it.
                RmsShared.CreateSQLObject(targetserver, ref SQLObj);

                RmsShared.CreateRmSqlObject(targetserver, ref rmsqltarget);
                
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsql);

                bool restoreBackup = nbubkupserver.Equals("");
                // restoreBackup is true when -M is absent, which is the virtual-copy case.
                rc = RmsShared.ValidateTimestamp(virtualserver, instance, database, timestamp, restoreBackup); 
                if (rc != 0)
                {
                    return rc;
                }

                // A mount is needed only for a database-level file-copy restore, that is without
                // -snap and without -M.
                if (snaprestore == false &&
                    database.Equals("") == false &&
                    nbubkupserver.Equals("")
                    )
                {
                    needMount = true;
                }

                // Because of short-circuiting, Inservecheck runs only when PreRunCheck passes;
                // either failure returns 1.
                if (RmsShared.PreRunCheck(targetserver, virtualserver, instance, database, needMount) == false ||
                    !InServ.Inservecheck(targetserver))
                {
                    return 1;
                }     
                
                // The media path returns here, before the cluster-drive and service checks that
                // follow.
                if (!nbubkupserver.Equals(""))
                {
                    Logger.Write(log, "Performing Restore from backup for [" + timestamp + "] ...\n\n", eSeverity.error);

                    rc = RestoreFromBackup();
                    return rc;
                }


                // For clustered servers, the drive of the alternate path must belong to the
                // cluster media; for example, "J:\data" is checked as "J:". If the drive list
                // cannot be read, the restore continues.
                if (IsClustered == true && alterLocation != "")
                {
                    string[] mediaArray = null;

                    if (Smo.GetClusterDrives(log, virtualserver, instance, ref mediaArray))
                    {
                        string preferredClusterDrive = alterLocation.Substring(0, 2).ToUpper();

                        if (Array.IndexOf(mediaArray, preferredClusterDrive) == -1)
                        {
                            Logger.Write(log, "ERROR: The alternate path doesn't belong to any of the SQL cluster media.\nRestore cannot continue.\n", eSeverity.error);
                            return 1;
                        }
                    }
                    else
                    {
                        //fail to get media
                        Logger.Write(log, "Smo.GetClusterDrives Failed; Let's still continue with restore\n", eSeverity.info);

                    }
                }
        
                // Instance-level and volume restores require the SQL service on the target to be
                // stopped; a running service returns 1.
                if (database.Equals("") == true || snaprestore == true)
                {
                    //check if SQL service is running
                    string srvcNm = "";

                    Logger.Write(log, "Checking SQL Service...\n", eSeverity.info);

                    // The check is case-sensitive. For -s srv -i inst, the service is "MSSQL$inst"
                    // and the display name is "SRV\inst".
                    if (instance.Equals("") || instance.Equals("(local)"))
                    {
                        srvcNm = "MSSQLSERVER";
                        servername = virtualserver;
                    }
                    else
                    {
                        srvcNm = "MSSQL$" + instance;
                        servername = virtualserver + "\\" + instance;
                    }

                    IsServiceRunning = rmsqltarget.IsServiceRunning(targetserver, "", "", srvcNm);

                    Logger.Write(log, "We need to pull for MSSQL Service(s) status and force user to take service resource(s) offline manually before continuing...\n", eSeverity.info);

                    if (IsServiceRunning == false)
                    {
                        Logger.Write(log, "\nSQL Service is DOWN...\n", eSeverity.info);
                        Logger.Write(log, "\nWe are good to go...\n", eSeverity.info);
                    }
                    else
                    {
                        Logger.Write(log, "\nThe SQL Service [" + servername + "] is currently running...\nPlease Stop the SQL Service [" + servername + "] on server [" + sSQLAgentRegistryName + "].\nIf this is clustered setup, please Offline the SQL Service [" + servername + "] using the Failover Cluster Manager\n", eSeverity.error);
                        return 1;
                    }
                }

                if (snaprestore == true)
                {
                    rc = RestoreVolume();
                }
                else
                {
                    rc = RestoreFileCopy();
                }

                // Reminds the user to restart the service that the check above required to be
                // stopped.
                if (database.Equals("") == true || snaprestore == true)
                {
                    Logger.Write(log, "\nPlease Start the SQL Service [" + servername + "] on server [" + sSQLAgentRegistryName + "].\nIf this a clustered setup, please Online the SQL Service [" + servername + "] using the Failover Cluster Manager\n", eSeverity.error);
                }
            }
            catch (RmException e)
            {
                // servername is still empty here if the exception came before the service check.
                if (database.Equals("") == true || snaprestore == true)
                {
                    Logger.Write(log, "\nPlease Start the SQL Service [" + servername + "] on server [" + sSQLAgentRegistryName + "].\nIf this a clustered setup, please Online the SQL Service [" + servername + "] using the Failover Cluster Manager\n", eSeverity.error);
                }

                Logger.Write(log, "Exception: " + e.ToString(), eSeverity.info);
                // When ErrorCode contains all the bits of 0xC1040000, the low 16 bits are printed
                // in decimal, so 0xC1040005 becomes "RMS5"; otherwise the code is shown as hex,
                // for example "0x80004005".
                string errCodeStr = "0x" + String.Format("{0:X}", e.ErrorCode);
                if ((e.ErrorCode & 0xC1040000) == 0xC1040000)
                {
                    errCodeStr = "RMS" + (e.ErrorCode & 0x0000FFFF);
                }
                Logger.Write(log, errCodeStr + ": ERROR: " + e.Message +"\n", eSeverity.error);
                rc = e.ErrorCode;
            }
            return rc;
        }

        /// <summary>
        /// Reports failures as return code 1 for the checks below or as an exception from the
        /// restore calls; a completed restore returns 0.
        /// </summary>
        uint RestoreVolume()
        {
            string mountedServer;
            string snapinstance = "";
            int sizeOfarray = 0;
            RmSqlObject rmsql = null;
            uint rc = 0;

            Logger.Write(log, " Volume Restore...\n", eSeverity.info);

            if (database != "")
            {
                Logger.Write(log, "\nValidating [" + database + "] Restore Destination ...\n", eSeverity.error);

                Hashtable htDbPaths = Smo.GetDatabasePaths(log, RmsShared.DataFilePath, virtualserver, instance, IsClustered);

                if (htDbPaths.Contains(database.ToUpper()))
                {
                    string dbPath = htDbPaths[database.ToUpper()].ToString();
                    string restoreMountpoint = Smo.GetVolumeMountPoint(virtualserver, dbPath);

                    // The database's own entry is removed first so that its path does not match
                    // itself. Any other database on the same mount point then blocks the volume
                    // restore, and a database missing from the table skips this check entirely.
                    htDbPaths.Remove(database.ToUpper());

                    foreach (object otherPath in htDbPaths.Values)
                    {
                        string mp = Smo.GetVolumeMountPoint(virtualserver, otherPath.ToString());
                        if (mp == restoreMountpoint)
                        {
                            Logger.Write(log, "\nRestore location [" + restoreMountpoint + "] contains other SQL databases; Volume restore cannot be performed, try file restore.\n", eSeverity.error);
                            return 1;
                        }
                    }
                }
            }

            Logger.Write(log, "\nPerforming Volume Restore for [" + timestamp + "] ...\n", eSeverity.error);

            string snapdatabase = "";
            mountedServer = XmlRepository.MountServer(timestamp, virtualserver, System.Net.Dns.GetHostName().ToUpper(), ref snapinstance, ref snapdatabase, log, ref sizeOfarray);
            // An empty server name means the snapshot isn't mounted. A mounted snapshot blocks the
            // volume revert.
            if (mountedServer.Equals(""))
            {
                Logger.Write(log, "This snapshot is NOT mounted. Continue", eSeverity.info);
            }
            else
            {
                Logger.Write(log, "\nThis snapshot is currently mounted.\nPlease unmount it before issuing Volume Restore.\n", eSeverity.error);
                return 1;
            }

            // The finally block deletes the snapshot info XML even when RestoreVolume throws, and
            // the exception still propagates to RestoreSQL.
            try
            {
                RmsShared.CopySnapshotInfoXml(timestamp, virtualserver, SQLObj);
                
                Logger.Write(log, "Syncing Volumes. Please wait...\n\n", eSeverity.error);

                RmsShared.CreateRmSqlObject(targetserver, ref rmsql);

                rmsql.RestoreVolume(virtualserver, instance, database, timestamp, IsClustered);

                Logger.Write(log, "Volume Restore for Virtual Copy [" + timestamp + "] completed successfully\n", eSeverity.error);
            }
            finally
            {
                RmsShared.DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
            }
            return rc;
        }

        /// <summary>
        /// Errors surface as exceptions. On failure, restored files and a folder this method
        /// created are removed before rethrowing.
        /// </summary>
        uint RestoreFileCopy()
        {
            uint rc = 0;
            bool needmount = false;
            RmSqlObject rmsql = null;
            bool needMkDir = false;
            ArrayList filesRestoredArray = null;

            try
            {
                Logger.Write(log, "\nPerforming File Copy Restore for [" + timestamp + "] ...\n", eSeverity.error);

                if (!database.Equals(""))
                {
                    rc = RmsShared.ValidateServer(virtualserver);
                    if (rc != 0)
                    {
                        return rc;
                    }

                }

                // For a clone, the new name must not exist yet and the original database must
                // exist. Either violation throws an RmException with code 1 before anything is
                // mounted.
                if(newDbName != "")
                {
                    if (Smo.IsDatabaseExists(log, virtualserver, instance, newDbName))
                    {
                       throw new RmException("The database [" + newDbName + "] specified for cloning, already exists. Please specify a different name.", 1);                       
                    }

                    if (!Smo.IsDatabaseExists(log, virtualserver, instance, database))
                    {
                        throw new RmException("The original database [" + database + "] does not exist. Original database is required for cloning.", 1);                        
                    }
                 }

                // Mount sets needmount by ref, and the finally block unmounts only when it is
                // true.
                RmsShared.Mount(SQLObj, timestamp, virtualserver, targetserver, "", database, instance, RmsShared.DataFilePath, ref needmount);

                // needMkDir records that this method created the folder, so the catch block
                // removes only a folder it made.
                if (alterLocation != ""
                    && SQLObj.DirExist(alterLocation) == false)
                {
                    SQLObj.verifyDir(alterLocation);
                    needMkDir = true;
                }

                Logger.Write(log, "Copying Files. Please wait...\n", eSeverity.error);

                RmsShared.CopyWriterXml(timestamp, virtualserver, SQLObj);

                RmsShared.CreateRmSqlObject(targetserver, ref rmsql);

                // filesRestoredArray is filled by ref, and the catch block deletes every file
                // listed in it.
                rmsql.RestoreFileCopy(virtualserver, instance, database, timestamp, IsClustered, noRecovery, alterLocation, newDbName, ref filesRestoredArray);

                if (filesRestoredArray != null)
                {
                    Logger.Write(log, "Files Restored:\n", eSeverity.error);

                    foreach (String fileRestored in filesRestoredArray)
                    { 
                        Logger.Write(log, fileRestored + "\n", eSeverity.error);
                    }
                    
                }

                if(newDbName != "")
                {
                    Smo.SMOAttachDb(log, virtualserver, instance, database, newDbName, alterLocation);

                    Logger.Write(log, "File Copy Restore for Virtual Copy [" + timestamp + "] restored as [" + newDbName + "]\n", eSeverity.error);

                }
                else 
                {
                    Logger.Write(log, "File Copy Restore for Virtual Copy [" + timestamp + "] completed successfully\n", eSeverity.error);
                }
            }
            catch (Exception err)
            {
                // Failures before RestoreFileCopy leave the list null and needMkDir false, so
                // nothing is deleted here.
                if (filesRestoredArray != null)
                {
                    foreach (String fileRestored in filesRestoredArray)
                    {
                        SQLObj.DeleteFile(fileRestored);
                    }
                }
                if (needMkDir)
                {
                    SQLObj.DeleteDir(alterLocation);
                }

                throw err;
            }
            finally
            {
                // Runs on success and on failure alike, after the catch block's cleanup.
                RmsShared.DeleteWriterXml(timestamp, virtualserver, SQLObj);
                if (needmount)
                {
                    RmsShared.UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns the NBU validation code or 1 if the repository file is missing. Otherwise it
        /// returns 0 once RestoreBackup returns, and progress goes to the log named below.
        /// </summary>
        uint RestoreFromBackup()
        {
            uint rc;
            RmSqlObject rmsql = null;

            RmsShared.CreateRmSqlObject(targetserver, ref rmsql);

            Logger.Write(log, "Restoring from Media\n", eSeverity.info);
            Logger.Write(log, "Restoring [" + timestamp + "] from backup\n", eSeverity.error);
            Logger.Write(log, "Validating Veritas Netbackup Installation on server [" + targetserver.ToUpper() + "]...\n", eSeverity.error);

            rc = SQLObj.ValidateNBUInstallation(targetserver, "", "", nbubkupserver, false);
            if (rc != 0)
            {
                return rc;
            }

            // For server "SRV", the file is DataFilePath + "SRV\SRV_SQLNBUBackupRepository.xml".
            String nbuxmlfilename = virtualserver.ToUpper() + "_SQLNBUBackupRepository.xml";
            String serverPath = RmsShared.DataFilePath + virtualserver.ToUpper() + "\\";
            String nbufilepath = serverPath + nbuxmlfilename;
            if (!File.Exists(nbufilepath))
            {
                Logger.Write(log, "NBU repository file cannot be found: " + serverPath + virtualserver.ToUpper() + "\n", eSeverity.error);
                return 1;
            }

            // Ensures the server folder exists under SQLObj's data path, then copies the
            // repository XML there as plain text.
            SQLObj.verifyDir(SQLObj.getDataPath() + virtualserver.ToUpper());

            string nborepoDoc = XmlRepository.GetXMLPlain(serverPath + nbuxmlfilename, log);
            Logger.Write(log, "NBU repository document xml @" + serverPath, eSeverity.info);
            Logger.Write(log, "NBU repository document xml will locate @" + SQLObj.getDataPath() + "\\" + virtualserver.ToUpper() + nbuxmlfilename, eSeverity.info);
            
            SQLObj.saveXMLPlain(nborepoDoc, SQLObj.getDataPath() + virtualserver.ToUpper() + "\\" + nbuxmlfilename);

            rmsql.RestoreBackup(virtualserver, instance, database, timestamp, nbubkupserver, alterLocation);

            // The instance test here ignores case. Default instance, database testdb and timestamp
            // T give "SRV_MSSQLSERVER_testdb_T.log" under InstallPath + "log\NBUlog\".
            string filename = virtualserver + "_";
            if (instance.Equals("") || string.Compare(instance, "(local)", true) == 0)
                filename += "MSSQLSERVER";
            else
                filename += instance;
            
            filename += "_" + database + "_" + timestamp;
            string sFullPathName = RmsShared.InstallPath + "log\\NBUlog\\" + filename + ".log";

            Logger.Write(log, "The NBU restore process has started. To monitor the restore progress you can check the progress log [" + sFullPathName + "]\n", eSeverity.error);

            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql restore -s <SQL Server> [-i <instance>] [-d <database>] <-t timestamp> [-ts <target server>]");
            Console.WriteLine("                    [-M <masterServer>] [-clonedb <database name>] [-a <altLocation>]");
            Console.WriteLine("                    [-snap] [-norecovery] [-noemail]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs");
            Console.WriteLine("      -i SQL instance     SQL server instance for which database belongs");
            Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
            Console.WriteLine("      -d database         The database of virtual copy");
            Console.WriteLine("                          Optional: if not specified, instance-level restore will be performed");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to restore");
            Console.WriteLine("      -ts target server   Target Server to perform restore (for Media Restore only)");
            Console.WriteLine("                          Optional: use current server name as default");
            Console.WriteLine("      -M master server    NBU master server name");
            Console.WriteLine("                          Optional: if not specified, restore from virtual copy will be performed");
            Console.WriteLine("      -clonedb db name    Optional: Restore the database to a different database name");
            Console.WriteLine("      -a altLocation      Optional: Alternate restore location");
            Console.WriteLine("      -snap               Optional: Perform volume promote restore");
            Console.WriteLine("      -norecovery         Optional: Restore database with the SQL NORECOVERY option");
            Console.WriteLine("      -noemail            Optional: If no email notification is required for this operation.");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("\nExample:\n");
            Console.WriteLine("      Media Restore using NBU");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -M server1 ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -M server1 -a J:\\ ");
            Console.WriteLine("");
            Console.WriteLine("      Filecopy Restore (instance level, database level)");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -t 020405162103 ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -norecovery");
            Console.WriteLine("");
            Console.WriteLine("      Volume Restore   (instance level, database level)");
            Console.WriteLine("");
            Console.WriteLine("           RMSql restore -s server1 -i inst -t 020405162103 -snap ");
            Console.WriteLine("           RMSql restore -s server1 -i inst -d testdb -t 020405162103 -snap ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }

    }
}
