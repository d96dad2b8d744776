/*
 * Implements a display command that lists the virtual copies recorded in a virtual server's XML
 * repository, either as a padded table or as details of one timestamp. Validate parses the flags
 * into instance fields, and Execute reads those fields, so Validate must run first on the same
 * object. Execute chooses the server to read from, which is the -rc secondary or the local host,
 * and loads the repository text through an RCObject. It then hands that text to rcdisplay.
 * rcdisplay walks Instance, Databases, Database and Snapshot elements, filtered by instance and
 * database, and feeds rows and column widths into a DisplayData, whose Display prints the result.
 */
using rmsql.Helper;
using System;
using System.Collections.Generic;
using System.Xml;
using vcdbaPSlib;

namespace rmsql.Commands
{
    class Display : ICmd
    {
        /// <summary>
        /// Flag table shared by all instances, filled once by the static constructor and passed to
        /// OptionProperties.ValidateFlags in Validate.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags;

        private string virtualserver = "";
        /// <summary>
        /// Defaults to "(local)", so without -i only a repository instance whose name equals
        /// "(local)", ignoring case, is matched in rcdisplay.
        /// </summary>
        private string instance = "(local)";
        private string database = "";
        private string timestamp = "";
        /// <summary>
        /// Set only when -rc is given; it switches Execute to read the repository from
        /// secondaryserver instead of the local host.
        /// </summary>
        private bool DisasterRecovery = false;
        private string secondaryserver;
        private string log;

        public UInt32
        Validate(string subCmd,
                 Dictionary<string, List<string>> flags)
        {
            UInt32 retCode = CliCommandErrCode.SUCCESS;
            log = RmsShared.log;
            // Any sub-command is rejected with return code 1 before the flags are looked at.
            if (!subCmd.Equals(""))
            {
                Logger.Write(log, "Error: Sub-Command [" + subCmd + "] specified. " +
                                "Sub-Commands are not supported with this command.\n", Logger.ERR_LEVEL_ERROR_UI);
                return (1);
            }
            retCode = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (retCode != CliCommandErrCode.SUCCESS)
            {
                return (retCode);
            }
            // Unlike the optional flags, -s is read with no ContainsKey check; it is the one entry
            // marked Required in _supportedFlags. It is upper-cased because it becomes part of the
            // repository file path in Execute.
            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0];
            }
            if (flags.ContainsKey("d"))
            {
                database = flags["d"][0];
            }
            if (flags.ContainsKey("t"))
            {
                timestamp = flags["t"][0];
            }
            if (flags.ContainsKey("rc"))
            {
                DisasterRecovery = true;
                secondaryserver = flags["rc"][0];
            }
            // -t and -rc are mutually exclusive: a timestamp lookup is refused when reading from a
            // secondary server, and 1 is returned.
            if (DisasterRecovery && (!timestamp.Equals("")))
            {
                 Logger.Write(log, "The combination of -rc and -t arguments is not supported.\r\n", Logger.ERR_LEVEL_INFO_UI);
                 return (1);
            }

            return CliCommandErrCode.SUCCESS;
        }

        public UInt32
        Execute(string subCmd,
                 Dictionary<string, List<string>> flags,
                 string arguments)
        {
            RCObject rco = null;
            string repositoryFile = "";
            string pRepositoryXML = "";
            string pInputServer = "";
            UInt32 errCode = CliCommandErrCode.SUCCESS;

            Logger.Write(log, "<<display function called>>", Logger.ERR_LEVEL_DEBUG);

            // The server whose data path holds the repository: the -rc argument as given, or this
            // machine's host name upper-cased.
            if (DisasterRecovery)
            {
                pInputServer = secondaryserver;
            }
            else
            {
                pInputServer = System.Net.Dns.GetHostName().ToUpper();
            }
            Logger.Write(log, "Target Server " + pInputServer, Logger.ERR_LEVEL_DEBUG);

            // A failing server check ends the command with that error code before any RCObject is
            // created.
            errCode = RmsShared.ValidateServer(pInputServer);
            if (errCode != CliCommandErrCode.SUCCESS)
            {
                return errCode;
            }
            RmsShared.CreateRCObject(pInputServer, ref rco);

            // The path joins the data path, a folder named after the virtual server, and a file
            // named after it plus RmsShared.rcrepository. For example, with virtualserver "SRV1"
            // it ends in "SRV1\SRV1_" followed by that suffix.
            repositoryFile = rco.getDataPath() + virtualserver + "\\" + virtualserver + "_" + RmsShared.rcrepository;
            Logger.Write(log, "reading repository from: " + repositoryFile, Logger.ERR_LEVEL_DEBUG);
            pRepositoryXML = rco.GetXMLPlain(repositoryFile);
            // An empty or missing repository is not an error: the message is logged and the
            // command still reports success.
            if (pRepositoryXML == null || pRepositoryXML.Equals(""))
            {
                Logger.Write(log, "No Virtual Copies found.", Logger.ERR_LEVEL_ERROR);
                return CliCommandErrCode.SUCCESS;
            }
            
            // An empty timestamp is passed as null, and that is the signal that makes rcdisplay
            // choose table mode rather than single-copy detail mode.
            if (!timestamp.Equals(""))
            {
                rcdisplay(pRepositoryXML, virtualserver, database, instance, log, timestamp);
            }
            else
            {
                rcdisplay(pRepositoryXML, virtualserver, database, instance, log, null);
            }
            return 0;
        }

        /// <summary>
        /// walk through in the snapshots node and get vc information
        /// </summary>
        /// <param name="snapshotsNode">
        /// snapshots node in the xml file
        /// </param>
        /// <param name="server">
        /// sql server
        /// </param>
        /// <param name="database">
        /// database name
        /// </param>
        private static void IterateSnapshotsNode(XmlNode snapshotsNode, DisplayData displayData, string server, string instance, string database, string log)
        {
            // Nodes with any other name are ignored, so callers may pass whatever sibling node
            // they hold.
            if (snapshotsNode.Name.Equals("Snapshots"))
            {
                XmlNode snapshotNode;
                if ((snapshotNode = snapshotsNode.FirstChild) != null)
                {
                    do
                    {
                        // Only children named "Snapshot" produce a row; other children are
                        // skipped.
                        if (snapshotNode.Name.Equals("Snapshot"))
                        {
                            string timestamp = snapshotNode.FirstChild.FirstChild.Value;
                            XmlNode snapshotValueNode = snapshotNode.FirstChild;

                            string snapVV = "";
                            string rvv = "";
                            string mountPoint = "";
                            string vcTimestamp = "";
                            // Defaults used when a Snapshot has no Exposure child: the status
                            // stays "Available" and mountPoint stays empty, which DisplayTimestamp
                            // uses to omit the Exposure line.
                            string mStatus = "Available";
                            string expirationTime = "";

                            // Each child of the Snapshot is matched by element name, so their
                            // order does not matter and unknown elements are ignored. Each matched
                            // element is read through its FirstChild, so it must have text
                            // content.
                            do
                            {
                                if (snapshotValueNode.Name.Equals("VCTimestamp"))
                                {
                                    vcTimestamp = snapshotValueNode.FirstChild.Value;
                                }
                                else if (snapshotValueNode.Name.Equals("RCvv"))
                                {
                                    rvv = snapshotValueNode.FirstChild.Value;
                                }
                                else if (snapshotValueNode.Name.Equals("RCsnapshotvv"))
                                {
                                    snapVV = snapshotValueNode.FirstChild.Value;
                                }
                                else if (snapshotValueNode.Name.Equals("ExpirationTime"))
                                {
                                    expirationTime = snapshotValueNode.FirstChild.Value;
                                    // An expiration of "0" is shown as "--" in both the table and
                                    // the detail view.
                                    if (expirationTime.Equals("0"))
                                    {
                                        expirationTime = "--";
                                    }
                                }
                                else if (snapshotValueNode.Name.Equals("Exposure"))
                                {
                                    mStatus = snapshotValueNode.FirstChild.Value;
                                    // For example, an Exposure with text "Mounted" and MountPoint
                                    // "E:\vc1" gives mStatus "Mounted" and mountPoint "Mounted
                                    // [E:\vc1]". The MountPoint attribute must be present on every
                                    // Exposure element.
                                    mountPoint = mStatus + " [" + snapshotValueNode.Attributes["MountPoint"].InnerText + "]";
                                }

                            } while ((snapshotValueNode = snapshotValueNode.NextSibling) != null);
                            
                            // The server and instance recorded for each row are the values passed
                            // in (the -s and -i arguments), not names read from this part of the
                            // XML.
                            displayData.Add(vcTimestamp, server, instance, database, mStatus, rvv, snapVV, mountPoint, expirationTime);
                            // Column widths only ever grow, so the widest timestamp and status
                            // seen across all rows set the table layout.
                            displayData.UpdateMaxTimestampLength(vcTimestamp.Length);
                            displayData.UpdateMaxMountedStatus(mStatus.Length);

                            //reset the mountedStatus to available:
                            mStatus = "Available";
                        }
                    }
                    while ((snapshotNode = snapshotNode.NextSibling) != null);
                }
            }
        }


        /// <summary>
        /// iterate the instance node under the snapshot node of the repository.
        /// </summary>
        /// <param name="instanceNode">
        /// instance node
        /// </param>
        /// <param name="server">
        /// sql server
        /// </param>
        /// <param name="dbname">
        /// database name
        /// </param>
        private static void IterateInstanceNode(XmlNode instanceNode, string server, string inst, string dbname, string log,
            DisplayData displayData)
        {
            XmlNode dbNode2, snapshotNode;
            string dbName = "";
            // Advancing before the first test skips the node passed in, which rcdisplay takes as
            // the instance's name element, and visits only the siblings after it.
            while ((instanceNode = instanceNode.NextSibling) != null)
            {
                if (instanceNode.Name.Equals("Databases"))
                {
                    if ((dbNode2 = instanceNode.FirstChild) != null)
                    {
                        do
                        {
                            Logger.Write(log, "starting at database level search", Logger.ERR_LEVEL_DEBUG);
                            if (dbNode2.Name.Equals("Database"))
                            {
                                // A Database's first child holds its name as text, and its second
                                // child is taken as its Snapshots node.
                                dbName = dbNode2.FirstChild.FirstChild.Value;
                                // The database filter ignores case, and an empty dbname matches
                                // every database. For example, "-d Sales" matches a repository
                                // entry "SALES". A database with no second child is skipped.
                                if ((dbname.Equals("") || dbname.ToLower().Equals(dbName.ToLower())) &&
                                    ((snapshotNode = dbNode2.FirstChild.NextSibling) != null))
                                {
                                    // Only databases that pass the filter widen the Database
                                    // column.
                                    displayData.UpdateMaxDbLength(dbName.Length);
                                    IterateSnapshotsNode(snapshotNode, displayData, server, inst, dbName, log);
                                }
                            }
                        }
                        while ((dbNode2 = dbNode2.NextSibling) != null);
                    }
                }
                else if (instanceNode.Name.Equals("Snapshots"))
                {
                    // Instance-level snapshots are listed only when no database name is given.
                    if(dbname.Equals(""))
                    {
                        // Instance-level snapshots get the database label "All", which shows in
                        // the table's Database column.
                        IterateSnapshotsNode(instanceNode, displayData, server, inst, "All", log);
                    }
                }
            }
        }

        /// <summary>
        /// display the detail information of the virtual copy
        /// </summary>
        /// <param name="xmlcontent">
        /// content of the repository
        /// </param>
        /// <param name="server">
        /// sql server name
        /// </param>
        /// <param name="dbname">
        /// database name
        /// </param>
        private static void rcdisplay(string xmlcontent, string server, string dbname, string inst, string log, string timestampT)
        {
            XmlDocument xmldoc = new XmlDocument();
            string instanceName = "";
            // LoadXml throws on text that is not well-formed XML; nothing here catches it, so the
            // exception reaches Execute's caller.
            xmldoc.LoadXml(xmlcontent);

            bool isDefaultInstance = false;

            // An instance of "" or "(local)" marks the default instance.
            if ((inst.Equals("")) || (inst.Equals("(local)")))
            {
                isDefaultInstance = true;
            }

            DisplayData displayData = new DisplayData();
            // The server column is sized from the -s value alone, because every row carries that
            // same value.
            displayData.UpdateMaxServerName(server.Length);
            
            // A non-null timestamp prints a detail header at once and switches DisplayData into
            // single-copy mode before any rows are collected.
            if (timestampT != null)
            {
                Logger.Write(log, "\n\n- Virtual Copy [" + timestampT + "] information\r\n", Logger.ERR_LEVEL_INFO_UI);
                Logger.Write(log, "    ------------------------------------------------------------\r\n", Logger.ERR_LEVEL_INFO_UI);
                displayData.SetDisplayTimestamp(timestampT);
            }

            // GetElementsByTagName finds Instance elements at any depth, in document order.
            XmlNodeList instanceNodeList = xmldoc.GetElementsByTagName("Instance");
            Logger.Write(log, "the instances no is:" + instanceNodeList.Count, Logger.ERR_LEVEL_DEBUG);
            for (int instanceNo = 0; instanceNo < instanceNodeList.Count; instanceNo++)
            {
                XmlNode instanceNode;
                // The first child of each Instance element is expected to hold the instance name
                // as its text. That same node is the starting point for the sibling walk in
                // IterateInstanceNode.
                instanceNode = instanceNodeList.Item(instanceNo).FirstChild;
                Logger.Write(log, instanceNode.Name, Logger.ERR_LEVEL_DEBUG);
                instanceName = instanceNode.FirstChild.Value;
                Logger.Write(log, "instance is " + instanceName, Logger.ERR_LEVEL_DEBUG);
                // The instance column is widened by every Instance in the repository, including
                // ones that do not match the filter below.
                displayData.UpdateMaxInstanceName(instanceName.Length);

                // display Vcs on the given instance or Vcs from all instances
                if (isDefaultInstance &&
                    instanceName.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    IterateInstanceNode(instanceNode, server, inst, dbname, log, displayData);
                }
                else if (instanceName.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    IterateInstanceNode(instanceNode, server, inst, dbname, log, displayData);
                }
            }

            // Called once, after all matching instances are walked, because DisplayAll pads with
            // the final maximum widths.
            displayData.Display(log);
        }

        public void
        Usage()
        {
            Console.WriteLine("\nUsage:");
            Console.WriteLine("      RMSql display -s <SQL Server> [-i <SQL instance>] [-d <database>] [-t <timestamp>] [-rc <target server>]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.");
            Console.WriteLine("                          Optional: Use MSSQLSERVER as default if not specified");
            Console.WriteLine("      -d database         Optional: The database of the virtual copy record.");
            Console.WriteLine("      -t timestamp        Optional: The detail information of individual virtual copy existed on local InServ.");
            Console.WriteLine("                          Display individual virtual copy from secondary site is not supported.");
            Console.WriteLine("      -rc target server   Optional: For the Remote Copy Service, a server located at the secondary site");
            Console.WriteLine("                          with Recovery Manager SQL installed must be provided. ");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will display the virtual copies of server1 ");
            Console.WriteLine("              RMSql display -s server1 ");
            Console.WriteLine("\n      Use quotes (\"\") where spaces are included.");
        }

        /// <summary>
        /// Declares -s as the only required flag; every flag takes exactly one argument, including
        /// -rc, whose argument becomes the secondary server.
        /// </summary>
        static Display()
        {
            _supportedFlags = new Dictionary<string, OptionProperties>()
            {
                {"s", new OptionProperties{ArgCount = 1, Required = true}},
                {"i", new OptionProperties{ArgCount = 1, Required = false}},
                {"d", new OptionProperties{ArgCount = 1, Required = false}},
                {"t", new OptionProperties{ArgCount = 1, Required = false}},
                {"rc", new OptionProperties{ArgCount = 1, Required = false}}
            };

        }

        /// <summary>
        /// used to collect and display the VCs on a given SQL instance
        /// </summary>
        private class DisplayData
        {
            /// <summary>
            /// One row of output. Every field is set by the constructor, and the table and detail
            /// views read those fields directly.
            /// </summary>
            private class VcInfo
            {
                public string timestamp = "";
                public string serverName = "";
                public string InstanceName = "";
                public string database = "";
                public string mountedStatus = "";
                public string expirationTime = "";
                public string OriginalVolumeName = "";
                public string Snapshotvv = "";
                public string mountPoint = "";
                public VcInfo(string _timestamp, string _serverName, string _instanceName, string _database, string _mountedStatus,
                                string _OrginalVolumeName, string _Snapshotvv, string _mountPoint, string _expirationTime)
                {
                    timestamp = _timestamp;
                    serverName = _serverName;
                    InstanceName = _instanceName;
                    database = _database;
                    mountedStatus = _mountedStatus;
                    OriginalVolumeName = _OrginalVolumeName;
                    Snapshotvv = _Snapshotvv;
                    mountPoint = _mountPoint;
                    expirationTime = _expirationTime;
                }
            }

            /// <summary>
            /// VcInfo does not override equality, so every Add stores a new entry, even for
            /// identical values. Rows print in the set's enumeration order, which HashSet does not
            /// guarantee to match the order they were added.
            /// </summary>
            private HashSet<VcInfo> displayData;
       
            /// <summary>
            /// length of long name of database
            /// </summary>
            int nMaxDbLength = "Timestamp".Length;        // set the minimum length
            
            /// <summary>
            /// length of long name of sql server
            /// </summary>
            int nMaxServerName = "SQL Server".Length;  // set the minimum length of the sql server parameter given.

            /// <summary>
            /// length of long name of sql instance
            /// </summary>
            int nMaxInstanceName = "SQL Instance".Length;  // set the minimum length for the instance parameter given.

            /// <summary>
            /// length of the timestamp
            /// </summary>
            int nMaxTimestampLength = "Database".Length;     // set the minimum length

            /// <summary>
            /// length of mounted status
            /// </summary>
            int nMaxMountedStatus = "Mounted Status".Length;

            /// <summary>
            /// No update method exists for this width, so it stays at the header length of 15,
            /// which becomes 16 when printed.
            /// </summary>
            int nMaxExpirationTime = "Expiration Time".Length;

            public DisplayData()
            {
                displayData = new HashSet<VcInfo>();
            }

            public void Add(string _timestamp, string _serverName, string _instanceName, string _database, string _mountedStatus,
                                string _OriginalVolumeName, string _Snapshotvv, string _mountPoint, string _expirationTime)
            {
                VcInfo vc = new VcInfo(_timestamp, _serverName, _instanceName, _database, _mountedStatus, _OriginalVolumeName, _Snapshotvv, _mountPoint, _expirationTime);
                displayData.Add(vc);
            }

            /// <summary>
            /// display the vc information as a table.
            /// </summary>
            private void DisplayAll(string log)
            {
                // An empty result prints a message in place of the table, so no header is shown
                // when nothing matched.
                if (displayData.Count == 0)
                {
                    Logger.Write(log, "\nNo virtual copy found\r\n\r\n", Logger.ERR_LEVEL_INFO_UI);
                    return;
                }

                // The increment mutates the fields, so calling DisplayAll a second time would
                // widen every column again. rcdisplay calls Display only once.
                this.nMaxTimestampLength = this.nMaxTimestampLength + 1;
                this.nMaxServerName = this.nMaxServerName + 1;
                this.nMaxInstanceName = this.nMaxInstanceName + 1;
                this.nMaxDbLength = this.nMaxDbLength + 1;
                this.nMaxMountedStatus = this.nMaxMountedStatus + 1;
                this.nMaxExpirationTime = this.nMaxExpirationTime + 1;

                string titlename = "";

                // Builds left-aligned composite format items. For example, a timestamp width of 19
                // becomes 20 and yields "{0,-20}". Values longer than their width are not cut off;
                // they push the later columns to the right.
                string StrFormat = "{0,-" + this.nMaxTimestampLength + "}" +
                                     "{1,-" + this.nMaxServerName + "}" +
                                     "{2,-" + this.nMaxInstanceName + "}" +
                                     "{3,-" + this.nMaxDbLength + "}" +
                                     "{4,-" + this.nMaxMountedStatus + "}" +
                                     "{5,-" + this.nMaxExpirationTime + "}" + "\r\n";

                Logger.Write(log, "\n", Logger.ERR_LEVEL_INFO_UI); // just for format adjustment.

                titlename = string.Format(StrFormat, "Timestamp", "SQL Server", "SQL Instance", "Database", "Mounted Status", "Expiration Time");
                Logger.Write(log, titlename, Logger.ERR_LEVEL_INFO_UI);

                // display the underline.

                titlename = string.Format(StrFormat, "---------", "----------", "------------", "--------",
                                                        "--------------", "---------------");
                Logger.Write(log, titlename, Logger.ERR_LEVEL_INFO_UI);

                foreach (VcInfo vc in this.displayData)
                {
                    titlename = string.Format(StrFormat, vc.timestamp, vc.serverName, vc.InstanceName, vc.database,
                                                        vc.mountedStatus, vc.expirationTime);
                    Logger.Write(log, titlename, Logger.ERR_LEVEL_INFO_UI);
                }
                Logger.Write(log, "\n", Logger.ERR_LEVEL_INFO_UI);
                // Chooses singular or plural wording from the row count, which is at least 1 here.
                if (displayData.Count == 1)
                {
                    Logger.Write(log, "There is " + displayData.Count + " virtual copy found\r\n\r\n", Logger.ERR_LEVEL_INFO_UI);
                }
                else
                {
                    Logger.Write(log, "There are " + displayData.Count + " virtual copies found\r\n\r\n", Logger.ERR_LEVEL_INFO_UI);
                }
            }

            /// <summary>
            /// display the details of the virtual copy with the requested timestamp
            /// </summary>
            /// <param name="log">
            /// log file
            /// </param>
            private void DisplayTimestamp(string log)
            {
                bool found = false;
                foreach (VcInfo vc in this.displayData)
                {
                    // The match is exact and case-sensitive against the VCTimestamp value. Every
                    // matching row is printed, so duplicate timestamps produce repeated blocks.
                    if (vc.timestamp.Equals(this.timestampDisplay))
                    {
                        Logger.Write(log, "\n    - OriginalVolumeName: " + vc.OriginalVolumeName, Logger.ERR_LEVEL_INFO_UI);
                        Logger.Write(log, "\n    - Snapshot: " + vc.Snapshotvv, Logger.ERR_LEVEL_INFO_UI);
                        Logger.Write(log, "\n    - ExpirationTime: " + vc.expirationTime, Logger.ERR_LEVEL_INFO_UI);
                        Logger.Write(log, "\n    - VCTimestamp: " + vc.timestamp, Logger.ERR_LEVEL_INFO_UI);
                        if (!vc.mountPoint.Equals(""))
                        {
                            Logger.Write(log, "\n    - Exposure: " + vc.mountPoint, Logger.ERR_LEVEL_INFO_UI);
                        }

                        found = true;
                        Logger.Write(log, "\n    ------------------------------------------------------------\r\n", Logger.ERR_LEVEL_INFO_UI);
                    }
                }

                // The not-found message is the only output of detail mode when no row has the
                // requested timestamp.
                if (!found)
                {
                    Logger.Write(log, "\n\n[" + this.timestampDisplay + "] is NOT found in the repository\r\n\r\n", Logger.ERR_LEVEL_INFO_UI);
                }
                Logger.Write(log, "\n display -t completes\r\n", Logger.ERR_LEVEL_DEBUG);
            }
         

            public void Display(string log)
            {
                // The mode was fixed by SetDisplayTimestamp during collection; without that call
                // the table is printed.
                if (isTimestampDisplay)
                {
                    DisplayTimestamp(log);
                }
                else
                {
                    DisplayAll(log);
                }
            }


            // update the length to be displayed
            public void UpdateMaxDbLength(int dbLength)
            {
                // Keeps the larger value; a shorter name never shrinks the column.
                if (dbLength > this.nMaxDbLength)
                {
                    nMaxDbLength = dbLength;
                }
            }

            // update the length to be displayed
            public void UpdateMaxServerName(int serverNameLength)
            {
                if (serverNameLength > this.nMaxServerName)
                {
                    this.nMaxServerName = serverNameLength;
                }
            }

            // update the length to be displayed
            public void UpdateMaxInstanceName(int InstanceNameLength)
            {
                if (InstanceNameLength > this.nMaxInstanceName)
                {
                    this.nMaxInstanceName = InstanceNameLength;
                }
            }

            // update the length to be displayed
            public void UpdateMaxTimestampLength(int timestampLength)
            {
                if (timestampLength > this.nMaxTimestampLength)
                {
                    nMaxTimestampLength = timestampLength;
                }
            }

            // update the length to be displayed
            public void UpdateMaxMountedStatus(int mountedStatusLength)
            {
                if (mountedStatusLength > this.nMaxMountedStatus)
                {
                    nMaxMountedStatus = mountedStatusLength;
                }
            }


            private bool isTimestampDisplay;

            private string timestampDisplay;

            /// <summary>
            /// Must be called before Display, and setting it cannot be undone on this object.
            /// </summary>
            public void SetDisplayTimestamp(string _timestamp)
            {
                this.isTimestampDisplay = true;
                this.timestampDisplay = _timestamp;
            }
        }
    }
}
