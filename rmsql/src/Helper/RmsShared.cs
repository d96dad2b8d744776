/*
 * Static helpers for the command-line layer that creates, mounts, unmounts, removes and cleans up
 * virtual copies of SQL Server databases, and that checks hosts, users and parameters before any
 * of this runs. ReadRegistryValues has to run first: it fills DataFilePath, log, Port and Version,
 * which the other methods use to build file paths, write the log and address remote objects. The
 * Create*Object helpers turn a server name and Port into tcp URIs and return remote proxies. The
 * operation methods call these proxies and keep the local repository and reserve XML files in step
 * with the XML documents on the remote data path. Registry keys under the product key hold
 * per-operation state: SetRCOn and SetRCOff mark an operation in progress, and backupcleanup reads
 * a backup record and then deletes it. Failures are written to the log and reported by returning 1
 * or false, or by throwing RmException.
 */
using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using vcdbaPSlib;
using System.Text.RegularExpressions;
using System.IO;
using RM.InFormCLI;
using RM.Utils;

namespace rmsql.Helper
{
    /// <summary>
    /// Every member is static, so configuration read once by ReadRegistryValues is seen by every
    /// caller in the process.
    /// </summary>
    class RmsShared
    {
        /// <summary>
        /// Product key path relative to HKLM, opened through Registry.LocalMachine; it is also the
        /// root for the RC and BACKUP subkeys built below.
        /// </summary>
        public static string RegProdKey = vcdbaPSlib.GlobalKeys.RegProdKey;
        /// <summary>
        /// Full key name including the hive, as Registry.GetValue requires; used only for the
        /// PortNo read in PreRunCheck.
        /// </summary>
        public static string RegProdKeyFull = vcdbaPSlib.GlobalKeys.RegProdKeyFull;

        /// <summary>
        /// Repository file name suffix; the full path is DataFilePath + SERVER + "\" + SERVER + "_"
        /// + this name, e.g. "C:\Data\SRV1\SRV1_RCSQLServerRepository.xml" for server SRV1.
        /// </summary>
        public static string rcrepository = "RCSQLServerRepository.xml"; 
        /// <summary>
        /// Suffix of the second repository; ValidateTimestamp picks between the two files with its
        /// useRCRepository flag.
        /// </summary>
        public static string NBUrepository = "SQLNBUBackupRepository.xml";
        // Error codes of this layer carry these bits; they are shown as "RMS" and the low 16 bits.
        public const uint RmsBaseErrorCode = RM.Utils.CliErrCode.SQL_CLI_LAYER;

        /// <summary>
        /// Expected to end with a path separator, because every path under it is built by plain
        /// string concatenation with no separator added.
        /// </summary>
        public static string DataFilePath { get; set; }
        public static string InstallPath { get; set; }
        /// <summary>
        /// Prefix of the log file; like DataFilePath it must end with a separator, since
        /// "rmsql.log" is appended directly.
        /// </summary>
        public static string logPath { get; set; }
        public static string Version { get; set; }
        public static string recovery_manager_version { get; set; }
        /// <summary>
        /// Full log file path passed to every Logger.Write; it stays null until ReadRegistryValues
        /// sets it.
        /// </summary>
        public static string log { get; set; }
        /// <summary>
        /// TCP port used in every remote object URI; ReadRegistryValues defaults it to 9932 when
        /// the registry has no PortNo value.
        /// </summary>
        public static int Port { get; set; }

        /// <summary>
        /// Read from the registry as raw strings and kept here without parsing.
        /// </summary>
        public static string TraceHistory { get; set; }
        public static string TraceLevel { get; set; }

        /// <summary>
        /// Returns 0 if the host name resolves through DNS and 1 if the lookup throws; the resolved
        /// entry itself plays no part in the result.
        /// </summary>
        public static uint ResolveDnsEntry(string hostName)
        {
            try
            {
                IPHostEntry IPHost = System.Net.Dns.GetHostEntry(hostName);
            }
            catch (Exception e)
            {
                vcdbaPSlib.Logger.Write(log, e.ToString());
                // The test runs on the exception's ToString text, which includes the type name and
                // any inner exceptions, so a SocketException anywhere in the chain prints the
                // console hint.
                if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    Console.WriteLine("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                }
                // Every exception gives 1, whether or not the hint was printed.
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Sends a single ICMP echo and returns 0 only when the reply status is Success; an
        /// exception from Send (for example a name that cannot be resolved) or any other status
        /// returns 1.
        /// </summary>
        public static uint PingServer(string serverName)
        {
        	Logger.Write(log, "Let's validate user entered -s parameter " + serverName + "\n");
        	
            System.Net.NetworkInformation.Ping sender = new Ping();
            PingOptions options = new PingOptions();

            // Use the default Ttl value which is 128,
            // but change the fragmentation behavior.
            options.DontFragment = true;

            // Create a buffer of 32 bytes of data to be transmitted.
            string data = "SamSamSamSamSamSamSamSamSamSamSa";
            // ASCII encoding gives one byte per character, so the 32-character string is the
            // 32-byte payload.
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            // Ping.Send reads this as milliseconds, so a host that takes longer than 120 ms to
            // answer counts as unreachable.
            int timeout = 120;
            PingReply reply;
            try
            {
                // Overload taking host, timeout, payload and options, so the DontFragment setting
                // set above applies to this echo.
                reply = sender.Send(serverName, timeout, buffer, options);
            }
            catch(Exception e)
            {
            	Logger.Write(log, "Validate server...FAILED\n", Logger.LevelFull);
            	 Logger.Write(log, "Host [" + serverName + "] can NOT be reached.\n", Logger.LevelFull);
            	  Logger.Write(log, "Exception: " + e.ToString() + "\n");
            	return 1;
            }
            // Statuses such as TimedOut or DestinationHostUnreachable all take the failure branch.
            if (reply.Status == IPStatus.Success)
            {
            	Logger.Write(log, "Validate SQL server...PASS\n");
            }
            else
            {
            	Logger.Write(log, "\nDestination server can NOT be reached\n\n", Logger.LevelFull);
				return 1;
            }

            return 0;
        }

        /// <summary>
        /// Runs three checks in order and stops at the first failure: ICMP reachability, DNS
        /// resolution, then a version comparison against the remote SQLObject service. Every
        /// failure is reduced to 1; on success the method returns the 0 left by CheckRemoteVersion.
        /// </summary>
        public static uint ValidateServer(string virtualserver)
        {
            uint retVal = 0;
            SQLObject SQLObj = null;
            
            Logger.Write(log, "Validating server [" + virtualserver + "] connection...\n", Logger.LevelFull);
            // Ping runs first, so a host that drops ICMP fails here even if its service is
            // reachable.
            retVal = PingServer(virtualserver);
            if (retVal != 0)
            {
            	return retVal;
            }
            
            retVal = ResolveDnsEntry(virtualserver);
            if (retVal != 0)
            {
                return retVal;
            }

            try
            {
                // CreateSQLObject only builds a proxy; a stopped or missing service is first seen
                // when CheckRemoteVersion is called, which is why both calls sit in this try.
                CreateSQLObject(virtualserver, ref SQLObj);
                retVal = SQLObj.CheckRemoteVersion(RmsShared.Version);
                if (retVal != 0)
                {
                    // CheckRemoteVersion reports 1 for a version mismatch; any other non-zero code
                    // is logged as a generic production server error.
                    if (retVal == 1) //Version mismatch
                    {
                        Logger.Write(log, "ERROR: package version mis-match.\n", Logger.LevelFull);
                        Logger.Write(log, "The Backup Server and the Production Server need to have the same version of Recovery Manager for SQL.\n", Logger.LevelFull);
                    }
                    else
                    {
                        Logger.Write(log, "Error on the Production Server", Logger.LevelFull);
                    }
                    return 1;
                }
            }
            catch (Exception e)
            {
                // Any exception here, including a connection refused by the remote port, is logged
                // in full and reported as a missing or stopped service.
                Logger.Write(log, "Error accessing server: " + virtualserver);
                Logger.Write(log, e.ToString());
                Logger.Write(log, "ERROR: Recovery Manager for SQL is either not installed or the service is currently not running on server [" + virtualserver + "]\n", Logger.LevelFull);
                return 1;
            }

            return retVal;
        }

        /// <summary>
        /// Finds which level a timestamp was recorded at and checks the caller's instance and
        /// database against that record. For example, a database-level record for database "Sales"
        /// under instance "INST1" fails with database "", passes with "sales" and "inst1" because
        /// all comparisons ignore case, and an instance-level record fails as soon as any database
        /// is given. Returns 1 for a missing repository, no matching record or a mismatch,
        /// otherwise 0.
        /// </summary>
        public static uint ValidateTimestamp(string virtualserver, string instance, string database, string timestamp, bool useRCRepository)
        {
            string curPath = "", typeofrecord = "", xmlcontent = "";
            // With DataFilePath "C:\Data\" and server "SRV1" this gives "C:\Data\SRV1\SRV1", to
            // which the repository suffix is added below.
            curPath = DataFilePath + virtualserver + "\\" + virtualserver;
            if (useRCRepository)
            {
                curPath = curPath + "_" + rcrepository;
            }
            else
            {
                curPath = curPath + "_" + NBUrepository;
            }

            Logger.Write(log, "Reading repository from: " + curPath);

            // A missing repository file fails the check before any XML is parsed.
            if (!File.Exists(curPath))
            {
                Logger.Write(log, "Repository is missing...", Logger.LevelFull);
                return 1;
            }

            // The two finders below return the record type and fill recorddb and recordinstance by
            // ref; both start from "" so nothing from an earlier call can leak in.
            xmlcontent = XmlRepository.GetXMLPlain(curPath, log);
            string recorddb = "";
            string recordinstance = "";
            if (useRCRepository)
            {
                typeofrecord = RmsShared.GetVCType(xmlcontent, virtualserver, timestamp, ref recorddb, ref recordinstance);
            }
            else
            {
                typeofrecord = RmsShared.GetNBUType(xmlcontent, virtualserver, timestamp, ref recorddb, ref recordinstance);
            }

            uint retVal = 0;
            string ErrMsg = "";
            // "nothing" is the value both finders return when no timestamp matches.
            if (string.Compare(typeofrecord, "nothing", true) == 0)
            {
                retVal = 1;
                ErrMsg = "No record found for the given timestamp.\n";
            }
            else if (string.Compare(typeofrecord, "instance", true) == 0)
            {
                //the timestamp is created at instance level, should not have a DB passed in
                //make sure the instance name is correct
                if (!database.Equals(""))
                {
                    // An instance-level timestamp covers the whole instance, so any database
                    // argument is rejected even when the instance name is correct.
                    retVal = 1;
                    ErrMsg = "The timestamp is found in " + virtualserver + @"\" + recordinstance + " \n";
                    ErrMsg += "The database argument is not required..\n";
                }
                else if (string.Compare(recordinstance, instance, true) != 0)
                {
                    // Instance names are compared ignoring case, so "inst1" matches "INST1".
                    retVal = 1;
                    ErrMsg = "The timestamp is found in " + virtualserver + @"\" + recordinstance + " \n";
                    ErrMsg += "The SQL server instance name is incorrect .\n";
                }
            }
            else if (string.Compare(typeofrecord, "database", true) == 0)
            {
                //the timestamp is created at database level
                //make sure the database is correct
                if (database.Equals("") || string.Compare(recorddb, database, true) != 0)
                {
                    // An empty database argument fails this test as well as a different name.
                    retVal = 1;
                    ErrMsg = "The timestamp is found in " + virtualserver + @"\" + recordinstance + " and database " + recorddb + " \n";
                    ErrMsg += "The database argument is either missing or incorrect.\n";
                }
                else if (string.Compare(recordinstance, instance, true) != 0)
                {
                    // The database matched, but the record's instance must also match the
                    // requested one.
                    retVal = 1;
                    ErrMsg = "The timestamp is found in " + virtualserver + @"\" + recordinstance + " and database " + recorddb + " \n";
                    ErrMsg += "The SQL server instance name is incorrect .\n";
                }
            }

            // A record type other than the three handled above leaves retVal at 0, so the check
            // passes with no parameter comparison.
            if (retVal != 0)
            {
                Logger.Write(log, ErrMsg + "Please check your parameters.\n", Logger.LevelFull);
            }
            else
            {
                Logger.Write(log, "Record Type is: " + typeofrecord);
                Logger.Write(log, "PASS Instance-Database -t check...");
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0 when the current Windows identity is in the built-in Administrators or Power
        /// Users role, otherwise 1.
        /// </summary>
        public static uint IsAuthorized()
        {
            AppDomain currentDomain = Thread.GetDomain();
            // This sets the policy for Thread.CurrentPrincipal in the domain; the role test below
            // builds its own principal from the process token.
            currentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

            WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
            WindowsPrincipal prin = new WindowsPrincipal(id);

            // Either role is enough; the check fails only when the user is in neither.
            if (!prin.IsInRole(WindowsBuiltInRole.Administrator) &&
                !prin.IsInRole(WindowsBuiltInRole.PowerUser))
            {
                Logger.Write(log, "You need Administrative privileges to run this application.\n", Logger.LevelFull);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Loads all configuration values from the product key into the static properties and makes
        /// sure the data directory exists. Any exception prints to the console and returns 1: a
        /// missing key gives a null tKey, and a non-numeric PortNo makes Int32.Parse throw. The
        /// console is used because log may not be set yet when the failure happens.
        /// </summary>
        public static uint ReadRegistryValues()
        {
            string buildstr = "";
            try
            {
                // The key is opened writable because DataFilePath may be written back below.
                RegistryKey tKey = Registry.LocalMachine.OpenSubKey(RegProdKey, true);
                RmsShared.DataFilePath = tKey.GetValue("DataFilePath", "").ToString();
                RmsShared.InstallPath = tKey.GetValue("InstallPath", "").ToString();
                RmsShared.logPath     = tKey.GetValue("LogFilePath", "").ToString();
                RmsShared.TraceHistory= tKey.GetValue("TraceHistory", "").ToString();
                RmsShared.TraceLevel  = tKey.GetValue("TraceLevel", "").ToString();
                RmsShared.Version     = tKey.GetValue("Version", "").ToString();
                buildstr              = tKey.GetValue("Build", "").ToString();
                // The string is Version and Build joined by a dot, e.g. Version "V" and Build "B"
                // give "V.B".
                RmsShared.recovery_manager_version = RmsShared.Version + "." + buildstr;

                // When the value is absent, the fallback string "9932" is parsed, so the port
                // still comes out numeric.
                string PortStr      = tKey.GetValue("PortNo", "9932").ToString();
                RmsShared.Port = Int32.Parse(PortStr);

                // Set before any Logger.Write in this method, so the log lines below go to the
                // configured file.
                RmsShared.log      = logPath + "rmsql.log";

                // An empty DataFilePath gets the default InstallPath + "Data\", which is also
                // saved back to the registry so later runs read it directly.
                if (RmsShared.DataFilePath.Equals(""))
                {
                    RmsShared.DataFilePath = InstallPath + @"Data\";
                    tKey.SetValue("DataFilePath", RmsShared.DataFilePath);

                    if (Directory.Exists(RmsShared.DataFilePath) == false)
                    {
                        // When the default folder does not exist yet, it looks for the same path
                        // with the "\RM\" segment swapped for "\VCDBA\". Replace matches that
                        // exact segment and case only, so any other path leaves oldRepPath equal
                        // to the default and the Exists test fails.
                        String oldRepPath = RmsShared.DataFilePath.Replace("\\RM\\", "\\VCDBA\\");
                        if (Directory.Exists(oldRepPath))
                        {
                            vcdbaPSlib.RmSqlObject rmSqlObject = null;
                            // The registry value points at the found folder when MoveRepository is
                            // called, while RmsShared.DataFilePath keeps the default path.
                            tKey.SetValue("DataFilePath", oldRepPath);

                            RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject);
                            char[] cArr = new char[] { '\\', '/' };
                            // The move runs through the agent on the local host; the target is
                            // InstallPath with trailing slashes and backslashes trimmed.
                            rmSqlObject.MoveRepository("", "", "", RmsShared.InstallPath.TrimEnd(cArr), false);
                            Logger.Write(log, "Repository[" + oldRepPath + "] with previous installation moved to default location.");
                        } 
                        else
                        {
                            Logger.Write(log, "No previous Data file Location found; creating default location.");
                        }
                    }
                }
                // Closed before the directory check, which does not need the key.
                tKey.Close();

                // Creates the folder if it is still missing, whether or not a move happened, so
                // later file reads and writes under DataFilePath have a parent folder.
                if (Directory.Exists(RmsShared.DataFilePath) == false)
                {
                    Directory.CreateDirectory(RmsShared.DataFilePath);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is shown; the method reports failure as 1.
                Console.WriteLine("Missing configuration parameters in the registry : " + e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Unmounts through the agent on targetserver, then records the unmounted state through the
        /// local host's agent, then deletes the snapshot-info and backup XML copies that Mount
        /// placed on SQLObj's data path. retVal is never changed, so the result is 0 when no remote
        /// call throws; failures reach the caller as exceptions.
        /// </summary>
        public static uint UnMount(vcdbaPSlib.SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string database, string instance)
        {
            vcdbaPSlib.RmSqlObject rmSqlObject = null;
            vcdbaPSlib.RmSqlObject rmSqlObject2 = null;
            uint retVal = 0;

            Logger.Write(log, "<<UnMount>>", Logger.LevelTraceOnly);
            
            Logger.Write(log, "\nUnMount Virtual Copy [" + timestamp + "] ...\n", Logger.LevelFull);
            //UM
            RmsShared.CreateRmSqlObject(targetserver, ref rmSqlObject);
            // The virtual copy is unmounted on the target before the local record is changed, so
            // the record is not marked unmounted while the copy is still mounted on the target.
            rmSqlObject.UnmountVirtualCopy(virtualserver, instance, database, targetserver, timestamp);

            RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject2);
            // The last argument true marks this as an unmount, and the mount point is passed as
            // empty.
            rmSqlObject2.UpdateMountUnmount(virtualserver, instance, database, timestamp, targetserver, "", true); //unmounted

            // These files are named by timestamp and server exactly as Mount's copies are, so each
            // call removes the file Mount placed.
            DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
            DeleteBackupXml(timestamp, virtualserver, SQLObj);

            Logger.Write(log, "Virtual Copy [" + timestamp + "] unmounted successfully\n", Logger.LevelFull);
            
            return retVal;
        }

        /// <summary>
        /// Mounts a virtual copy on targetserver unless it is already mounted. MountServer returns
        /// the server it is mounted on, or "" if none, and by ref its instance, database and a
        /// count (sizeOfarray) that is checked against the read-write snapshot limit. A copy
        /// already mounted on the same server is not mounted again, and mounted stays false. On any
        /// exception after the mount proxy exists, the partial mount and the copied XML files are
        /// cleaned up before rethrowing.
        /// </summary>
        public static uint Mount(vcdbaPSlib.SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string mountpoint,
            string database, string instance, string DataFilePath, ref bool mounted)
        {
            vcdbaPSlib.RmSqlObject rmSqlObject = null;
            vcdbaPSlib.RmSqlObject rmSqlObject2 = null;
            uint retVal = 0;
            string mountedServer = "";
            string snapinstance = "";
            string snapdatabase = "";
            System.Int32 sizeOfarray = 0;
            string levelStr = "";
            // Default limit, kept when the level query fails or reports a level below 2.3.1.
            int vvcnt = 128;

            // Reset at the start so the caller can tell whether this call performed the mount.
            mounted = false;

            try
            {
                Logger.Write(log, "<<Mount>>", Logger.LevelTraceOnly);

                // Mount state is read from the repository on the local host, whatever targetserver
                // is.
                mountedServer = XmlRepository.MountServer(timestamp, virtualserver, System.Net.Dns.GetHostName().ToUpper(), ref snapinstance, ref snapdatabase, log, ref sizeOfarray);
                
                if (mountedServer.Equals(""))
                {
                    // The limit can only rise when InServ.InserveLevelcheck succeeds and fills
                    // levelStr; a levelStr that Version cannot parse throws and reaches the catch
                    // below before any cleanup applies.
                    if (InServ.InserveLevelcheck(targetserver, ref levelStr))
                    {
                        // The level is compared part by part as numbers, so "2.10" is above "2.3.1".
                        if (new Version(levelStr).CompareTo(new Version("2.3.1")) >= 0)
                        {
                            vvcnt = 256;
                        }
                        Logger.Write(log, "InForm Version: " + levelStr + " RW snapshot limit: " + vvcnt + "\n");
                    }

                	// Example: with limit 128, a count of 127 proceeds and 128 throws before
                	// anything is mounted.
                	if(sizeOfarray >= vvcnt)
                    {
                        throw new RmException("Can not mount more than " + vvcnt + " Virtual copies on a database\n\nFailed to mount Virtual Copy [" + timestamp + "]\n", 1);    
                	}

                    Logger.Write(log, "\nMounting Virtual Copy [" + timestamp + "] ...\n", Logger.LevelFull);

                    // From here on rmSqlObject is non-null, which is the signal the catch block
                    // uses to decide that cleanup is needed.
                    RmsShared.CreateRmSqlObject(targetserver, ref rmSqlObject);

                    //copy snapshot info xml from repository folder to XMLDoc folder
                    CopySnapshotInfoXml(timestamp, virtualserver, SQLObj);
                    CopyBackupXml(timestamp, virtualserver, SQLObj);

                    rmSqlObject.MountVirtualCopy(virtualserver, instance, database, targetserver, timestamp, mountpoint, true);

                    RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject2);
                    // false marks this as a mount and stores the mount point in the local
                    // repository record.
                    rmSqlObject2.UpdateMountUnmount(virtualserver, instance, database, timestamp, targetserver, mountpoint, false);

                    // Set only after both the mount and the repository update succeed.
                    mounted = true;
                    Logger.Write(log, "Virtual Copy [" + timestamp + "] mounted successfully\n", Logger.LevelFull);
                }
                else
                {
                    //already mounted.  check which server
                    if (!mountedServer.Equals(targetserver, StringComparison.OrdinalIgnoreCase))
                    {
                        // Server names are compared ignoring case; a mount on any other server
                        // must be undone before mounting here.
                        throw new RmException("The Virtual Copy [" + timestamp + "] is already mounted on server [" + mountedServer + "]\n" +
                            "Please unmount from [" + mountedServer + "] in order to mount on server [" + targetserver + "]\n", 1);
                    }
                    else
                    {
                        // With a database argument, instance and database must both match the
                        // existing mount record, ignoring case; without one, the existing mount is
                        // only reported and the method returns 0.
                        if (!database.Equals(""))
                        {
                            if (string.Compare(instance, snapinstance, true) != 0)
                            {
                                throw new RmException("The requested instance [" + instance + "] is different from from the one in repository [" + snapinstance + "]", 1);
                            }
                            if (string.Compare(database, snapdatabase, true) != 0)
                            {
                                throw new RmException("The requested database [" + database + "] is different from the one in repository [" + snapdatabase + "]", 1);
                            }
                        }
                        else
                        {
                            // retVal is already 0; the copy is left as it is.
                            Logger.Write(log, "The Virtual Copy [" + timestamp + "] is mounted on server [" + mountedServer + "]\n", Logger.LevelFull);
                            retVal = 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure before the proxy was created, such as the limit or server checks,
                // leaves nothing mounted and skips cleanup.
                if (rmSqlObject != null)
                {
                    rmSqlObject.CleanVirtualCopy(virtualserver, instance, database, timestamp);
                    DeleteSnapshotInfoXml(timestamp, virtualserver, SQLObj);
                    DeleteBackupXml(timestamp, virtualserver, SQLObj);
                }

                // The exception is rethrown after cleanup, so the caller sees the original
                // failure.
                throw e;
            }
            return retVal;
        }

        /// <summary>
        /// Removes one virtual copy through the local host's agent, refusing when it is mounted
        /// anywhere. An empty timestamp returns 0 at once, so a caller that has no copy to remove
        /// can pass "" safely. With a database argument, the instance and database names are
        /// checked against the repository record before the mount state, so a name mismatch is
        /// reported even for a mounted copy.
        /// </summary>
        public static uint RemoveClean(string timestamp, string virtualserver, string database, string instance)
        {
            vcdbaPSlib.RmSqlObject rmSqlObject = null;
            uint retVal = 0;
            
            // Checked before any logging or repository access.
            if (timestamp == "")
            {
                return 0;
            }

            Logger.Write(log, "<<RemoveClean>>", Logger.LevelTraceOnly);

            Logger.Write(log, "\nRemoving Virtual Copy [" + timestamp + "]...\n", Logger.LevelFull);
            string snapinstance = "";
            string snapdatabase = "";
            System.Int32 sizeofarray = 0;
            string mountedServer = "";
            // Only the mount server and the recorded instance and database are used here; the
            // count is not.
            mountedServer = XmlRepository.MountServer(timestamp, virtualserver, System.Net.Dns.GetHostName().ToUpper(), ref snapinstance, ref snapdatabase, log, ref sizeofarray);
            //does the DBA want to remove DBs with different name, need to check
            if (!database.Equals(""))
            {
                // Comparisons ignore case, as in Mount.
                if (string.Compare(instance, snapinstance, true) != 0)
                {
                    throw new RmException("The instance name: " + instance + " is different from what we found :" + snapinstance + "\n", 1);
                }
                if (string.Compare(database, snapdatabase, true) != 0)
                {
                    throw new RmException("The database name: " + database + " is different from what we found :" + snapdatabase + "\n", 1);
                }
            }

            //timestamp not mounted
            if (mountedServer.Equals(""))
            {
            	// Removal always goes through the agent on the local host, where the repository
            	// lives.
            	RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject);
            	rmSqlObject.RemoveVirtualCopy(virtualserver, instance, database, timestamp);

            	Logger.Write(log, "Virtual Copy [" + timestamp + "] removed successfully\n", Logger.LevelFull);
            	return retVal;
            }
            else
            {
            	// Unlike the mismatch errors above, this one is raised only after the names have
            	// passed their checks.
            	throw new RmException("The Virtual Copy is already mounted at [" + mountedServer + "]. Unmount the Virtual Copy before removing it",1);
            }
        }

        /* check the content of this timestamp.  For now, assume  finding first instance of that timestamp to be correct
         * */
        public static string GetVCType(string xmlcontent, string server, string timestampp, ref string database, ref string instance)
        {
            // Walks every Instance element in document order and takes its first child's text as
            // the instance name. Among that instance's later siblings it searches "Databases"
            // (each Database's first child text is the name, and its next sibling must be
            // "Snapshots") and "Snapshots" directly under the instance. The first Snapshot whose
            // first child text equals timestampp exactly, including case, decides the result:
            // "database" or "instance". The instance ref is reset to "", but database is written
            // only when a Database node is visited. After an instance-level match it may therefore
            // still hold a name from an earlier node; ValidateTimestamp reads it only for
            // database-level records.
            Logger.Write(log, "<<GetVCType>>", Logger.LevelTraceOnly);

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlcontent);

            string timestamp = "";
            string returnStr = "nothing";

            instance = "";

            // GetElementsByTagName finds Instance elements at any depth, not only under the root.
            XmlNodeList nodeList = xmldoc.GetElementsByTagName("Instance");
            Logger.Write(log, "Currently we have: " + nodeList.Count + " instance record");

            // instance is overwritten on every pass, so with no match it ends up holding the last
            // instance name visited.
            for (int j = 0; j < nodeList.Count; j++)
            {
                XmlNode childNode = nodeList.Item(j).FirstChild;
                Logger.Write(log, childNode.Name);
                // Each Instance is expected to have a first child whose text node holds the
                // instance name.
                instance = childNode.FirstChild.Value;
                Logger.Write(log, "instance is " + instance);
                // Siblings are scanned in document order, so a Databases element placed before
                // Snapshots is searched first.
                while ((childNode = childNode.NextSibling) != null)
                {
                    // Element names are matched with case-sensitive Equals, so "databases" would
                    // not be searched.
                    if (childNode.Name.Equals("Databases"))
                    {
                        XmlNode dbDefNode = childNode.FirstChild;
                        if (dbDefNode != null)
                        {
                            do
                            {
                                Logger.Write(log, "starting at database level search");
                                if (dbDefNode.Name.Equals("Database"))
                                {
                                    // The name is the text inside the Database's first child
                                    // element.
                                    database = dbDefNode.FirstChild.FirstChild.Value;
                                    Logger.Write(log, "database is :" + database);
                                    // Only the sibling that follows the name element is examined;
                                    // a Snapshots element anywhere else under Database is not
                                    // found.
                                    XmlNode snapnode = dbDefNode.FirstChild.NextSibling;
                                    if (snapnode != null)
                                    {
                                        Logger.Write(log, "node is :" + snapnode.Name);
                                        if (snapnode.Name.Equals("Snapshots"))
                                        {
                                            XmlNode snapshot = snapnode.FirstChild;
                                            if (snapshot != null)
                                            {
                                                do
                                                {
                                                    if (snapshot.Name.Equals("Snapshot"))
                                                    {
                                                        // The timestamp is the text of the Snapshot's first
                                                        // child element; the match is ordinal, so any
                                                        // difference in case or spacing means no match.
                                                        timestamp = snapshot.FirstChild.FirstChild.Value;
                                                        Logger.Write(log, "timestamp is :" + timestamp);
                                                        if (timestamp.Equals(timestampp))
                                                        {
                                                            Logger.Write(log, "VC type is found to be: DATABASE");
                                                            returnStr = "database";
                                                            return returnStr;
                                                        }
                                                    }
                                                }
                                                while ((snapshot = snapshot.NextSibling) != null);
                                            }
                                        }
                                    }
                                }
                            }
                            while ((dbDefNode = dbDefNode.NextSibling) != null);
                        }
                    }
                    else if (childNode.Name.Equals("Snapshots"))
                    {
                        // Snapshots directly under an Instance are the instance-level records.
                        XmlNode snapshot = childNode.FirstChild;
                        if (snapshot != null)
                        {
                            Logger.Write(log, "starting Instance level search");
                            do
                            {
                                if (snapshot.Name.Equals("Snapshot"))
                                {
                                    timestamp = snapshot.FirstChild.FirstChild.Value;
                                    Logger.Write(log, "timestamp is :" + timestamp);
                                    if (timestamp.Equals(timestampp))
                                    {
                                        Logger.Write(log, "VC type is found to be: INSTANCE");
                                        returnStr = "instance";
                                        return returnStr;
                                    }
                                }
                            }
                            while ((snapshot = snapshot.NextSibling) != null);
                        }
                    }
                }
            }
            // Reached only when no Snapshot matched in any instance; the caller receives
            // "nothing".
            Logger.Write(log, "Can not find this VC's record...");
            return returnStr;
        }

        public static string GetNBUType(string xmlcontent, string server, string timestampp, ref string database, ref string instance)
        {
            // Finds the first VCTimestamp element, in document order, whose text equals timestampp
            // and returns the element name two levels above it as the record type. For a record
            // named "database" it also reads the database name from the record's first child and,
            // when the record's grandparent is named "instance", the instance name from that
            // element's first child. For example, Instance > x > Database > y > VCTimestamp yields
            // the type "Database" with both names filled. The name is returned in its original
            // case, which is why ValidateTimestamp compares types ignoring case. With no match
            // both refs keep the caller's values and "nothing" is returned.
            Logger.Write(log, "<<GetNBUType>>", Logger.LevelTraceOnly);

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlcontent);

            string timestamp = "";
            string returnStr = "nothing";

            // All VCTimestamp elements at any depth are collected, whatever kind of record they
            // belong to.
            XmlNodeList nodeList = xmldoc.GetElementsByTagName("VCTimestamp");
            Logger.Write(log, "Currently we have: " + nodeList.Count + " timestamp records");
            Logger.Write(log, "Timestamp to match: " + timestampp);

            for (int j = 0; j < nodeList.Count; j++)
            {
                XmlNode childNode = nodeList.Item(j);
                Logger.Write(log, "Node: " + childNode.Name);
                // The element's first child is expected to be its text node.
                timestamp = childNode.FirstChild.Value;
                Logger.Write(log, "timestamp is " + timestamp);

                //this is equal
                if (timestamp.Equals(timestampp))
                {
                    // Two levels up from the timestamp element is the record that owns it.
                    XmlNode recordNode = childNode.ParentNode.ParentNode;   //now this is element version of the DBInstance or BIInstance tag
                    returnStr = recordNode.Name;

                    // Names are compared ignoring case here, although the returned string keeps
                    // its original case.
                    if (returnStr.Equals("database", StringComparison.OrdinalIgnoreCase))
                    {
                        database = recordNode.FirstChild.InnerText;
                        // The instance is filled only when the element two levels above the
                        // database record is named "instance"; otherwise the caller's value stays.
                        XmlNode instanceNode = recordNode.ParentNode.ParentNode;
                        string nodename = instanceNode.Name;
                        if (nodename.Equals("instance", StringComparison.OrdinalIgnoreCase))
                        {
                            instance = instanceNode.FirstChild.InnerText;
                        }
                    }
                    else if (returnStr.Equals("instance", StringComparison.OrdinalIgnoreCase))
                    {
                        // InnerText takes all text under the first child, so the name can be
                        // wrapped in nested elements.
                        instance = recordNode.FirstChild.InnerText;
                    }

                    Logger.Write(log, "Type: " + returnStr);
                    // Stops at the first match; later duplicates of the same timestamp are never
                    // seen.
                    break;
                }
            }

            return returnStr;
        }

        //just record the current status of an operation at this host.
        public static bool SetRCOn(string server, string instance, string database, string timestamp)
        {
            // Marks an operation as in progress in the registry under
            // RegProdKey\RC\<SERVER>_<INSTANCE>_<DATABASE>\<timestamp> with Status "In Process".
            // For example, server "srv1", instance "" and database "sales" give the key
            // RC\SRV1_(LOCAL)_SALES. Returns true whenever no exception occurs; registry errors,
            // including missing write access to HKLM, propagate to the caller.
            Logger.Write(log, "<<Set RC On>>");
            // Server, instance and database are upper-cased, so names that differ only in case
            // share one key with SetRCOff.
            string keystr = RegProdKey + "\\RC\\" + server.ToUpper();
            if (instance.Equals(""))
            {
                keystr += "_(LOCAL)_" + database.ToUpper();
            }
            else
            {
                keystr += "_" + instance.ToUpper() + "_" + database.ToUpper();
            }

            // Opened read-only, only to test whether the key already exists.
            RegistryKey tKey = Registry.LocalMachine.OpenSubKey(keystr);
            if (tKey == null)
            {
                // The parent is created first and closed, and the timestamp subkey is then created
                // below it and stays open for writing.
                Registry.LocalMachine.CreateSubKey(keystr).Close();
                tKey = Registry.LocalMachine.CreateSubKey(keystr + "\\" + timestamp);
                tKey.SetValue("Status", "In Process");
                tKey.Close();
            }
            else
            {
                Logger.Write(log, "RC information didn't cleanup properly last time");
                // The leftover key is deleted with its subkeys, such as a leftover timestamp key.
                tKey.Close();
                Registry.LocalMachine.DeleteSubKeyTree(keystr);
                Registry.LocalMachine.CreateSubKey(keystr).Close();
                // After the tree delete, the parent holds only this new timestamp subkey.
                tKey = Registry.LocalMachine.CreateSubKey(keystr + "\\" + timestamp);
                tKey.SetValue("Status", "In Process");
                tKey.Close();
            }
            Logger.Write(log, "Set RC On done");
            // Both branches end with exactly one timestamp subkey whose Status is "In Process".
            return true;
        }

        public static bool SetRCOff(string server, string instance, string database, string timestamp, string status)
        {
            // Clears the in-progress mark that SetRCOn wrote: it returns false when the timestamp
            // subkey is missing, otherwise deletes that subkey and then its parent and returns
            // true. The key name is built exactly as in SetRCOn, so the same arguments address the
            // same key.
            Logger.Write(log, "<<Set RC Off>>");
            string keystr = RegProdKey + "\\RC\\" + server.ToUpper();
            if (instance.Equals(""))
            {
                keystr += "_(LOCAL)_" + database.ToUpper();
            }
            else
            {
                keystr += "_" + instance.ToUpper() + "_" + database.ToUpper();
            }

            Logger.Write(log, "key : " + keystr);
            // Existence is checked on the timestamp subkey itself, so a parent without it counts
            // as missing.
            RegistryKey tKey = Registry.LocalMachine.OpenSubKey(keystr + "\\" + timestamp);
            if (tKey == null)
            {
                Logger.Write(log, "RC information can not be located");
                return false;
            }
            else
            {
                tKey.Close();
                // The child must go first, because DeleteSubKey throws when the key still has
                // subkeys.
                Registry.LocalMachine.DeleteSubKey(keystr + "\\" + timestamp);
                // This succeeds only when the timestamp key was the parent's only subkey, which is
                // the layout SetRCOn produces.
                Registry.LocalMachine.DeleteSubKey(keystr);
            }
            Logger.Write(log, "Set RC Off done");
            return true;
        }
        
        public static bool PreRunCheck(string targetserver, string virtualserver, string instance, string database, bool securitycheck)
        {
            vcdbaPSlib.RmSqlObject rmSqlObject = null; 
            bool retVal;
            Logger.Write(log, "<<PreRunCheck>>", Logger.LevelTraceOnly);
            Logger.Write(log, "\nPerforming environment check. Please wait...\n\n", Logger.LevelFull);
            Logger.Write(log, "Agent Running Checking...", Logger.LevelTraceOnly);

            // One proxy to targetserver serves the service, port and job checks below.
            RmsShared.CreateRmSqlObject(targetserver, ref rmSqlObject);

            //check if remote service is running
            retVal = rmSqlObject.IsServiceRunning(targetserver, "", "", "RMSQLAgent");
            // Checks run in a fixed order and return false at the first failure, so later checks
            // are never reached.
            if (retVal == false)
            {
                Logger.Write(log, "Agent Running Checking...FAILED\n", Logger.LevelFull);
                Logger.Write(log, "The Recovery Manager for SQL service is not running on server [" + targetserver + "]", Logger.LevelFull);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");
            string productName = "Recovery Manager for SQL";
            //check for valid licenses
            Logger.Write(log, "Recovery Manager license Checking...");
            // InServ.checklicense is called with the product name string above and runs no remote
            // call on the agent.
            if (InServ.checklicense(productName) == false)
            {
                Logger.Write(log, "Recovery Manager license Checking...FAILED!!\n", Logger.LevelFull);
                Logger.Write(log, "Couldn't determine the license requirement for Recovery Manager SQL from ZENTETRA InServ Storage.\n", Logger.LevelFull);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");

            //check for ports
            Logger.Write(log, "Ports Checking...");
            // Registry.GetValue returns null when PortNo is absent, and the local value is passed
            // unchanged to Checkport, which compares it with the remote port.
            string remoteport = (string)Registry.GetValue(RegProdKeyFull, "PortNo", null);
            if (rmSqlObject.Checkport(remoteport) == false)
            {
                Logger.Write(log, "Ports Checking...FAILED!!\n", Logger.LevelFull);
                Logger.Write(log, "The local port and remote port are not the same ", Logger.LevelFull);
                return false;
            }
            Logger.Write(log, "PASSED!!\n");

            //check for Job running if testing
            Logger.Write(log, "Job Running Checking...");
            // The job check is skipped when targetserver is the local host (names compared
            // ignoring case), yet the log still records PASSED.
            if (string.Compare(targetserver, System.Net.Dns.GetHostName(), true) != 0)
            {
                int jobrun = rmSqlObject.CheckJobRunning();
                if (jobrun != 0)
                {
                    Logger.Write(log, "Job Running Checking...FAILED!!\n", Logger.LevelFull);
                    Logger.Write(log, "Another RM job(s) is currently running at " + targetserver, Logger.LevelFull);
                    return false;
                }
            }
            // This PASSED line is written both after a clean job check and when the check was
            // skipped.
            Logger.Write(log, "PASSED!!\n");

            // The SQL access check runs only when the caller asks for it; when it is skipped the
            // method returns true after the job check.
            if (securitycheck)
            {
                Logger.Write(log, "SQL Server Security Checking...");

                //check for security
                WindowsIdentity userid = System.Security.Principal.WindowsIdentity.GetCurrent();
                string SQLServerName = virtualserver;
                
                // The two empty strings are passed to Smo.SMOSqlAccessCheck together with the
                // server, instance and database being checked.
                if (!Smo.SMOSqlAccessCheck(log, virtualserver, instance, database,"",""))
                {
                    Logger.Write(log, "SQL Server Security Checking...FAILED!!\n", Logger.LevelFull);
                    Logger.Write(log, userid.Name + " doesn't have access to SQL Server [" + SQLServerName + "]\n" +
                        "\nUnable to access instance [" + instance + "] under server [" + virtualserver + "]\n", Logger.LevelFull);
                    return false;
                }
                Logger.Write(log, "PASSED!!\n");
            }   
            return true;
        }

        public static void CreateRmSqlObject(string serverName, ref RmSqlObject rmsObj)
        {
            UriBuilder uribuild = new UriBuilder("tcp", serverName, Port, "RmSqlObject");
            // Activator.GetObject returns a proxy without contacting the server; a stopped agent
            // or wrong port shows up only on the first method call.
            rmsObj = (RmSqlObject)System.Activator.GetObject(typeof(RmSqlObject), uribuild.Uri.AbsoluteUri);
            Logger.Write(log, "RmSql Object URI:" + uribuild.Uri.AbsoluteUri);
        }
        public static void CreateRmUtilsObject(string serverName, ref RmUtilsObject rmUtilsObj)
        {
            // Same pattern as above with the RmUtilsObject endpoint.
            UriBuilder uribuild = new UriBuilder("tcp", serverName, Port, "RmUtilsObject");
            rmUtilsObj = (RmUtilsObject)System.Activator.GetObject(typeof(RmUtilsObject), uribuild.Uri.AbsoluteUri);
            Logger.Write(log, "RmUtils Object URI:" + uribuild.Uri.AbsoluteUri);
        }
        public static void CreateSQLObject(string serverName, ref SQLObject sqlObj)
        {
            // Same pattern with the SQLObject endpoint.
            UriBuilder uribuild = new UriBuilder("tcp", serverName, Port, "SQLObject");
            sqlObj = (SQLObject)System.Activator.GetObject(typeof(SQLObject), uribuild.Uri.AbsoluteUri);
            Logger.Write(log, "RmSql Object URI:" + uribuild.Uri.AbsoluteUri);
        }
        public static void CreateRCObject(string serverName, ref RCObject rcObj)
        {
            // Same pattern with the RCObject endpoint.
            UriBuilder uribuild = new UriBuilder("tcp", serverName, Port, "RCObject");
            rcObj = (RCObject)System.Activator.GetObject(typeof(RCObject), uribuild.Uri.AbsoluteUri);
            Logger.Write(log, "RC Object URI:" + uribuild.Uri.AbsoluteUri);
        }

        /// <summary>
        /// Decides whether the count policy requires removing the oldest virtual copy. It counts
        /// current copies and finds the oldest through XmlRepository.listsnapshot, then reads the
        /// policy from the RmUtils agent on repositoryServer. A non-zero time-based expiration wins
        /// outright: the method returns 0 with shouldRemoveVC false. Otherwise the instance limit
        /// applies when database is "" and the database limit when it is not. Example: limit 5 and
        /// 5 existing copies reaches the limit; if removal is allowed and the oldest copy is not
        /// mounted, shouldRemoveVC becomes true and the result is 0, otherwise 1.
        /// </summary>
        public static uint ApplyPolicy(string virtualserver, string instance, string database, string repositoryServer, ref string oldest, ref bool shouldRemoveVC, ref uint expiration)
        {
            uint numOfVC = 0, CurrentVCno = 0;
            int noMount = 0;
            uint numOfVCDatabase = 0, numOfVCInstance = 0;
            bool isRemovable = false;
            RmUtilsObject rmUtilsObj = null;
            string mountedServer;
            String snapinstance = "", snapdatabase = "";
            int sizeOfarray = 0;
            shouldRemoveVC = false;

            Logger.Write(log, "Server: " + virtualserver + " instance: " + instance + " database: " + database);

            // Also returns by ref the oldest timestamp, which is used below, and noMount.
            CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, repositoryServer, ref oldest, log, ref noMount);
            Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + numOfVC + " noMount: " + noMount);

            //get the policy for this node
            RmsShared.CreateRmUtilsObject(repositoryServer, ref rmUtilsObj);
            // expiration is written back through the caller's ref, so the caller sees the policy's
            // expiration value.
            rmUtilsObj.QueryVirtualCopyPolicy(virtualserver, instance, ref numOfVCDatabase, ref numOfVCInstance, ref isRemovable, ref expiration);

            //if expiration is set apply it
            if (expiration != 0)
            {
                // A non-zero expiration ends the method here, so no count limit is applied
                // alongside it.
                Logger.Write(log, "Time based expiration :" + expiration + "\n");
                return 0;
            }

            // An empty database selects the instance-level limit.
            numOfVC = database.Equals("") ? numOfVCInstance : numOfVCDatabase;

            Logger.Write(log, "\nCurrentVCno :" + CurrentVCno + " noVC: " + numOfVC + " removable " + (isRemovable == true ? "true" : "false"));

            // Reaching the limit exactly counts, e.g. 5 of 5.
            if (CurrentVCno >= numOfVC)
            {
                Logger.Write(log, "Max limit reached.");
                string LIMITREACHED = "In order to continue create virtual copy, you will need to log onto your server [" + repositoryServer + "" +
                                         "] and either: \n1) Set your policy option to remove the oldest virtual copy.\n2) Or, increase the policy limit.\n" +
                                         "";
                // Without the removable option the limit blocks the operation, and the logged
                // message tells the user how to change the policy.
                if (!isRemovable)
                {
                    string ERRMSG = "\nThe number of virtual copies on your server [" + repositoryServer + "] has reached its policy limit.\n" +
                                          "And your option for removing the oldest virtual copy is NOT selected.\n\n";
                    Logger.Write(log, ERRMSG + LIMITREACHED, Logger.LevelFull);
                    return 1;
                }

                // Mount state of the oldest copy is read from the repository on repositoryServer.
                mountedServer = XmlRepository.MountServer(oldest, virtualserver, repositoryServer, ref snapinstance, ref snapdatabase, log, ref sizeOfarray);

                // A mounted oldest copy cannot be removed, so the limit still blocks.
                if (!mountedServer.Equals(""))
                {
                    string ERRMSG = "The Virtual Copy [" + oldest + "] is mounted at [" + mountedServer + "].\n\n" + "The number of virtual copies on your server [" + repositoryServer + "] has reached its policy limit.\n" +
                        "On the server, your option for removing the oldest virtual copy is selected.\nHowever, because the server's oldest virtual copy was mounted, we were NOT able to remove it.\n\n";
                    Logger.Write(log, ERRMSG + LIMITREACHED, Logger.LevelFull);
                    return 1;
                }
                // The method only reports the decision; the caller performs the removal, for
                // example through ApplyPolicyAndRemoveVCs.
                shouldRemoveVC = true;
            }

            return 0;
        }

        /// <summary>
        /// Removes the oldest virtual copies through RemoveClean until the count falls to the
        /// policy limit, re-reading the count and the oldest timestamp after each removal. Example:
        /// limit 3 with 5 copies removes two and stops at 3. The policy's expiration is read but
        /// not applied. An exception from RemoveClean, such as a mounted oldest copy, ends the loop
        /// and propagates; otherwise the result is 0.
        /// </summary>
        public static uint ApplyPolicyAndRemoveVCs(string virtualserver, string instance, string database)
        {
            uint numOfVC = 0, CurrentVCno = 0;
            int noMount = 0;
            uint numOfVCDatabase = 0, numOfVCInstance = 0;
            uint expiration = 0;
            bool isRemovable = false;
            RmUtilsObject rmUtilsObj = null;
            uint retVal = 0;
            string oldest = "";
            // The policy and repository are both read from the local host, upper-cased to match
            // the other calls.
            string repositoryServer = System.Net.Dns.GetHostName().ToUpper();

            RmsShared.CreateRmUtilsObject(repositoryServer, ref rmUtilsObj);
            rmUtilsObj.QueryVirtualCopyPolicy(virtualserver, instance, ref numOfVCDatabase, ref numOfVCInstance, ref isRemovable, ref expiration);
            // Limit selection matches ApplyPolicy: instance-level when database is "".
            numOfVC = database.Equals("") ? numOfVCInstance : numOfVCDatabase;

            // Each listsnapshot call also refreshes oldest, which is the next copy to remove.
            CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, repositoryServer, ref oldest, log, ref noMount);
            Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + numOfVC + " noMount: " + noMount);

            // Strictly greater, so a count equal to the limit removes nothing.
            while (CurrentVCno > numOfVC)
            {
                // The removal's return value is not checked; the loop condition relies on the
                // fresh count read next.
                RmsShared.RemoveClean(oldest, virtualserver, database, instance);

                // Re-reading after each removal means the loop ends only when the repository
                // actually shows fewer copies.
                CurrentVCno = (uint)XmlRepository.listsnapshot(virtualserver, instance, database, repositoryServer, ref oldest, log, ref noMount);
                Logger.Write(log, "CurrentVCno :" + CurrentVCno + " noVC: " + numOfVC + " noMount: " + noMount);
            }

        	return retVal;
        }

        public static uint CreateVC(string virtualserver, string database, string instance, string physicalHostName, string sqlNetworkName,
            bool copyBackup, bool DisasterRecovery, uint expirationTime, ref string timestamp)
        {
        	// Creates a virtual copy through the agent on physicalHostName, which returns the new
        	// timestamp by ref. It then reads that host's snapshot-info XML to find the backup and
        	// writer document paths and saves all three documents in the local XMLDoc\reserve
        	// folder. After handling the volumes listed in the snapshot info, it deletes the
        	// remote copies and records the new copy with its expiration and owner through the
        	// local agent. The reserve copies are written before the remote deletes, so the
        	// documents survive on this host.
        	Logger.Write(log, "<<Create>>", Logger.LevelTraceOnly);

        	String writerDocPath = "", backupXmlFile = "", AllXml = "";
            string snapshotInfoPath;
            string remoteXmlDocPath;
            string xmlcontents;
            string snapshotInfoFile;
            string writerXmlFile;
            RmSqlObject rmSqlObject = null;
            SQLObject SQLObj = null;
            RmSqlObject rmSqlObject2 = null;
            uint retVal = 0;
            string xmlDocPath;
            string backupDocPath;

            // Only picks the log message; an empty database means every database under the
            // instance.
            if (!database.Equals(""))
            {
                Logger.Write(log, "\nCreating Virtual Copy for database [" + database + "] ...\n", Logger.LevelFull);
            }
            else
            {
                // Both "" and "(local)" are logged as the default instance.
                if (instance.Equals("") || instance.Equals("(local)"))
                {
                    Logger.Write(log, "\nCreating Virtual Copy for all databases under instance [Default] ...\n", Logger.LevelFull);
                }
                else
                {
                    Logger.Write(log, "\nCreating Virtual Copy for all databases under instance [" + instance + "] ...\n", Logger.LevelFull);
                }
            }

            string ServerPath = DataFilePath + virtualserver.ToUpper();
            DateTime expiretime = DateTime.Now;

            RmsShared.CreateRmSqlObject(physicalHostName, ref rmSqlObject);
            // The timestamp is assigned here; every file name below depends on it, so nothing can
            // be built before this call.
            rmSqlObject.CreateVirtualCopy(virtualserver, instance, database, sqlNetworkName, DisasterRecovery, copyBackup, ref timestamp);

        	RmsShared.CreateSQLObject(physicalHostName, ref SQLObj);
            // Remote data path plus the upper-cased server and XMLDoc, e.g. "<remote data
            // path>SRV1\XMLDoc\".
            remoteXmlDocPath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            // For timestamp T this is "T_snapshotinfo.xml", the same name that CopySnapshotInfoXml
            // and DeleteSnapshotInfoXml use.
            snapshotInfoFile = timestamp + "_snapshotinfo.xml";
            snapshotInfoPath = remoteXmlDocPath + snapshotInfoFile;

            // For server "srv1" and timestamp T: "SRV1_writer_T.xml".
            writerXmlFile = virtualserver.ToUpper() + "_writer_"+ timestamp + ".xml";
            // For server "srv1" and timestamp T: "SRV1_T.xml".
            backupXmlFile = virtualserver.ToUpper() + "_"+ timestamp + ".xml";
            // start to update repository info for update owner
            Logger.Write(log, "timestamp from create: " + timestamp + " snapinfoXmlPath " + snapshotInfoPath + "\n");
            XmlDocument xmldoc = new XmlDocument();
            // Fetched as plain text from the remote host through SQLObj, then parsed locally.
            AllXml = SQLObj.GetXMLPlain(snapshotInfoPath);
            Logger.Write(log, "Loaded XML " + snapshotInfoPath + " successfully\n");
            xmldoc.LoadXml(AllXml);

            // SelectSingleNode takes the first match; FirstChild.Value is the element's text node,
            // which holds a path on the remote host.
            string xpath = "//Snapshotinfo/SnapshotSet/BackupDocHome";
            XmlNode backupDocNode = xmldoc.SelectSingleNode(xpath);
            backupDocPath = backupDocNode.FirstChild.Value;
            Logger.Write(log, "backupdocxml:" + backupDocPath + "\n");

            string xpath2 = "//Snapshotinfo/SnapshotSet/WriterDocHome";
            XmlNode writerDocNode = xmldoc.SelectSingleNode(xpath2);
            writerDocPath = writerDocNode.FirstChild.Value;
            Logger.Write(log, "writer xml:" + writerDocPath + "\n");

            //create the reserve directory and keep the xml documents there
            xmlDocPath = DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            // XMLDoc and reserve are created in turn; CreateDirectory also builds any missing
            // parents.
            if (!Directory.Exists(xmlDocPath))
            {
                Directory.CreateDirectory(xmlDocPath);
            }
            string reservePath = xmlDocPath + "reserve\\";

            if (!Directory.Exists(reservePath))
            {
                Directory.CreateDirectory(reservePath);
            }
            Logger.Write(log, "New location will save at " + reservePath + snapshotInfoFile + "\n");
            // The reserve copy is written first and is the copy used for the volume lists below.
            XmlRepository.saveXML(AllXml, reservePath + snapshotInfoFile);

            //move all vv's.
            ArrayList baseVVs = new ArrayList();
            // The three lists are filled by ref from the saved snapshot info; baseVVs is filled
            // but not used here.
            ArrayList rwVVs = new ArrayList();
            ArrayList roVVs = new ArrayList();
            XmlRepository.getbaseVVsROsRWs(reservePath + snapshotInfoFile, ref baseVVs, ref rwVVs, ref roVVs, log);
            // Every read-only volume listed for this copy is removed.
            for (int i = 0; i < roVVs.Count; i++)
            {
                InFormCliNet.RemoveVV((string)roVVs[i]);
            }

            // Expiration applies only outside disaster recovery and only when a non-zero number of
            // hours was given.
            if (!DisasterRecovery && expirationTime != 0)
            {
                // The timestamp is local time plus the hours, e.g. 48 gives two days from now.
                expiretime = DateTime.Now.AddHours(expirationTime);
                for (int i = 0; i < rwVVs.Count; i++)
                {
                    InFormCliNet.SetExpirationTime((string)rwVVs[i], expirationTime);
                }
            }
            // The writer and backup documents are read from the remote paths found in the snapshot
            // info and saved into the reserve folder.
            xmlcontents = SQLObj.GetXMLPlain(writerDocPath);
            XmlRepository.saveXMLPlain(xmlcontents, reservePath + writerXmlFile, log);

            xmlcontents = SQLObj.GetXMLPlain(backupDocPath);
            XmlRepository.saveXMLPlain(xmlcontents, reservePath + backupXmlFile, log);

            Logger.Write(log, "Copying done. creating rmsqlobj", Logger.LevelTraceOnly);

            // Remote documents are deleted only after all three local copies have been saved.
            SQLObj.DeleteFile(snapshotInfoPath);
            SQLObj.DeleteFile(writerDocPath);
            SQLObj.DeleteFile(backupDocPath);

            // "0" is stored when no expiration applies; otherwise the date is formatted by
            // DateTime.ToString in the current culture.
            string newExp = "0";
            if (!DisasterRecovery && expirationTime != 0)
            {
                newExp = expiretime.ToString();
            }
            // The Windows identity name is stored as the owner, which CheckOwnerName later
            // compares, ignoring case.
            string loggedonuserid = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            Logger.Write(log, "owner name:" + loggedonuserid);
            RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject2);
            // The empty argument is passed in the same position as the mount point passed to
            // UpdateMountUnmount.
            rmSqlObject2.UpdateCreate(virtualserver, instance, database, timestamp, "", newExp, loggedonuserid);

            Logger.Write(log, "Virtual copy [" + timestamp + "] created successfully\n", Logger.LevelFull);
            return retVal;
        }
        
        /// <summary>
        /// Copies both local repository files for a server into &lt;remote data
        /// path&gt;\SERVER\&lt;timestamp&gt;\ through SQLObj.
        /// </summary>
        public static uint CopyRepositoryXmls(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String xmlpath = DataFilePath + virtualserver.ToUpper();
            // A per-timestamp folder, so copies for different timestamps do not overwrite each
            // other.
            String cloneserverpath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\" + timestamp;

            string rcrepos = xmlpath + "\\" + virtualserver.ToUpper() + "_" + rcrepository;
            string NBUrepos = xmlpath + "\\" + virtualserver.ToUpper() + "_" + NBUrepository;
            string rcreposclone = cloneserverpath + "\\" + virtualserver.ToUpper() + "_" + rcrepository;
            string NBUreposclone = cloneserverpath + "\\" + virtualserver.ToUpper() + "_" + NBUrepository;

            // The remote folder is checked through SQLObj before any file is written into it.
            SQLObj.verifyDir(cloneserverpath);
            CopyTimestampXml(rcrepos, rcreposclone, SQLObj);
            // The method returns the result of the second copy; the first copy's code is not used.
            return CopyTimestampXml(NBUrepos, NBUreposclone, SQLObj);
        }

        /// <summary>
        /// Copies the reserve snapshot-info file that CreateVC saved locally into the remote XMLDoc
        /// folder under the same name.
        /// </summary>
        public static uint CopySnapshotInfoXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String cloneserverpath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";

            string fileName = timestamp + "_snapshotinfo.xml";
            // The source is always the local reserve folder, where CreateVC wrote the file.
            String localpath = localServerPath + "reserve\\" + fileName;
            String clonepath = cloneserverpath + fileName;

            //copy the file
            //first make sure where we are coping is existing
            SQLObj.verifyDir(cloneserverpath);
            // Returns 1 when the reserve file does not exist on this host, as CopyTimestampXml
            // reports.
            return CopyTimestampXml(localpath, clonepath, SQLObj);
        }

        /// <summary>
        /// Copies the reserve backup document to the remote XMLDoc folder under the same name.
        /// </summary>
        public static uint CopyBackupXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String cloneserverpath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";

            // The server name is used as given here, while CreateVC upper-cases it when it saves
            // the file.
            string fileName = virtualserver + "_" + timestamp + ".xml";
            String localpath = localServerPath + "reserve\\" + fileName;
            String clonepath = cloneserverpath + fileName;

            //copy the file
            //first make sure where we are coping is existing
            SQLObj.verifyDir(cloneserverpath);
            return CopyTimestampXml(localpath, clonepath, SQLObj);
        }

        /// <summary>
        /// Copies the reserve writer document to the remote XMLDoc folder under the same name.
        /// </summary>
        public static uint CopyWriterXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = DataFilePath + virtualserver.ToUpper() + "\\XMLDoc\\";
            String cloneserverpath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";

            // Same upper-cased name that CreateVC gives the writer document.
            string fileName = virtualserver.ToUpper() + "_writer_" + timestamp + ".xml";
            String localpath = localServerPath + "reserve\\" + fileName;
            String clonepath = cloneserverpath + fileName;

            //copy the file
            //first make sure where we are coping is existing
            SQLObj.verifyDir(cloneserverpath);
            return CopyTimestampXml(localpath, clonepath, SQLObj);
        }

        /// <summary>
        /// Reads a local XML file and writes its text to dest through SQLObj, so dest is a path on
        /// the host SQLObj points to. Returns 1 without writing when source is absent on this host,
        /// otherwise 0.
        /// </summary>
        public static uint CopyTimestampXml(string source, string dest, SQLObject SQLObj)
        {
            string xmlstr = "";

            // File.Exists checks the local file system only; dest is never checked here.
            if (!File.Exists(source))
            {
                Logger.Write(log, "File cannot be found: " + source + "\n");
                return 1; // Error no file written on Mount side yet
            }

            xmlstr = XmlRepository.GetXMLPlain(source, log);
            Logger.Write(log, "source xml @" + source);
            Logger.Write(log, "destination xml @" + dest);
            // The whole file is sent as one string to be saved remotely.
            SQLObj.saveXMLPlain(xmlstr, dest);

            return 0;
        }

        /// <summary>
        /// Deletes the backup document that CopyBackupXml placed in the remote XMLDoc folder, using
        /// the same file name.
        /// </summary>
        public static void DeleteBackupXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string fileName = virtualserver + "_" + timestamp + ".xml";
            String localpath = localServerPath + fileName;

            SQLObj.DeleteFile(localpath);
            return;
        }

        /// <summary>
        /// Deletes the remote snapshot-info copy named "&lt;timestamp&gt;_snapshotinfo.xml"; the
        /// local reserve copy stays.
        /// </summary>
        public static void DeleteSnapshotInfoXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string fileName = timestamp + "_snapshotinfo.xml";
            String localpath = localServerPath + fileName;

            SQLObj.DeleteFile(localpath);
            return;
        }

        /// <summary>
        /// Deletes the remote writer document named as in CopyWriterXml.
        /// </summary>
        public static void DeleteWriterXml(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String localServerPath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\";
            string fileName = virtualserver.ToUpper() + "_writer_" + timestamp + ".xml";
            String localpath = localServerPath + fileName;

            SQLObj.DeleteFile(localpath);
            return;
        }

        /// <summary>
        /// Removes what CopyRepositoryXmls placed: both repository files, then the per-timestamp
        /// folder.
        /// </summary>
        public static void DeleteRepositoryXmls(string timestamp, string virtualserver, SQLObject SQLObj)
        {
            String cloneserverpath = SQLObj.getDataPath() + virtualserver.ToUpper() + "\\" + timestamp;

            string NBUreposclone = cloneserverpath + "\\" + virtualserver.ToUpper() + "_" + NBUrepository;
            string rcreposclone = cloneserverpath + "\\" + virtualserver.ToUpper() + "_" + rcrepository;

            SQLObj.DeleteFile(NBUreposclone);
            SQLObj.DeleteFile(rcreposclone);
            // The files are deleted first so the folder is empty when it is removed.
            SQLObj.DeleteDir(cloneserverpath);
            return;
        }

        public static uint backupcleanup(SQLObject SQLObj, string timestamp, string virtualserver, string targetserver,
            string database, string instance, bool successful)
        {
            Logger.Write(log, "<<backupcleanup>>", Logger.LevelTraceOnly);
            string createVC = "", retain = "", mount = "", policy = "", nbuserver = "", nbuschedule = "";
            RmSqlObject rmSqlObject = null;
            uint retVal = 0, policyExp = 0;
            // Example: server "srv1", instance "inst1", database "sales" give
            // RegProdKey\BACKUP\SRV1\INST1@@SALES.
            string registrykeypath =  RegProdKey + @"\BACKUP\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper();

            Logger.Write(log, "Looking at backup information at: " + registrykeypath + "\\" + timestamp);
            // Opened read-only; a missing timestamp subkey means nothing to clean up and returns
            // 0.
            RegistryKey tKey = Registry.LocalMachine.OpenSubKey(registrykeypath + "\\" + timestamp);
            if (tKey != null)
            {
                try
                {
                    // GetValue returns null for a missing value, so ToString throws
                    // NullReferenceException, which the catch below treats as an incomplete
                    // record.
                    createVC = tKey.GetValue("createVC").ToString();
                    Logger.Write(log, "create Virtual Copy : " + createVC);
                    retain = tKey.GetValue("retain").ToString();
                    Logger.Write(log, "retain Virtual Copy : " + retain);
                    mount = tKey.GetValue("mount").ToString();
                    Logger.Write(log, "mount Virtual Copy : " + mount);
                    policy = tKey.GetValue("policy").ToString();
                    Logger.Write(log, "NBU policy  : " + policy);
                    nbuserver = tKey.GetValue("nbuserver").ToString();
                    Logger.Write(log, "NBU server : " + nbuserver);
                    nbuschedule = tKey.GetValue("nbuschedule").ToString();
                    Logger.Write(log, "NBU schedule : " + nbuschedule);
                    tKey.Close();
                }
                catch (System.NullReferenceException)
                {
                    // An incomplete record is deleted with its whole tree and 0 is returned; no
                    // unmount or removal is attempted.
                    tKey.Close();
                    Logger.Write(log, "deleting..." + registrykeypath);
                    Registry.LocalMachine.DeleteSubKeyTree(registrykeypath); //delete the backup for this entry
                    return 0;
                }
            }
            else
            {
                // Returning here skips the finally block below, so nothing is recorded and no key
                // is deleted.
                Logger.Write(log, "Can not find the backup information.\n");
                return 0;
            }
            try
            {
                // The flags are compared as exact, case-sensitive strings, so "true" does not
                // match.
                if (mount.Equals("True")) //automatically unmount for user
                {
                    String snapinstance = "";
                    String snapdatabase = "";
                    System.Int32 sizeOfarray = 0;
                    string mountedServer = "";
                    // Mount state is read from the local repository; the copy is unmounted from
                    // whichever server it is mounted on.
                    mountedServer = XmlRepository.MountServer(timestamp, virtualserver, System.Net.Dns.GetHostName().ToUpper(), ref snapinstance, ref snapdatabase, log, ref sizeOfarray);
                    if (!mountedServer.Equals(""))
                    {
                        // The mounted server found above is passed as the target, not the
                        // targetserver argument.
                        UnMount(SQLObj, timestamp, virtualserver, mountedServer, database, instance);
                    }
                    else
                    {
                        Logger.Write(log, "The Virtual Copy " + timestamp + " is not mounted\n", Logger.LevelFull);
                    }
                }

                // These deletes run whatever the createVC flag says.
                DeleteWriterXml(timestamp, virtualserver, SQLObj);
                DeleteRepositoryXmls(timestamp, virtualserver, SQLObj);

                // Removal or policy handling happens only when the backup itself created the
                // virtual copy.
                if (createVC.Equals("True")) //remove timestamp if backup failed and user select remove too
                {
                    // Example: a failed backup always removes the copy; a successful one removes
                    // it only when retain is "False" and otherwise applies the count policy.
                    if (successful == false || (successful == true && retain.Equals("False")))
                    {
                        RemoveClean(timestamp, virtualserver, database, instance);
                    }
                    else
                    {
                        string repositoryServer = System.Net.Dns.GetHostName().ToUpper();
                        bool shouldRemoveVC = false;
                        string oldest = "";
                        Logger.Write(log, "Applying policy on server " + repositoryServer);
                        // The return value of ApplyPolicy is not read; only shouldRemoveVC decides
                        // the next step.
                        ApplyPolicy(virtualserver, instance, database, repositoryServer, ref oldest, ref shouldRemoveVC, ref policyExp);
                        // True only when the count limit was reached, removal is allowed and the
                        // oldest copy is not mounted.
                        if (shouldRemoveVC)
                        {
                            Logger.Write(log, "Applying policy and removing vcs");
                            // Returning 1 from inside the try still runs the finally block first,
                            // and the 1 is what the caller receives.
                            if (ApplyPolicyAndRemoveVCs(virtualserver, instance, database) != 0)
                            {
                                Logger.Write(log, "Failed to remove the old Virtual Copies.", Logger.LevelFull);
                                return 1;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(log, "Failed to do post backup cleanup, Please do it manually", Logger.LevelFull);
                throw e;
            }
            finally
            {
                // Runs after the try completes, returns or rethrows, so a successful backup is
                // recorded even if cleanup failed.
                if (successful == true)
                {
                    rmSqlObject = null;
                    RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject);
                    // retVal is set only on this path; if the try returned early, that earlier
                    // value is what the caller gets.
                    retVal = rmSqlObject.UpdateBackup(virtualserver, instance, database, timestamp, nbuserver, policy);
                    
                    if (retVal != 0)
                    {
                        Logger.Write(log, "Error during updating the Repository\n", Logger.LevelFull);
                    }
                }

                // The parent record, not just the timestamp subkey, is removed with its whole tree
                // on every path that reaches finally.
                tKey = Registry.LocalMachine.OpenSubKey(registrykeypath);
                if (tKey != null)
                {
                    tKey.Close();
                    Logger.Write(log, "deleting..." + registrykeypath);
                    Registry.LocalMachine.DeleteSubKeyTree(registrykeypath); //delete the backup for this entry
                }
            }

            // 0 unless UpdateBackup returned a non-zero code.
            return retVal;
        }

        /// <summary>
        /// Parses an expiration such as "12h" or "3D" into whole hours: 12 and 72. Returns 0 and
        /// sets expirationTime when the value is at most 43,800 hours; returns 1 for any other
        /// format, a number too large for uint, or a value over the limit, leaving expirationTime
        /// unchanged.
        /// </summary>
        public static uint ExtractExpirationTime(string expireInput, ref uint expirationTime)
        {
            // Digits followed by one unit character; anything else, including spaces or a decimal
            // point, fails both patterns.
            System.Text.RegularExpressions.Regex expression1 = new System.Text.RegularExpressions.Regex(@"^[0-9]+[h|H]$");
            System.Text.RegularExpressions.Regex expression2 = new System.Text.RegularExpressions.Regex(@"^[0-9]+[d|D]$");
            uint tmpHours = 0, tmpDays = 0;
            
            try
            {
                // The hour pattern is tested first, so a value is never read as days when it
                // matches the hour form.
                if (expression1.IsMatch(expireInput))// hours specified
                {
                    // The input is upper-cased so that splitting on 'H' also handles "h"; the part
                    // before it is the number.
                    tmpHours = uint.Parse((expireInput.ToUpper()).Split('H')[0]);
                    Logger.Write(log, "Expiration time set to " + tmpHours + " Hours");
                }
                else if (expression2.IsMatch(expireInput))   
                {
                    tmpDays = uint.Parse((expireInput.ToUpper()).Split('D')[0]);
                    Logger.Write(log, "Expiration time set to " + tmpDays + " Days");
                    // Days are converted to hours, e.g. "1825d" gives 43800, the largest accepted
                    // value.
                    tmpHours = tmpDays * 24;
                }
                else
                {
                    Logger.Write(log, "The input for [-exp] was not in the correct format. Please specify time in the following format: <time>{h|H|d|D}", Logger.LevelFull);
                    return 1;
                }
            }
            catch (Exception)
            {
                // Reached when uint.Parse fails, e.g. for a number of digits too large for a uint.
                Logger.Write(log, "The input for [-exp] was not in the correct format. Please specify time in numerical format", Logger.LevelFull);
                return 1;
            }

            // 43,800 hours is 1825 × 24; "1826d" gives 43,824 and is rejected, while "0h" is
            // accepted and yields 0.
            if (tmpHours < 0 || tmpHours > 43800)
            {
                Logger.Write(log, "The value of time must be in the range of 0 - 43,800 hours (1825 days)", Logger.LevelFull);
                return 1;
            }
            else
            {
                // A result of 0 matches the value CreateVC treats as no expiration.
                expirationTime = tmpHours;
                return 0;
            }

        }

        /// <summary>
        /// Throws RmException unless the current Windows user owns the virtual copy for timestamp,
        /// based on the owner element in the server's repository file. When the repository file
        /// does not exist, or the matching Snapshot has no owner element, it returns without any
        /// check.
        /// </summary>
        public static void CheckOwnerName(string timestamp, string server)
        {
            Logger.Write(log, "<<CheckOwnerName>>", Logger.LevelTraceOnly);
            // Same repository path layout as ValidateTimestamp, with the server name upper-cased.
            string curPath = DataFilePath + server.ToUpper() + "\\" + server.ToUpper() + "_" + rcrepository;
            if (File.Exists(curPath))
            {
                XmlDocument xmldoc = new XmlDocument();
                string owner = "";
                xmldoc.Load(curPath);
                // The timestamp is inserted into the XPath predicate without quotes, and "//" lets
                // Snapshot sit at any depth under the root element.
                string searchstring = "//SQLServerRepository//Snapshot[VCTimestamp=" + timestamp + "]";
                Logger.Write(log, "SearchString: " + searchstring);
                // SelectSingleNode returns the first matching Snapshot in document order.
                XmlNode node1 = xmldoc.SelectSingleNode(searchstring);
                if (node1 != null)
                {
                    node1 = node1.FirstChild;
                    do
                    {
                        // Child names are matched case-sensitively; the first "owner" element
                        // wins.
                        if (node1.Name.Equals("owner"))
                        {
                            owner = node1.FirstChild.Value;
                            Logger.Write(log, "owner is " + owner);
                            break;
                        }

                        node1 = node1.NextSibling;
                    }
                    while (node1 != null);
                }
                else
                {
                    // A repository that exists but lacks the timestamp is an error, unlike a
                    // missing repository file.
                    throw new RmException("No Virtual Copy found for [" + timestamp + "]\n", 1);
                }

                // The same identity form that CreateVC stored as the owner.
                string loggedonuserid = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                Logger.Write(log, "Logged on user:" + loggedonuserid);
                // An empty owner string skips the comparison, so any user passes.
                if (owner != "")
                {
                    if (owner.Equals(loggedonuserid, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Write(log, "Owner Validated. Logged on user:" + loggedonuserid + " owner:" + owner + "\n");
                        return;
                    }
                    else
                    {
                        throw new RmException("Access Denied. Logged on user [" + loggedonuserid + "] is not the owner of this virtual copy.", 1);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the agents on the local host and on virtualserver for their OS version strings and
        /// returns true only when the two strings are equal.
        /// </summary>
        public static bool IsOSVersionMatch(string virtualserver)
        {
        	RmUtilsObject rmUtilsObject = null;
            RmUtilsObject rmUtilsObject2 = null;
            string osVersion="";
            string osVersion2="";
            // Both proxies are created first; the first remote call below is where an unreachable
            // agent would throw.
            RmsShared.CreateRmUtilsObject(System.Net.Dns.GetHostName().ToUpper(), ref rmUtilsObject);
            RmsShared.CreateRmUtilsObject(virtualserver, ref rmUtilsObject2);
            rmUtilsObject.GetOSVersion(ref osVersion);
            rmUtilsObject2.GetOSVersion(ref osVersion2);
            Logger.Write(log, "Local OSVersion:" + osVersion + " Remote OSVersion:" + osVersion2);

            // An exact string comparison, so any difference in the reported values counts as a
            // mismatch.
            if (osVersion != osVersion2)
            {
                // The mapping only labels the log message: "5" gets the first label and every
                // other value the second, so two different values can print the same label.
                string winversion = osVersion == "5" ? "Windows 2003" : "Windows 2008";
                string winversion2 = osVersion2 == "5" ? "Windows 2003" : "Windows 2008";
                Logger.Write(log, "ERROR: Windows version mismatch. The Backup Server is [" + winversion + "] and the SQL Server is [" + winversion2 + "]\n", Logger.LevelFull);
                return false;
            }
            return true;
        }
    }
}
