/*
 * Implements the create command, which takes a virtual copy (snapshot) of a SQL Server instance or
 * database and can also push it to a secondary site through Remote Copy. Validate checks the
 * parsed flags against a static table and copies their values into instance fields, so it must run
 * before Execute. Execute runs CreateVC and then mails the outcome unless -noemail was given.
 * CreateVC first checks the server, the SQL configuration, the license, the package versions and
 * the policy. It then takes the local snapshot. In remote mode it syncs the Remote Copy group,
 * copies the snapshot XML files to the target and starts rmsql there. In local mode it prunes the
 * oldest copy when the policy limit is exceeded.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using System.Collections;
using Microsoft.Win32;
using vcdbaPSlib;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using RM.InFormCLI;
using rmsql.Helper;

namespace rmsql.Commands
{
    internal class Create : ICmd
    {
        /// <summary>
        /// Built once for the class. Validate reads the first value of s, i, d, rc, w and exp right
        /// after ValidateFlags succeeds, so each of those is declared with one argument; c and
        /// noemail are plain switches.
        /// </summary>
        private static Dictionary<String, OptionProperties> _supportedFlags;

        private String virtualserver = "";
        /// <summary>
        /// Used when -i is absent; the remote command leaves out -i for this value.
        /// </summary>
        private String instance = "(local)";
        private String database = "";
        private bool DisasterRecovery = false; // false=local true=remote
        private String secondaryserver;
        bool copyBackup = false;
        /// <summary>
        /// Kept as text: Validate only range-checks it, and CreateVC appends it unchanged to the
        /// remote rmsql command.
        /// </summary>
        private String waittime = "";
        /// <summary>
        /// Filled by ExtractExpirationTime from the -exp text. When isCreateExpiration is set, this
        /// value replaces the expiration that the policy returns.
        /// </summary>
        private uint createExpirationTime = 0;
        private bool isCreateExpiration = false;
        private bool noEmail = false;
        /// <summary>
        /// Both are filled by GetSqlNetworkProperties in CreateVC. physicalHostName then becomes
        /// the target for the SQL object and the InServ checks.
        /// </summary>
        private string physicalHostName = "";
        private bool IsClustered = false;
        /// <summary>
        /// Assigned in Validate. Execute and CreateVC log through it, which is another reason
        /// Validate has to come first.
        /// </summary>
        string log;

        #region tagRC
        /// <summary>
        /// Populates the flag table that ValidateFlags checks; s is the only flag marked required.
        /// </summary>
        static Create()
        {
            Dictionary<string, OptionProperties> temp = new Dictionary<string, OptionProperties>();
            temp.Add("s", new OptionProperties() { ArgCount = 1, Required = true });
            temp.Add("i", new OptionProperties() { ArgCount = 1, Required = false });
            temp.Add("d", new OptionProperties() { ArgCount = 1, Required = false });
            temp.Add("w", new OptionProperties() { ArgCount = 1, Required = false });
            temp.Add("rc", new OptionProperties() { ArgCount = 1, Required = false });
            temp.Add("c", new OptionProperties() { ArgCount = 0, Required = false });
            temp.Add("exp", new OptionProperties() { ArgCount = 1, Required = false });
            temp.Add("non", new OptionProperties() { ArgCount = 0, Required = false });            
            temp.Add("noemail", new OptionProperties() { ArgCount = 0, Required = false });
            _supportedFlags = temp;
        }
        #endregion
        #region input flags validation
        /// <summary>
        /// Returns 0 on success and nonzero on the first failure, leaving fields set so far
        /// unchanged. A sub-command, a flag rejected by ValidateFlags, or -w without -rc all fail
        /// before any field is assigned.
        /// </summary>
        public uint Validate(string subCmd, Dictionary<String, List<String>> flags)
        {
            uint ret = 0;
            log = RmsShared.log;
            if (subCmd != "")
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", Logger.LevelFull);
                return 1;
            }

            ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (ret != 0)
                return ret;

            //-w only if RC
            if (flags.ContainsKey("w") && !flags.ContainsKey("rc"))
            {
                Logger.Write(log, "[-w] option is valid only if [-rc] option is specified", Logger.LevelFull);
                return 1;
            }

            // Uppercased here, so the local XML paths, the registry key and the target paths built
            // later all use the same uppercase name.
            virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0];
            }

            if (flags.ContainsKey("d"))
            {
                database = flags["d"][0];
            }

            if (flags.ContainsKey("rc"))
            {
                DisasterRecovery = true;
                secondaryserver = flags["rc"][0];
            }

            if (flags.ContainsKey("w"))
            {
                waittime = flags["w"][0];
                try
                {
                    // Accepts 1 to 120. "0" and "121" fail the range check. Non-numeric or
                    // overflowing text makes Parse throw, which the catch reports as a format
                    // error.
                    uint timeout = UInt32.Parse(waittime);
                    if (timeout < 1 || timeout > 120)
                    {
                        Logger.Write(log, "The wait time value should be between 1 - 120\n", Logger.LevelFull);
                        return 1;
                    }
                }
                catch (Exception)
                {
                    Logger.Write(log, "The input for [-w] was not in the correct format", Logger.LevelFull);
                    return 1;
                }
            }

            if (flags.ContainsKey("exp"))
            {
                isCreateExpiration = true;
                // A nonzero result from ExtractExpirationTime is returned as this method's own
                // result.
                ret = RmsShared.ExtractExpirationTime(flags["exp"][0].Trim(), ref createExpirationTime);
                if (ret != 0)
                {
                    return ret;
                }
            }

            // Switches carry no values, so only their presence is tested.
            copyBackup = flags.ContainsKey("c");
            noEmail = flags.ContainsKey("noemail");

            return ret;
        }
        #endregion

        /// <summary>
        /// subCmd and flags are not read here; everything comes from the fields Validate set.
        /// Unless -noemail was given, Logger.LogMessages is cleared before the run, and afterwards
        /// the result and the raw argument string are passed to SendMail4Config.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<String, List<String>> flags, string arguments)
        {           
           if (!noEmail)
                Logger.LogMessages = "";
            uint result = CreateVC(arguments);
            if (!noEmail)
                SendMail.SendMail4Config(virtualserver, instance, "create", result, arguments);
            return result;
        }

        #region create virtual copy
        /// <summary>
        /// Returns ExitCode.success or a failure code. Failures reported as return values exit
        /// straight away, and only an RmException reaches the catch, which calls RemoveClean.
        /// timestamp stays empty until RmsShared.CreateVC sets it, so a failure before the snapshot
        /// passes an empty timestamp to the cleanup.
        /// </summary>
        private UInt32 CreateVC(string arguments)
        {
            Logger.Write(log, "<<Create function called>>", Logger.LevelTraceOnly);
            string timestamp = "";
            RCObject rco = null;
            SQLObject so = null;
            RmSqlObject rmso = null;
            uint retVal = 0;
            string policyServer = "";
            string sqlServerPath = "";
            bool isExceedPolicy = false;
            string oldest = "";
            uint expTime = 0;
            uint remotePolicyType;
            uint policyDbVCs;
            bool policyRemoveVC = false;
            bool localRCon = true;

            try
            {
                string sqlNetworkName = "";
                // Resolves the names the rest of the method needs. sqlNetworkName goes to the
                // snapshot call, and physicalHostName is the host the SQL and InServ objects are
                // created for.
                Smo.GetSqlNetworkProperties(log, virtualserver, instance, ref sqlNetworkName, ref physicalHostName, ref IsClustered);

                retVal = RmsShared.ValidateServer(virtualserver);
                if (retVal != (uint)ExitCode.success)
                {
                    return retVal;
                }

                retVal = Smo.ValidateSqlConfig(virtualserver, instance, database, log);
                if (retVal != (uint)ExitCode.success)
                {
                    return retVal;
                }

                // An -exp value is allowed only when the virtual copy policy on the local host, or
                // on the secondary in remote mode, is not numeric.
                if (isCreateExpiration == true)
                {
                    RmUtilsObject rMO = null;
                    string remoteServer = System.Net.Dns.GetHostName().ToUpper();
                    remotePolicyType = 0;
                    policyDbVCs = 0;

                    uint policyInstVCs = 0;
                    policyRemoveVC = false;

                    if (DisasterRecovery)
                        remoteServer = secondaryserver;

                    RmsShared.CreateRmUtilsObject(remoteServer, ref rMO);
                    rMO.QueryVirtualCopyPolicy(virtualserver, instance, ref policyDbVCs, ref policyInstVCs, ref policyRemoveVC, ref remotePolicyType);
                    // A policy type of 0 is the numeric policy; the command stops with 1 before
                    // any snapshot work starts.
                    if (remotePolicyType == 0)
                    {
                        Logger.Write(log, "The policy type on server [" + remoteServer + "] is numeric, editing expiration policy is not permitted\n", Logger.LevelFull);
                        return 1;
                    }
                }

                //Is Disaster Recovery?
                if (DisasterRecovery && InFormCliNet.CheckLicense("Remote Copy") != 0)
                {
                    Logger.Write(log, "You don't have a valid license for Remote Copy", Logger.LevelFull);
                    return 1;
                }

                Logger.Write(log, "Server is:" + virtualserver + " Target is:" + physicalHostName, Logger.LevelTraceOnly);

                RmsShared.CreateSQLObject(physicalHostName, ref so);
                // Sets the data path on the SQL object if it has none yet.
                if (so.getDataPath().Equals(""))
                {
                    so.SetDataPath();
                }
                // A SocketException while reaching the secondary is logged and ends the run.
                // Other failures here propagate.
                try
                {
                    if (DisasterRecovery)
                    {
                        string informVersion = "";
                        // InserveLevelcheck runs against the production host, not the secondary;
                        // if it fails, the method returns 1.
                        if (!InServ.InserveLevelcheck(physicalHostName, ref informVersion))
                            return 1;

                        Logger.Write(log, "Server is:" + virtualserver + " Target is:" + secondaryserver, Logger.LevelTraceOnly);

                        RmsShared.CreateRCObject(secondaryserver, ref rco);
                        rco.getDataPath();

                        // CheckRemoteVersion returns 0 when the versions match, 1 for a package
                        // version mismatch, and any other value for a failure that is logged as an
                        // error on the Production Server.
                        uint versionb = rco.CheckRemoteVersion(RmsShared.Version);

                        if (versionb != 0)
                        {
                            if (versionb == 1)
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
                }
                catch (SocketException e)
                {
                    Logger.Write(log, "Connection to target server: [" + secondaryserver + "] Failed with Error: " + e.Message + ".\n", Logger.LevelFull);
                    Logger.Write(log, e.ToString(), Logger.LevelTraceOnly);
                    return 1;
                }

                // An empty database is accepted and only traced; the messages further down then
                // speak of the whole instance.
                if (database.Equals(""))
                {
                    Logger.Write(log, "Database name is not provided\n", Logger.LevelTraceOnly);
                }

                // virtualserver is passed as both of the first two PreRunCheck arguments. Either
                // check failing ends the run with 1.
                if (!RmsShared.PreRunCheck(virtualserver, virtualserver, instance, database, localRCon) || !InServ.Inservecheck(physicalHostName))
                {
                    return 1;
                }

                // The policy is read from the local host in local mode and from the secondary in
                // remote mode; ApplyPolicy below uses that server.
                if (!DisasterRecovery)
                {
                    policyServer = System.Net.Dns.GetHostName().ToUpper();
                    Logger.Write(log, "Checking policy for local server: "+policyServer, Logger.LevelTraceOnly);
                }
                else
                {
                    Logger.Write(log, "Query RC status for Target: " + secondaryserver, Logger.LevelTraceOnly);
                    String keyOnRemoteServer;
                    string temp = "";
                    string value = "";
                    int isFound = 0;

                    // Builds the per-copy key on the secondary. Example: server SQL1, instance
                    // inst and database db give SQL1_INST_DB. With the default instance both
                    // branches give SQL1_(LOCAL)_DB.
                    if (instance.Equals(""))
                    {
                        temp = virtualserver.ToUpper() + "_(LOCAL)_" + database.ToUpper();
                    }
                    else
                    {
                        temp = virtualserver.ToUpper() + "_" + instance.ToUpper() + "_" + database.ToUpper();
                    }
                    Logger.Write(log, "key : " + temp, Logger.LevelTraceOnly);
                    keyOnRemoteServer = RmsShared.RegProdKey + "\\RC\\" + temp;
                    // KeyExist returns 0 when the key is absent; any other result is reported as
                    // another RC job running for this instance or database.
                    isFound = rco.OperateRemoteReg("KeyExist", keyOnRemoteServer, null, ref value);

                    if (isFound == 0)
                    {
                        Logger.Write(log, "No registry lock. Proceed.", Logger.LevelTraceOnly);

                    }
                    else
                    {
                        if (database.Equals(""))
                            Logger.Write(log, "Another RC job is currently running at Target server [" + secondaryserver + "] for Instance [" + instance + "]", Logger.LevelFull);
                        else
                            Logger.Write(log, "Another RC job is currently running at Target server [" + secondaryserver + "] for Database [" + database + "]", Logger.LevelFull);
                    }
                    Logger.Write(log, "Check RC Policy...", Logger.LevelTraceOnly);

                    policyServer = secondaryserver;
                    Logger.Write(log, "Checking policy for secondary server: " + policyServer, Logger.LevelTraceOnly);
                }     
                Logger.Write(log, "Checking Virtual Copy policy on server [" + policyServer + "]...\n", Logger.LevelFull);
                // Fills oldest, isExceedPolicy and expTime for the chosen policy server; a
                // non-success result ends the run before the snapshot.
                retVal = RmsShared.ApplyPolicy(virtualserver, instance, database, policyServer, ref oldest, ref isExceedPolicy, ref expTime);
                if (retVal != (uint)ExitCode.success)
                {
                    return retVal;
                }

                // An -exp value overrides the policy expiration. For example, a policy expTime of
                // 24 is replaced by createExpirationTime when -exp was given.
                uint finalExp = expTime;
                if (isCreateExpiration == true)
                    finalExp = createExpirationTime;

                // local snapshot
                RmsShared.CreateVC(virtualserver, database, instance, physicalHostName, sqlNetworkName, copyBackup, DisasterRecovery, finalExp, ref timestamp);
                //remote copy part
                if (DisasterRecovery)
                {
                    ArrayList baseVVs = new ArrayList();
                    ArrayList roVVs = new ArrayList();
                    ArrayList rwVVs = new ArrayList();
                    string RCGroupName = "";

                    Logger.Write(log, "Data File path: " + RmsShared.DataFilePath + "\n", Logger.LevelTraceOnly);
                    // CreateVC sets timestamp. This file, and the XML files below, are
                    // looked up under that name.
                    string SnapInfoPath = RmsShared.DataFilePath + virtualserver + "\\XMLDoc\\reserve\\" + timestamp + "_snapshotinfo.xml";
                    Logger.Write(log, "Snapshotinfo file : " + SnapInfoPath + "\n", Logger.LevelTraceOnly);

                    Logger.Write(log, "Validating Remote Copy configuration...\n", Logger.LevelFull);
                    RemoteCopyUtilNet remoteCopyNetObj = new RemoteCopyUtilNet();
                    // The snapshotinfo XML supplies the base, read-only and read-write volume
                    // lists. The first base volume identifies the Remote Copy group, so an empty
                    // list makes the index throw ArgumentOutOfRangeException, which the
                    // RmException handler does not catch.
                    XmlRepository.getbaseVVsROsRWs(SnapInfoPath, ref baseVVs, ref roVVs, ref rwVVs, RmsShared.log);
                    remoteCopyNetObj.GetRcGroupFromVV((string)baseVVs[0], ref RCGroupName);
                    Logger.Write(log, "RCgroup found as " + RCGroupName, Logger.LevelTraceOnly);
                    for (int count = 0; count < baseVVs.Count; count++)
                    {
                        Logger.Write(log, "basevv: " + (string)baseVVs[count], Logger.LevelTraceOnly);
                    }

                    ArrayList localBaseVVlist = null;
                    remoteCopyNetObj.GetRcGroupLocalVVs(RCGroupName, ref localBaseVVlist);
                    // The group's local volume count must equal the snapshot's base volume count.
                    // The RmException thrown here goes to the catch, which removes the snapshot
                    // through RemoveClean.
                    if (localBaseVVlist.Count != baseVVs.Count)
                    {
                        Logger.Write(log, "The volumes in the Remote Copy group are not updated", Logger.LevelFull);
                        throw new RmException("The volumes in the Remote Copy group are not updated", 1);
                    }
                    Logger.Write(log, "Remote Copy group [" + RCGroupName + "] is validated successfully \n\n", Logger.LevelFull);

                    Logger.Write(log, "Initiating synchronization...\n", Logger.LevelFull);
                    String rcopyTarget = "";
                    remoteCopyNetObj.GetRcGroupTarget(RCGroupName, ref rcopyTarget);
                    Logger.Write(log, "Got target " + rcopyTarget + " Result: " + retVal, Logger.LevelTraceOnly);
                    // Synchronizes the group to its Remote Copy target using the base and
                    // read-only volume lists read above.
                    InFormCliNet.SyncRcopy(RCGroupName, baseVVs, roVVs, rcopyTarget);

                    // UpdateClean runs on the local host for this timestamp after the sync.
                    RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmso);
                    rmso.UpdateClean(virtualserver, instance, database, timestamp);

                    #region update xmls on target
                    // Three XML files (server_timestamp, timestamp_snapshotinfo and
                    // server_writer_timestamp) are copied to the same relative reserve folder
                    // under the secondary's data path. The ToUpper in the target paths matches the
                    // local names because Validate already uppercased virtualserver.
                    string snapshotInfoLocation = RmsShared.DataFilePath + virtualserver + "\\XMLDoc\\reserve\\" + virtualserver + "_" + timestamp + ".xml";
                    string xmlInfo = XmlRepository.GetXMLPlain(snapshotInfoLocation, log);
                    Logger.Write(log, "snapshotinfo xml @" + snapshotInfoLocation, Logger.LevelTraceOnly);
                    Logger.Write(log, "snapshotinfo xml will locate @" + rco.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\reserve\\" + virtualserver + "_" + timestamp + ".xml", Logger.LevelTraceOnly);
                    rco.verifyDir(rco.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\reserve\\");
                    rco.saveXMLPlain(xmlInfo, rco.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\reserve\\" + virtualserver + "_" + timestamp + ".xml");

                    xmlInfo = XmlRepository.GetXMLPlain(SnapInfoPath, log);
                    Logger.Write(log, "backupdoc xml @" + SnapInfoPath, Logger.LevelTraceOnly);
                    rco.saveXMLPlain(xmlInfo, rco.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\reserve\\" + timestamp + "_snapshotinfo.xml");


                    string snapshotWriterInfo = RmsShared.DataFilePath + virtualserver + "\\XMLDoc\\reserve\\" + virtualserver + "_writer_" + timestamp + ".xml";
                    xmlInfo = XmlRepository.GetXMLPlain(snapshotWriterInfo, log);
                    Logger.Write(log, "backupdoc xml @" + snapshotWriterInfo, Logger.LevelTraceOnly);
                    rco.saveXMLPlain(xmlInfo, rco.getDataPath() + virtualserver.ToUpper() + "\\XMLDoc\\reserve\\" + virtualserver + "_writer_" + timestamp + ".xml");

                    // The local copies are removed only after all three saves succeed; an earlier
                    // exception leaves them in place.
                    if (File.Exists(SnapInfoPath))
                    {
                        File.Delete(SnapInfoPath);
                    }
                    if (File.Exists(snapshotInfoLocation))
                    {
                        File.Delete(snapshotInfoLocation);
                    }
                    if (File.Exists(snapshotWriterInfo))
                    {
                        File.Delete(snapshotWriterInfo);
                    }
                    #endregion

                    #region construct remote call by uitiliy
                    // Example with base volume vv1, timestamp T, server SQL1, host H, default
                    // instance, database db and wait 30: remoterun -rcvv "vv1" -t "T" -s "SQL1"
                    // -ps "H" -d "db" -w 30. The instance test ignores case.
                    string commands = "remoterun -rcvv \"" + (string)baseVVs[0] + "\" -t \"" + timestamp + "\" -s \"" + virtualserver + "\" -ps \"" + System.Net.Dns.GetHostName() + "\"";
                    if (!(instance.Equals("") || (String.Compare(instance, "(local)", true) == 0))) // when the input for instance is "(local)", don't need to construct "-i (local)"
                    {
                        commands = commands + " -i \"" + instance + "\"";
                    }

                    if (!(database.Equals("")))
                    {
                        commands = commands + " -d \"" + database + "\"";
                    }

                    if (!(waittime.Equals("")))
                    {
                        commands = commands + " -w " + waittime;
                    }

                    if (isExceedPolicy == true)
                    {
                        // In remote mode, pruning of the oldest copy is handed to the secondary
                        // through -r instead of being done here.
                        commands = commands + " -r ";
                    }

                    // -exp is sent whenever the policy gave an expiration or the user set one, and
                    // it carries finalExp in both cases.
                    if (expTime > 0 || isCreateExpiration == true)
                    {
                        commands = commands + " -exp " + finalExp;
                    }

                    // Starts rmsql.exe on the secondary with the command built above; this method
                    // logs that the request was sent and does not wait for a result.
                    rco.backExecute("rmsql.exe", commands, DisasterRecovery);
                    #endregion

                    Logger.Write(log, "\nA Remote Virtual Copy request has been sent to server [" + secondaryserver + "]\n", Logger.LevelFull);
                }
                else if (isExceedPolicy == true)
                {
                    Logger.Write(log, "\nThe number of Virtual Copies exceed the limit specified in the policy. The oldest Virtual Copy will be removed.\n", Logger.LevelFull);
                    RmsShared.ApplyPolicyAndRemoveVCs(virtualserver, instance, database);
                }
            }
            catch (RmException e)
            {
                // A cleanup failure is logged and swallowed, so the original exception's code is
                // still what gets reported and returned.
                try
                {
                    //cleaning
                    RmsShared.RemoveClean(timestamp, virtualserver, database, instance);
                }
                catch (RmException e1)
                {
                    Logger.Write(log, "Cleanup Failed: " + e1.ToString(), Logger.LevelTraceOnly);
                    Logger.Write(log, "Cleanup Failed.\n", Logger.LevelFull);
                }
                Logger.Write(log, "Exception: " + e.ToString(), Logger.LevelTraceOnly);
                // Codes that carry every bit of RmsBaseErrorCode are shown as RMS plus the low 16
                // bits in decimal (low half 0x0005 gives RMS5). Other codes are shown in hex, such
                // as 0x1F.
                string errCodeStr = "0x" + string.Format("{0:X}", e.ErrorCode);
                if ((e.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                    errCodeStr = "RMS" + (e.ErrorCode & 0xFFFF);
                Logger.Write(log, errCodeStr + ": ERROR: " + e.Message + "\n", Logger.LevelFull);
                retVal = e.ErrorCode;
            }
            return retVal;
        }
        #endregion
        /// <summary>
        /// Writes the help text to the console only; nothing here goes to the log.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql create -s <SQL Server> [-rc <target server> [-w <waittime>]] ");
            Console.WriteLine("       [-i <SQL instance>] [-d <database>] [-exp <time>{h|H|d|D}] [-noemail]");
            
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server        SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance      SQL server instance for which database belongs.");
            Console.WriteLine("                           Optional: if not specified, default instance");
            Console.WriteLine("                           MSSQLSERVER will be used");
            Console.WriteLine("      -d database          Optional: The database to virtual copy.");
            Console.WriteLine("      -w waittime          Optional: Wait time unit in seconds. It is set to");
            Console.WriteLine("                           120 seconds by default. This parameter is used by");
            Console.WriteLine("                           remote copy service to poll for RC status before");
            Console.WriteLine("                           creating a virtual copy at the secondary site.");
            Console.WriteLine("      -rc target server    Optional: For the Remote Copy Service, a Recovery");
            Console.WriteLine("                           Manager SQL server located at the secondary site");
            Console.WriteLine("                           with Recovery Manager SQL installed must be provided.");
            Console.WriteLine("      -exp <time>{h|H|d|D} Optional: Specifies the expiration time for the");
            Console.WriteLine("                           Virtual Copy. <time> is a positive integer value");
            Console.WriteLine("                           and is in the range 0 - 43,800 hours (1825 days).");
            Console.WriteLine("      -noemail             Optional: If no email notification is required for");
            Console.WriteLine("                           this operation.");

            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will create a snapshot for the database test on ");
            Console.WriteLine("      SQL server (SQLServer)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLServer -d test");
            Console.WriteLine("");
            Console.WriteLine("      The following command will create a snapshot for the database test on ");
            Console.WriteLine("      Virtual SQL server(SQLVirtualServer) on a cluster ");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLVirtualServer -d test");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") for names that include spaces.");
            
            Console.WriteLine("\nExample:");
            Console.WriteLine("              RMSql create -s host -d \"db 123\"");

            Console.WriteLine("");
            Console.WriteLine("      The following command will create a RC for the database test on Virtual");
            Console.WriteLine("      SQL server(SQLVirtualServer) on a cluster to a secondary site server");
            Console.WriteLine("      SecondaryServer");
            Console.WriteLine("");
            Console.WriteLine("              RMSql create -s SQLVirtualServer -d test -rc Secondaryserver");
        }
    }
}
