/*
 * Runs the backup command. Execute wraps BackupToMedia, optionally sends a result mail and turns
 * an RmException into a logged error code. BackupToMedia first checks the servers, the SQL
 * configuration, the NetBackup client and any given timestamp. It then either reuses the virtual
 * copy named by timestamp or creates a new one, records the job in the registry, mounts the copy
 * on the target server, writes the notify batch files there and starts the NetBackup backup.
 * IsBackupJobRunning reads the same BACKUP registry tree that BackupToMedia writes, so a job
 * already recorded there blocks a new one.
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
    partial class Backup
    {
        /// <summary>
        /// Returns 0 on success, or the code from BackupToMedia or from an RmException.
        /// BackupToMedia catches every exception inside its own try block, so the catch here can
        /// only see an RmException raised by the mail step.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint returnValue = 0;
            try
            {
                // The accumulated log text is cleared only when a result mail will be sent after
                // the run; with noEmail set it is left as it is.
                if (!noEmail)
                    Logger.LogMessages = "";
                returnValue = BackupToMedia();
                if (!noEmail)
                    rmsql.Helper.SendMail.SendMail4Config(virtualserver, instance, "backup", returnValue, arguments);
            }
            catch (RmException e)
            {
                Logger.Write(log, "Exception: " + e.ToString(), Logger.LOGGER_DEBUG);
                // Error ids are shown in hex by default. When every bit of the mask is set in the
                // code, the id becomes RMS plus the low 16 bits, e.g. 0xC3120005 gives RMS5 while
                // 0x1F stays 0x1F.
                string id = "0x" + string.Format("{0:X}", e.ErrorCode);
                if ((e.ErrorCode & 0xC3120000) == 0xC3120000)
                {
                    id = "RMS" + (e.ErrorCode & 0xFFFF);
                }
                Logger.Write(log, id + ": ERROR: " + e.Message + "\n", Logger.LOGGER_INFO);
                returnValue = e.ErrorCode;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns 0 on success, the first non-zero validation code, 1 for a failed pre-run check,
        /// a running job or an unexpected exception, or the RmException code. Every early return
        /// happens before a virtual copy is created, a registry key is written or a mount is done.
        /// </summary>
        public uint BackupToMedia()
        {
            // isCopying stays true when no timestamp is given, which is the case where a new
            // virtual copy is created below; PreRunCheck receives it.
            bool isCopying = true;
            SQLObject sqlObject = null;
            RmSqlObject rmsqlObject = null;
            string virtualCopySourceHost = "";
            uint returnValue = 0;

            string notifyPath, logpath;
            string includexml = "";
            string includeVCName = "";
            string nbuModel = "";
            // createVC and mount are stored in the registry; mount starts false and is updated
            // after the Mount call.
            bool createVC = false;
            bool mount = false;
            string registryKey = "";
            RegistryKey backupkey;
            string srcbatch = "";
            string templateText = "";
            uint retentionLockValue = 0;
            string nbucmd;
            string newbat;
            string nbuLogFile ;
            string errorMessage;

            try
            {
                nbucmd = "";
                // Fills nbucmd, physicalHostName and IsClustered by reference. physicalHostName is
                // used later for the InServ check and for creating the copy, and nbucmd is passed
                // on to CreateVC.
                Smo.GetSqlNetworkProperties(log, virtualserver, instance, ref nbucmd, ref physicalHostName, ref IsClustered);

                //validate logical server name      
                returnValue = RmsShared.ValidateServer(virtualserver);
                if (returnValue != 0)
                {
                    return returnValue;
                }

                // Verify that the database specified for backup is configured with VDI on specified server 
                returnValue = Smo.ValidateSqlConfig(virtualserver, instance, database, log);
                if (returnValue != 0)
                    return returnValue;

                //validate target server name.
                returnValue = RmsShared.ValidateServer(targetserver);
                if (returnValue != 0)
                {
                    return returnValue;
                }
                // Only reachability of the NetBackup server is checked here; it is passed again to
                // ValidateNBUInstallation below.
                returnValue = RmsShared.PingServer(nbubkupserver);
                if (returnValue != 0)
                    return returnValue;

                RmsShared.CreateSQLObject(targetserver, ref sqlObject);
                RmsShared.CreateRmSqlObject(targetserver, ref rmsqlObject);
                Logger.Write(log, "<<Backup function called>>");
                // A given timestamp names an existing virtual copy to back up, so no new copy is
                // made for it.
                if (!timestamp.Equals(""))
                {
                    isCopying = false;
                }

                if (!RmsShared.PreRunCheck(targetserver, virtualserver, instance, database, isCopying)) {
                    return 1;
                }

                if (!InServ.Inservecheck(physicalHostName)) {
                    return 1;
                }

                Logger.Write(log, "Validating Veritas Netbackup Installation on server [" + targetserver.ToUpper() + "]...\n");
                bool isClientOnly = true;
                returnValue = sqlObject.ValidateNBUInstallation(targetserver, policyname, nbuschedule, nbubkupserver, isClientOnly);
                if (returnValue != 0)
                {
                    return returnValue;   
                }
				
				//validating RLV if specified.
                if (!timestamp.Equals(""))
                {
                    bool useRCRepository = true;
                    returnValue = RmsShared.ValidateTimestamp(virtualserver, instance, database, timestamp, useRCRepository);
                    if (returnValue != 0)
                    {
                        return returnValue;
                    }
                }

                // Check whether a backup job is already running on target host
                if (IsBackupJobRunning(virtualserver, database, instance, targetserver, policyname, log))
                {
                    Logger.Write(log, "-There is a backup job running at the target server " + targetserver + " with the same policy/database.\n", Logger.LOGGER_INFO);
                    return 1;
                }
			
				//Check if create point-in-time backup, and if '-r' is also specified, apply 
				//the policy to enforce job retention lock 
                if (timestamp.Equals(""))
                {
                    // With retain set, ApplyPolicy fills retentionLockValue, which is then passed
                    // to CreateVC; a failure stops before any copy exists. For an existing copy,
                    // retain is only recorded in the registry.
                    if (retain == true)
                    {
                        bool isPreRun = false;
                        string output = "";

                        returnValue = RmsShared.ApplyPolicy(virtualserver, instance, database, Dns.GetHostName().ToUpper(), ref output, ref isPreRun, ref retentionLockValue);

                        if (returnValue != 0)
                        {
                            return returnValue;
                        }
                    }

                    // create new virtual copy
                    RmsShared.CreateVC(virtualserver, database, instance, this.physicalHostName, nbucmd, copyBackup, false, retentionLockValue, ref timestamp);
                    // CreateVC, called just above, writes the new copy's name into timestamp by
                    // reference; every later registry path, batch command and file name uses that
                    // value.
                    createVC = true;

                }//end of create point-in-time vc

                //write backup information to registry
                //key checking
                registryKey = RmsShared.RegProdKey + "\\BACKUP\\";
                // The per-server key under BACKUP is created if it is missing, then closed.
                backupkey = Registry.LocalMachine.OpenSubKey(registryKey + virtualserver.ToUpper());
                if (backupkey == null)
                {
                    Logger.Write(log, "Create all the Backup registry information", Logger.LOGGER_DEBUG);
                    backupkey = Registry.LocalMachine.CreateSubKey(registryKey + virtualserver.ToUpper());
                }
                backupkey.Close();
                // Example: server sql1, instance inst, database db and timestamp T give
                // ...\BACKUP\SQL1\INST@@DB\T; with the default instance the middle part is
                // (LOCAL)@@DB.
                registryKey = registryKey + virtualserver.ToUpper() + @"\" + instance.ToUpper() + @"@@" + database.ToUpper() + @"\" + timestamp;

                // An existing key for this timestamp is only closed. CreateSubKey below opens it
                // again or creates it, so a rerun with the same timestamp overwrites its values.
                backupkey = Registry.LocalMachine.OpenSubKey(registryKey, true);
                if (backupkey != null)
                    backupkey.Close();
                Logger.Write(log, "Creating the backup registry for " + timestamp, Logger.LOGGER_DEBUG);
                backupkey = Registry.LocalMachine.CreateSubKey(registryKey);
                // IsBackupJobRunning reads backuphost and policy from these values.
                backupkey.SetValue("createVC", createVC);
                backupkey.SetValue("retain", retain);
                backupkey.SetValue("mount", mount);
                backupkey.SetValue("policy", policyname);
                backupkey.SetValue("nbuserver", nbubkupserver);
                backupkey.SetValue("nbuschedule", nbuschedule);
                backupkey.SetValue("backuphost", targetserver);
                
                // Mount reports its result through the mount reference, and the key is still open
                // so that result can be stored before it is closed.
                RmsShared.Mount(sqlObject, timestamp, virtualserver, targetserver, virtualCopySourceHost, database, instance, RmsShared.DataFilePath, ref mount);

                //save mount information to registry
                backupkey.SetValue("mount", mount);
                backupkey.Close();
                // copy the writer and repository xml files
                RmsShared.CopyWriterXml(timestamp, virtualserver, sqlObject);
                RmsShared.CopyRepositoryXmls(timestamp, virtualserver, sqlObject);
                //copy bpend_notify.bat and bpstart_notify.bat to host server

                //bpend_notify.bat
                templateText = "postbackup -r";

                // Builds the postbackup command that is put in place of the template text
                // postbackup -r. Example: server SQL1, local host HOSTA, timestamp T, database db
                // and instance INST give postbackup -s "SQL1" -ts "HOSTA" -t T -d "db" -i INST -r.
                newbat = "postbackup -s \""+virtualserver+"\" -ts \""+Dns.GetHostName().ToUpper()+"\" -t "+timestamp ;
                if (!database.Equals(""))
                    newbat += " -d \"" + database + "\"";
                // -i is left out for an empty instance or for (local) in any letter case.
                if (!instance.Equals("") && string.Compare(instance, "(local)", true) != 0)
                    newbat += " -i " + instance;

                newbat += " -r ";

                Logger.Write(log, "changing the file");
                // The file produced by this change is then read back from InstallPath and saved to
                // the target server.
                XmlRepository.change(@"newbpend_notify.bat", @"bpend_notify.bat", templateText, newbat, log);
                includexml = XmlRepository.GetXMLPlain(RmsShared.InstallPath + @"bpend_notify.bat", log);
                Logger.Write(log, "Bpend_notify.bat @" + RmsShared.InstallPath);

                // Both notify files go into the target's data path, in a folder named after the
                // upper-cased server; verifyDir runs before the first save.
                notifyPath = sqlObject.getDataPath() + virtualserver.ToUpper();
                Logger.Write(log, "Bpend_notify.bat will locate @" + notifyPath + @"\bpend_notify.bat");

                sqlObject.verifyDir(notifyPath);
                sqlObject.saveXMLPlain(includexml, notifyPath + @"\bpend_notify.bat");

                // make the change to bpstart_notify.bat and move it to the host exec directory

                srcbatch = "";
                // Unlike postbackup, the start command has no -ts or -r. -d is added only for a
                // non-empty database, and -i follows the same rule as above.
                if (!database.Equals(""))
                    srcbatch = "bpstart -s \""+virtualserver+ "\" -t "+ timestamp+" -d \"" + database + "\"";
                 else
                    srcbatch = "bpstart -s \"" + virtualserver + "\" -t " + timestamp;

                if (!instance.Equals("") && string.Compare(instance, "(local)", true) != 0)
                    srcbatch += " -i " + instance;

                templateText = "2.2.4";
                Logger.Write(log, "changing the file");
                XmlRepository.change(@"newbpstart_notify.bat", @"bpstart_notify.bat", templateText, srcbatch, log);
                includexml = XmlRepository.GetXMLPlain(RmsShared.InstallPath + @"bpstart_notify.bat", log);
                Logger.Write(log, "bpstart_notify.bat @" + RmsShared.InstallPath);
                Logger.Write(log, "bpstart_notify.bat will locate @" + notifyPath + @"\bpstart_notify.bat");
                sqlObject.saveXMLPlain(includexml, notifyPath + @"\bpstart_notify.bat");
                Logger.Write(log, "\nBacking up Virtual Copy [" + timestamp + "]...\n", Logger.LOGGER_INFO);
                // The result of CreateBackup is only interpreted at the end of the block; the
                // include file copy and the log name are prepared whatever it is.
                returnValue = rmsqlObject.CreateBackup(virtualserver, instance, database, timestamp, policyname, nbuschedule, nbubkupserver); 
                includeVCName = sqlObject.getNBUincludesFile();
                nbuModel = sqlObject.isNBUinstalled();
                // Where the include file is depends on the text from isNBUinstalled: if it
                // contains Client, the file is <dir><policy>.inc, otherwise
                // <dir><policy>\includes.
                if (nbuModel.Contains("Client"))
                {
                    includeVCName = includeVCName + policyname + @".inc";
                }
                else
                {
                    includeVCName = includeVCName + policyname + @"\includes";
                }
                Logger.Write(log, "Include file is located at " + includeVCName + "\n", Logger.LOGGER_DEBUG);
                // A local copy is saved as <DataFilePath><SERVER>_<instance>_<database>_includes;
                // if the file is absent, nothing is copied.
                if (sqlObject.FileExist(includeVCName))
                {
                    includexml = sqlObject.GetXMLPlain(includeVCName);
                    XmlRepository.saveXMLPlain(includexml, RmsShared.DataFilePath + virtualserver.ToUpper() + "_" + instance + "_" + database + "_includes", log);
                }

                // Example: server SQL1, instance (local), database db and timestamp T give
                // InstallPath\log\NBUlog\SQL1_MSSQLSERVER_db_T.log; the server name is not
                // upper-cased here.
                logpath = virtualserver + "_";
                if (instance.Equals("") || string.Compare(instance, "(local)", true) == 0)
                {
                    logpath += "MSSQLSERVER";
                }
                else
                {
                    logpath += instance;
                }
                logpath = logpath + "_" + database + "_" + timestamp;
                nbuLogFile = RmsShared.InstallPath + @"log\NBUlog\" + logpath + @".log";
                
                // Codes 23 and 1 from CreateBackup are reported as a started backup and become 0;
                // any other non-zero code is returned unchanged.
                if (returnValue == 0)
                {
                    Logger.Write(log, "Virtual Copy [" + timestamp + "] backed up successfully\n", Logger.LOGGER_INFO);
                }
                else if (returnValue == 23 || returnValue == 1)
                {
                    Logger.Write(log, "The NBU backup process has started\n", Logger.LOGGER_INFO); ;
                    Logger.Write(log, "To monitor the backup progress please check log " + nbuLogFile + " on server [" + targetserver + "]\n", Logger.LOGGER_INFO);
                    returnValue = 0;
                }
            }
            catch (RmException e)
            {
                Logger.Write(log, "Exception: " + e.ToString());
                errorMessage = "0x" + string.Format("{0:X}", e.ErrorCode);
                if ((e.ErrorCode & 0xC3120000) == 0xC3120000)
                {
                    errorMessage = "RMS" + (e.ErrorCode & 0xFFFF);
                }
                Logger.Write(log, errorMessage + ": ERROR: " + e.Message + "\n", Logger.LOGGER_INFO);
                returnValue = e.ErrorCode;
                //clean up vc, mount and unregistry
                Logger.Write(log, "Cleaning up...\n");
                // Cleanup of the copy, the mount and the registry runs only for an RmException. If
                // cleanup fails it is logged, and the original error code is still returned.
                if (RmsShared.backupcleanup(sqlObject, timestamp, virtualserver, targetserver, database, instance, false) != 0)
                    Logger.Write(log, "Error while cleaning up backup " + timestamp + "\n");
            }
            catch (Exception e)
            {
                // Any other exception returns 1 without cleanup.
                Logger.Write(log, e.StackTrace);
                Logger.Write(log, "ERROR: " + e.Message, Logger.LOGGER_INFO);
                returnValue = 1;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns true if a key for this server, instance and database already exists under
        /// BACKUP, whatever timestamps it holds. It also returns true if any recorded timestamp
        /// under any server has the same backup host and policy, both compared ignoring case.
        /// Returns false when the BACKUP key itself is missing.
        /// </summary>
        static bool IsBackupJobRunning(string virtualserver, string database, string instance, string targetserver, string policy, string log)
        {
            Logger.Write(log, "<<IsBackupJobRunning>>");
            string target_host_name = "";
            string target_policy_name = "";
            Logger.Write(log, "Is Back Up Job Running ");
            RegistryKey backupkey;
            RegistryKey databaseKey;

            //key checking
            backupkey = Registry.LocalMachine.OpenSubKey(rmsql.Helper.RmsShared.RegProdKey + @"\BACKUP");
            if (backupkey == null)
            {
                return false;
            }

            // With an empty database, the key looked up is <SERVER>\<INSTANCE>@@.
            if(!database.Equals(""))
                databaseKey = Registry.LocalMachine.OpenSubKey(rmsql.Helper.RmsShared.RegProdKey + @"\BACKUP\" + virtualserver.ToUpper() + @"\"+instance.ToUpper()+@"@@" + database.ToUpper());
            else
                databaseKey = Registry.LocalMachine.OpenSubKey(rmsql.Helper.RmsShared.RegProdKey + @"\BACKUP\" + virtualserver.ToUpper() + @"\" + instance.ToUpper() + @"@@");

            //if database key exists, a backup job is already registered for it.
            if (databaseKey != null)
            {
                databaseKey.Close();
                backupkey.Close();
                return true;
            }


            // Walks three levels: server, then instance@@database, then timestamp; the open keys
            // are closed before each return.
            foreach (string sql_instance_set in backupkey.GetSubKeyNames())
            {
                RegistryKey instanceKey;          
                instanceKey = backupkey.OpenSubKey(sql_instance_set);
                string[] databaceSet = instanceKey.GetSubKeyNames();

                for (int i = 0; i < databaceSet.Length; i++)
                {
                    RegistryKey database_key = instanceKey.OpenSubKey(databaceSet[i]);
                    Logger.Write(log, "instance name " + databaceSet[i] + "\n");
                    string[] dbsets = database_key.GetSubKeyNames();

                    for (int j = 0; j < dbsets.Length; j++)
                    {
                        RegistryKey server_key = database_key.OpenSubKey(dbsets[j]);
                        target_host_name = (string)server_key.GetValue("backuphost", null);
                        target_policy_name = (string)server_key.GetValue("policy", null);
                        server_key.Close();

                        if (targetserver.Equals(target_host_name, StringComparison.OrdinalIgnoreCase) && target_policy_name.Equals(policy, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Write(log, "policy is matching, another job is running \n");
                            database_key.Close();
                            instanceKey.Close();
                            backupkey.Close();
                            return true;
                        }
                    }
                    database_key.Close();
                }
                instanceKey.Close();
            }
            backupkey.Close();
            return false;
        }
    }
}
