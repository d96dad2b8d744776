/*
 * Keeps the agent's virtual copies: it snapshots the storage volumes that hold SQL Server database
 * files, mounts and unmounts those snapshots, and records everything in XML files under the
 * DataFilePath registry folder. CreateVirtualCopy writes snapshot info, writer and backup
 * documents to SRV\XMLDoc\. Mount, unmount and clean read that snapshot info to find the volumes,
 * while UpdateCreate reads the copy under XMLDoc\reserve\ when no rcgroup is given. The repository
 * methods load SRV_RCSQLServerRepository.xml whole, change one Snapshot record and save it again.
 * The restore and backup methods need the Exposure element that UpdateMountUnmount writes, and use
 * the writer document to rebuild each file's path under the mount point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using RM.InFormCLI;
using RM.Utils;

namespace vcdbaPSlib
{
    /// <summary>
    /// The agent's virtual copy operations and the repositories it keeps under its DataFilePath.
    /// A copy of server SRV made at timestamp T is recorded in SRV\SRV_RCSQLServerRepository.xml;
    /// its snapshot info, writer and backup documents live in SRV\XMLDoc\ (reserve\ on the
    /// repository host).
    /// </summary>
    [Serializable]
    public class RmSqlObject : MarshalByRefObject
    {
        /// <summary>
        /// Only a suffix: RepositoryFile puts the upper-case server name in front, giving
        /// SRV\SRV_RCSQLServerRepository.xml.
        /// </summary>
        private const string RcRepository = "RCSQLServerRepository.xml";
        private const string NbuRepository = "SQLNBUBackupRepository.xml";
        /// <summary>
        /// Each instance logs to LogFilePath + "_rmsql_obj.log"; when the registry value is
        /// missing, the null joins as empty text and only the suffix is left.
        /// </summary>
        private string _log;

        public RmSqlObject()
        {
            _log = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "LogFilePath", null) + "_rmsql_obj.log";
        }

        #region paths and documents

        /// <summary>
        /// Read from the registry on every access, so the DataFilePath that MoveRepository writes
        /// applies to later calls at once. Paths are joined directly onto it, so it must end with a
        /// separator, as MoveRepository's value does.
        /// </summary>
        private static string DataPath
        {
            get { return (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", ""); }
        }

        private static string ServerFolder(string server)
        {
            // Upper-cases the server name: "srv1" gives DataPath + "SRV1\", so records of one
            // server land in one folder whatever case callers use.
            return DataPath + server.ToUpper() + "\\";
        }

        private static string RepositoryFile(string server, string name)
        {
            // For example ("srv1", RcRepository) gives DataPath +
            // "SRV1\SRV1_RCSQLServerRepository.xml".
            return ServerFolder(server) + server.ToUpper() + "_" + name;
        }

        private static string InstanceName(string instance)
        {
            // The default instance is stored as "(local)", so "" and "(local)" find the same
            // Instance element.
            return instance == "" ? "(local)" : instance;
        }

        private static XmlDocument LoadOrCreate(string path, string rootName)
        {
            // A missing file gives an in-memory document with only the root; nothing reaches disk
            // until Save.
            XmlDocument doc = new XmlDocument();
            if (File.Exists(path))
                doc.Load(path);
            else
                doc.AppendChild(doc.CreateElement(rootName));
            return doc;
        }

        private static void Save(XmlDocument doc, string path)
        {
            // Creates any missing folders first, so the first save for a new server or XMLDoc
            // folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }

        private static XmlElement Child(XmlNode parent, string name, bool create)
        {
            // Takes the first child of that name; with create it appends an empty one when none
            // exists, and without create it may return null.
            XmlElement e = parent.SelectSingleNode(name) as XmlElement;
            if (e == null && create)
                e = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            return e;
        }

        private static XmlElement TextElement(XmlDocument doc, string name, string value)
        {
            XmlElement e = doc.CreateElement(name);
            e.InnerText = value;
            return e;
        }

        /// <summary>
        /// The element that holds the records of one level: the Instance element for an instance
        /// level copy, else the Database element.
        /// </summary>
        private static XmlElement Level(XmlDocument doc, string instance, string database, bool create)
        {
            // Matches on the element's first child, compared case-insensitively, so "inst1" finds
            // "INST1". This depends on InstanceName being written first, as the lines below do.
            XmlElement inst = doc.DocumentElement.SelectNodes("Instance").Cast<XmlElement>()
                .FirstOrDefault(e => String.Compare(e.FirstChild.InnerText, InstanceName(instance), true) == 0);
            if (inst == null)
            {
                if (!create)
                    return null;
                inst = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("Instance"));
                inst.AppendChild(TextElement(doc, "InstanceName", InstanceName(instance)));
            }
            if (database == "")
                return inst;
            // Without create, a missing Databases or Database element makes the method return null
            // rather than add one.
            XmlElement dbs = Child(inst, "Databases", create);
            if (dbs == null)
                return null;
            XmlElement db = dbs.SelectNodes("Database").Cast<XmlElement>()
                .FirstOrDefault(e => String.Compare(e.FirstChild.InnerText, database, true) == 0);
            if (db == null && create)
            {
                db = (XmlElement)dbs.AppendChild(doc.CreateElement("Database"));
                db.AppendChild(TextElement(doc, "DatabaseName", database));
            }
            return db;
        }

        private static XmlElement FindCopy(XmlDocument doc, string timestamp)
        {
            // Searches Snapshot elements at every level and returns the first whose VCTimestamp
            // equals the timestamp exactly. Since timestamps change each second, there is one
            // record per copy.
            return doc.SelectNodes("//Snapshot").Cast<XmlElement>()
                .FirstOrDefault(e => e.SelectSingleNode("VCTimestamp").InnerText == timestamp);
        }

        private static List<string> VVList(XmlElement copy, string name)
        {
            XmlNode n = copy.SelectSingleNode(name);
            // Volume names are stored space-separated; "A B  C" gives A, B, C, and a missing
            // element gives an empty list.
            return n == null ? new List<string>() : n.InnerText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Reads the base, read-only and read-write volume lists of a snapshot info document.
        /// </summary>
        private static void ReadSnapshotInfo(string path, List<string> bases, List<string> ros, List<string> rws)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // The three lists stay parallel: index i of each belongs to one VV element, and an
            // absent attribute adds "".
            foreach (XmlElement vv in doc.SelectNodes("//Snapshotinfo/SnapshotSet/VV"))
            {
                bases.Add(vv.GetAttribute("Base"));
                ros.Add(vv.GetAttribute("RO"));
                rws.Add(vv.GetAttribute("RW"));
            }
        }

        private static void Check(uint result, string what)
        {
            // Any non-zero result from an array call becomes an RmException with code
            // SQL_CLI_LAYER | 2, so the calling method stops at the first failed step.
            if (result != 0)
                throw new RmException(what + " failed on the InServ storage system", CliErrCode.SQL_CLI_LAYER | 2);
        }

        #endregion

        #region virtual copies

        /// <summary>
        /// Snapshots the volumes holding the instance's databases (or the one named) and writes the
        /// snapshot info, writer and backup documents under the data path's XMLDoc folder.
        /// </summary>
        public uint CreateVirtualCopy(string server, string instance, string database, string sqlNetworkName,
            bool disasterRecovery, bool copyBackup, ref string timestamp)
        {
            // Twelve digits down to the second. Two copies in the same second would get the same
            // volume and document names and FindCopy would see only one, which is why the tests
            // wait between copies.
            timestamp = DateTime.Now.ToString("MMddyyHHmmss");
            // "" and "(local)" connect to the default instance by server name; any other instance
            // connects as server\instance.
            string sqlServer = (instance == "" || instance == "(local)") ? server : server + "\\" + instance;
            Logger.Write(_log, "CreateVirtualCopy " + sqlServer + " database [" + database + "] timestamp " + timestamp);
            Server srv = new Server(sqlServer);

            XmlDocument writer = new XmlDocument();
            XmlElement writerRoot = (XmlElement)writer.AppendChild(writer.CreateElement("Writer"));
            XmlDocument backup = new XmlDocument();
            XmlElement backupRoot = (XmlElement)backup.AppendChild(backup.CreateElement("BackupDoc"));
            backupRoot.SetAttribute("Server", server.ToUpper());
            backupRoot.SetAttribute("Instance", InstanceName(instance));
            backupRoot.SetAttribute("Timestamp", timestamp);
            backupRoot.SetAttribute("CopyOnly", copyBackup.ToString());
            backupRoot.SetAttribute("DisasterRecovery", disasterRecovery.ToString());
            List<string> bases = new List<string>();

            foreach (Database db in srv.Databases)
            {
                // With a database name, only that database (any case) is copied; without one,
                // every user database is, and system databases and database snapshots are skipped.
                if (database != "" ? String.Compare(db.Name, database, true) != 0 : (db.IsSystemObject || db.IsDatabaseSnapshot))
                    continue;
                XmlElement wdb = (XmlElement)writerRoot.AppendChild(writer.CreateElement("Database"));
                wdb.SetAttribute("Name", db.Name);
                XmlElement bdb = (XmlElement)backupRoot.AppendChild(backup.CreateElement("Database"));
                bdb.SetAttribute("Name", db.Name);
                List<string> files = new List<string>();
                // Takes every data file of every filegroup, then the log files, so each volume
                // holding any part of the database is snapshotted.
                foreach (FileGroup fg in db.FileGroups)
                    foreach (DataFile df in fg.Files)
                        files.Add(df.FileName);
                foreach (LogFile lf in db.LogFiles)
                    files.Add(lf.FileName);
                foreach (string file in files)
                {
                    string vv = "";
                    // Every file must lie on a storage virtual volume. One that does not stops the
                    // copy before any snapshot is made or any document saved.
                    if (InFormCliNet.GetVVOfFile(file, ref vv) != 0)
                        throw new RmException("The file [" + file + "] of database [" + db.Name + "] is not on an InServ virtual volume", CliErrCode.SQL_CLI_LAYER | 3);
                    XmlElement f = (XmlElement)wdb.AppendChild(writer.CreateElement("File"));
                    f.SetAttribute("Path", file);
                    f.SetAttribute("VV", vv);
                    // The file's path below its volume folder: with a volume folder X\VV1 and file
                    // X\VV1\MSSQL\db1.mdf this is MSSQL\db1.mdf. CopyFiles later joins it onto
                    // mountPoint\VV1.
                    f.SetAttribute("RelativePath", Path.GetFullPath(file).Substring(Path.GetFullPath(InFormCliNet.VVFolder(vv)).Length).TrimStart('/', '\\'));
                    // A volume holding several files is listed once; the order of first use sets
                    // index i for the ro and rw names.
                    if (!bases.Contains(vv))
                        bases.Add(vv);
                }
            }
            if (bases.Count == 0)
                throw new RmException("No database to copy was found on [" + sqlServer + "]", CliErrCode.SQL_CLI_LAYER | 3);

            ArrayList baseList = new ArrayList(bases);
            // A ref parameter cannot be used inside a lambda, so the timestamp is copied to a
            // local first.
            string ts = timestamp;
            // For example VV_SQL1 and timestamp T give VV_SQL1_ro_T and VV_SQL1_rw_T.
            ArrayList roList = new ArrayList(bases.Select(b => b + "_ro_" + ts).ToArray());
            ArrayList rwList = new ArrayList(bases.Select(b => b + "_rw_" + ts).ToArray());
            // The read-only set is taken from the base volumes and the read-write set from the
            // read-only one, so this order is needed; a failure throws before any document is
            // written.
            Check(InFormCliNet.CreateGroupSv(baseList, roList, true), "Read-only snapshot");
            Check(InFormCliNet.CreateGroupSv(roList, rwList, false), "Read-write snapshot");

            string xmlDoc = ServerFolder(server) + "XMLDoc\\";
            string backupDoc = xmlDoc + server.ToUpper() + "_" + timestamp + ".xml";
            string writerDoc = xmlDoc + server.ToUpper() + "_writer_" + timestamp + ".xml";
            Save(backup, backupDoc);
            Save(writer, writerDoc);

            // Written last, after the array snapshots and the other two documents. It records
            // their paths and one VV element per base volume with its ro and rw names.
            XmlDocument info = new XmlDocument();
            XmlElement set = (XmlElement)info.AppendChild(info.CreateElement("Snapshotinfo")).AppendChild(info.CreateElement("SnapshotSet"));
            set.AppendChild(TextElement(info, "Timestamp", timestamp));
            set.AppendChild(TextElement(info, "BackupDocHome", backupDoc));
            set.AppendChild(TextElement(info, "WriterDocHome", writerDoc));
            for (int i = 0; i < bases.Count; i++)
            {
                XmlElement vv = (XmlElement)set.AppendChild(info.CreateElement("VV"));
                vv.SetAttribute("Base", bases[i]);
                vv.SetAttribute("RO", (string)roList[i]);
                vv.SetAttribute("RW", (string)rwList[i]);
            }
            Save(info, xmlDoc + timestamp + "_snapshotinfo.xml");
            return 0;
        }

        private string SnapshotInfoPath(string server, string timestamp)
        {
            // Points at XMLDoc\, not XMLDoc\reserve\ where UpdateCreate and RemoveVirtualCopy
            // look.
            return ServerFolder(server) + "XMLDoc\\" + timestamp + "_snapshotinfo.xml";
        }

        /// <summary>
        /// Makes a read-write snapshot of each of the copy's read-only volumes and exports it to the
        /// host under the mount point, one folder per base volume.
        /// </summary>
        public uint MountVirtualCopy(string server, string instance, string database, string host, string timestamp,
            string mountPoint, bool readWrite)
        {
            List<string> bases = new List<string>(), ros = new List<string>(), rws = new List<string>();
            ReadSnapshotInfo(SnapshotInfoPath(server, timestamp), bases, ros, rws);
            if (mountPoint == "")
                mountPoint = Environment.GetEnvironmentVariable("SystemDrive") + "\\zentetraSnapshot\\" + timestamp;
            Logger.Write(_log, "MountVirtualCopy " + timestamp + " on " + host + " at " + mountPoint);
            // The last argument passed is the negation of readWrite.
            Check(InFormCliNet.CreateGroupSv(new ArrayList(ros), new ArrayList(rws), !readWrite), "Read-write snapshot");
            for (int i = 0; i < rws.Count; i++)
                Check(InFormCliNet.ExportVV(rws[i], host, mountPoint + "\\" + bases[i]), "Export of [" + rws[i] + "]");
            return 0;
        }

        /// <summary>
        /// Unexports and removes the read-write snapshots that the mount made.
        /// </summary>
        public uint UnmountVirtualCopy(string server, string instance, string database, string host, string timestamp)
        {
            List<string> bases = new List<string>(), ros = new List<string>(), rws = new List<string>();
            ReadSnapshotInfo(SnapshotInfoPath(server, timestamp), bases, ros, rws);
            Logger.Write(_log, "UnmountVirtualCopy " + timestamp + " from " + host);
            foreach (string rw in rws)
            {
                // Each volume is unexported before it is removed; a failed step throws and leaves
                // the later volumes as they are.
                Check(InFormCliNet.UnexportVV(rw), "Unexport of [" + rw + "]");
                Check(InFormCliNet.RemoveVV(rw), "Removal of [" + rw + "]");
            }
            return 0;
        }

        /// <summary>
        /// Removes whatever a failed mount left: exports and read-write snapshots that exist.
        /// </summary>
        public uint CleanVirtualCopy(string server, string instance, string database, string timestamp)
        {
            List<string> bases = new List<string>(), ros = new List<string>(), rws = new List<string>();
            ReadSnapshotInfo(SnapshotInfoPath(server, timestamp), bases, ros, rws);
            // Only volumes the array still lists are touched, and unexport and removal results are
            // ignored, so a half-made mount can still be cleaned up.
            ArrayList existing = InFormCliNet.ListVVs(null);
            foreach (string rw in rws.Where(existing.Contains))
            {
                InFormCliNet.UnexportVV(rw);
                InFormCliNet.RemoveVV(rw);
            }
            return 0;
        }

        /// <summary>
        /// Removes the copy's snapshot volumes that are on the array, its reserve files and its
        /// record.
        /// </summary>
        public uint RemoveVirtualCopy(string server, string instance, string database, string timestamp)
        {
            string path = RepositoryFile(server, RcRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLServerRepository");
            XmlElement copy = FindCopy(doc, timestamp);
            // The record must exist; code 1 otherwise, before anything is removed.
            if (copy == null)
                throw new RmException("No Virtual Copy found for [" + timestamp + "]", 1);
            ArrayList existing = InFormCliNet.ListVVs(null);
            // Removes only the recorded read-only volumes that are still on the array. A failure
            // throws before the files and the record are touched, so the removal can be run again.
            foreach (string vv in VVList(copy, "RCsnapshotvv").Where(existing.Contains))
                Check(InFormCliNet.RemoveVV(vv), "Removal of [" + vv + "]");
            string reserve = ServerFolder(server) + "XMLDoc\\reserve\\";
            // The snapshot info, writer and backup documents of this timestamp under reserve\; any
            // that are missing are skipped.
            foreach (string file in new[] { timestamp + "_snapshotinfo.xml", server.ToUpper() + "_writer_" + timestamp + ".xml", server.ToUpper() + "_" + timestamp + ".xml" })
            {
                if (File.Exists(reserve + file))
                    File.Delete(reserve + file);
            }
            // The record goes last, so it remains while any earlier step can still fail.
            copy.ParentNode.RemoveChild(copy);
            Save(doc, path);
            Logger.Write(_log, "RemoveVirtualCopy " + timestamp);
            return 0;
        }

        #endregion

        #region repository

        /// <summary>
        /// Adds the copy to the repository, or on a copy already there updates only the values
        /// given (non-empty).
        /// </summary>
        public uint UpdateCreate(string server, string instance, string database, string timestamp, string rcgroup,
            string expiration, string owner)
        {
            string path = RepositoryFile(server, RcRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLServerRepository");
            XmlElement copy = FindCopy(doc, timestamp);
            if (copy == null)
            {
                List<string> bases = new List<string>(), ros = new List<string>(), rws = new List<string>();
                // For a remote copy group, the bases are the group's local volumes and the
                // read-only list is every "ro" volume whose name ends in "_" + timestamp; rws
                // stays empty.
                if (rcgroup != "")
                {
                    ArrayList groupVVs = null;
                    new RemoteCopyUtilNet().GetRcGroupLocalVVs(rcgroup, ref groupVVs);
                    bases.AddRange(groupVVs.Cast<string>());
                    ros.AddRange(InFormCliNet.ListVVs("ro").Cast<string>().Where(v => v.EndsWith("_" + timestamp)));
                }
                else
                {
                    // Otherwise the volumes come from the reserve snapshot info, which must exist
                    // or Load throws.
                    ReadSnapshotInfo(ServerFolder(server) + "XMLDoc\\reserve\\" + timestamp + "_snapshotinfo.xml", bases, ros, rws);
                }
                // Creates the Instance, Databases and Database elements as needed, then adds the
                // record under their Snapshots container.
                XmlElement level = Level(doc, instance, database, true);
                XmlElement snapshots = Child(level, "Snapshots", true);
                copy = (XmlElement)snapshots.AppendChild(doc.CreateElement("Snapshot"));
                copy.AppendChild(TextElement(doc, "VCTimestamp", timestamp));
                copy.AppendChild(TextElement(doc, "RCvv", String.Join(" ", bases)));
                copy.AppendChild(TextElement(doc, "RCsnapshotvv", String.Join(" ", ros)));
                // An empty expiration is stored as "0".
                copy.AppendChild(TextElement(doc, "ExpirationTime", expiration == "" ? "0" : expiration));
                copy.AppendChild(TextElement(doc, "owner", owner));
                if (rcgroup != "")
                    copy.AppendChild(TextElement(doc, "RCgroup", rcgroup));
            }
            else
            {
                // On an existing record only non-empty arguments overwrite, so a value cannot be
                // cleared this way. A call with only an owner changes just the owner, as the owner
                // test does.
                if (expiration != "")
                    Child(copy, "ExpirationTime", true).InnerText = expiration;
                if (owner != "")
                    Child(copy, "owner", true).InnerText = owner;
                if (rcgroup != "")
                    Child(copy, "RCgroup", true).InnerText = rcgroup;
            }
            Save(doc, path);
            Logger.Write(_log, "UpdateCreate " + path + " timestamp " + timestamp);
            return 0;
        }

        /// <summary>
        /// Removes the copy's record.
        /// </summary>
        public uint UpdateClean(string server, string instance, string database, string timestamp)
        {
            string path = RepositoryFile(server, RcRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLServerRepository");
            XmlElement copy = FindCopy(doc, timestamp);
            if (copy == null)
                throw new RmException("No Virtual Copy found for [" + timestamp + "]", 1);
            // Removes only the record; volumes and reserve files stay in place.
            copy.ParentNode.RemoveChild(copy);
            Save(doc, path);
            return 0;
        }

        /// <summary>
        /// Writes the copy's Exposure, or removes it when unmounted.
        /// </summary>
        public uint UpdateMountUnmount(string server, string instance, string database, string timestamp, string host,
            string mountPoint, bool unmounted)
        {
            string path = RepositoryFile(server, RcRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLServerRepository");
            XmlElement copy = FindCopy(doc, timestamp);
            if (copy == null)
                throw new RmException("No Virtual Copy found for [" + timestamp + "]", 1);
            XmlElement exposure = Child(copy, "Exposure", false);
            // Any earlier Exposure is dropped first, so a record holds at most one.
            if (exposure != null)
                copy.RemoveChild(exposure);
            if (!unmounted)
            {
                exposure = TextElement(doc, "Exposure", "Mounted");
                // An empty mount point is recorded as the default MountVirtualCopy uses; the host
                // is stored in upper case.
                exposure.SetAttribute("MountPoint", mountPoint == "" ? Environment.GetEnvironmentVariable("SystemDrive") + "\\zentetraSnapshot\\" + timestamp : mountPoint);
                exposure.SetAttribute("Host", host.ToUpper());
                copy.AppendChild(exposure);
            }
            Save(doc, path);
            return 0;
        }

        /// <summary>
        /// Adds a backup record to the NBU repository: one Snapshots element holding VCTimestamp,
        /// Status, BackupTimestamp, BackupKeyword, Master and the included paths.
        /// </summary>
        public uint UpdateBackup(string server, string instance, string database, string timestamp, string masterServer,
            string policy)
        {
            string path = RepositoryFile(server, NbuRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLNBUBackupRepository");
            XmlElement level = Level(doc, instance, database, true);
            // Every call adds a new Snapshots element, even for a timestamp already there;
            // PostBackup updates the last such record and DeleteBackup removes the first.
            XmlElement backup = (XmlElement)level.AppendChild(doc.CreateElement("Snapshots"));
            backup.AppendChild(TextElement(doc, "VCTimestamp", timestamp));
            backup.AppendChild(TextElement(doc, "Status", "Unknown"));
            backup.AppendChild(TextElement(doc, "BackupTimestamp", DateTime.Now.ToString()));
            // The same keyword CreateBackup passes with -k and uses for the log name, so the
            // record can be traced to its run.
            backup.AppendChild(TextElement(doc, "BackupKeyword", BackupKeyword(server, instance, database, timestamp)));
            backup.AppendChild(TextElement(doc, "Master", masterServer));
            string includes = IncludeListFile(policy);
            if (includes != null && File.Exists(includes))
            {
                // Copies the policy's include list as it is now, skipping blank lines. Called
                // after CreateBackup, it records the copy files that were backed up.
                foreach (string dir in File.ReadAllLines(includes).Where(l => l.Trim() != ""))
                {
                    XmlElement include = doc.CreateElement("IncludePath");
                    include.SetAttribute("Dir", dir);
                    backup.AppendChild(include);
                }
            }
            Save(doc, path);
            return 0;
        }

        /// <summary>
        /// Removes a backup record from the NBU repository.
        /// </summary>
        public uint DeleteBackup(string server, string instance, string database, string timestamp)
        {
            string path = RepositoryFile(server, NbuRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLNBUBackupRepository");
            // The first Snapshots element that has a VCTimestamp equal to the timestamp; none
            // gives code 1.
            XmlNode backup = doc.SelectNodes("//Snapshots[VCTimestamp]").Cast<XmlNode>()
                .FirstOrDefault(n => n.SelectSingleNode("VCTimestamp").InnerText == timestamp);
            if (backup == null)
                throw new RmException("No backup record found for [" + timestamp + "]", 1);
            backup.ParentNode.RemoveChild(backup);
            Save(doc, path);
            return 0;
        }

        public uint GetRepositoryPath(string server, string instance, string database, out string path)
        {
            // The arguments are ignored; the data folder is the same for every server.
            path = DataPath;
            return 0;
        }

        /// <summary>
        /// Moves (or with retain copies) the data folder to newLocation\Data\ and points
        /// DataFilePath there.
        /// </summary>
        public uint MoveRepository(string server, string instance, string database, string newLocation, bool retain)
        {
            string from = DataPath;
            // For example "E:\Repo\" and "E:\Repo" both give "E:\Repo\Data\".
            string to = newLocation.TrimEnd('\\', '/') + "\\Data\\";
            // Full paths are compared without trailing separators and ignoring case, so
            // "c:\x\data\" matches "C:\X\Data".
            if (String.Compare(Path.GetFullPath(from).TrimEnd('/', '\\'), Path.GetFullPath(to).TrimEnd('/', '\\'), true) == 0)
                throw new RmException("The repository is already at [" + to + "]", 1);
            // A missing data folder is not an error; the new folder is made and the registry
            // pointed at it.
            if (Directory.Exists(from))
            {
                CopyTree(from, to);
                if (!retain)
                    Directory.Delete(from, true);
            }
            Directory.CreateDirectory(to);
            // The registry changes only after the copy, so a failed copy leaves DataFilePath on
            // the old folder.
            Registry.SetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", to);
            GlobalKeys.Flush();
            Logger.Write(_log, "MoveRepository from " + from + " to " + to + " retain " + retain);
            return 0;
        }

        private static void CopyTree(string from, string to)
        {
            // File names are appended directly to to, so to must end with a separator; existing
            // files are overwritten.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, to + Path.GetFileName(file), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, to + Path.GetFileName(dir) + "\\");
        }

        /// <summary>
        /// Lists the snapshot volumes recorded in the repository but missing on the array, and the
        /// read-only snapshots on the array that no record names; a list is null when empty. With
        /// removeRepositoryOnly the records whose volumes are all missing are removed.
        /// </summary>
        public uint AnalyzeRepository(string server, string instance, string database, ref ArrayList repositoryOnly,
            ref ArrayList arrayOnly, bool removeRepositoryOnly)
        {
            string path = RepositoryFile(server, RcRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLServerRepository");
            ArrayList onArray = InFormCliNet.ListVVs(null);
            List<string> recorded = new List<string>();
            List<string> missing = new List<string>();
            // ToList takes the records first, so removing some of them inside the loop does not
            // disturb the iteration.
            foreach (XmlElement copy in doc.SelectNodes("//Snapshot").Cast<XmlElement>().ToList())
            {
                List<string> vvs = VVList(copy, "RCsnapshotvv");
                recorded.AddRange(vvs);
                List<string> gone = vvs.Where(v => !onArray.Contains(v)).ToList();
                missing.AddRange(gone);
                // A record is removed only when all its volumes are gone; one with no volumes
                // counts too (0 of 0).
                if (removeRepositoryOnly && gone.Count == vvs.Count)
                    copy.ParentNode.RemoveChild(copy);
            }
            if (removeRepositoryOnly)
                Save(doc, path);
            // Read-only volumes that no record names; records removed above still count as naming
            // theirs.
            List<string> extra = InFormCliNet.ListVVs("ro").Cast<string>().Where(v => !recorded.Contains(v)).ToList();
            // Empty lists come back as null, so callers must check for null.
            repositoryOnly = missing.Count == 0 ? null : new ArrayList(missing);
            arrayOnly = extra.Count == 0 ? null : new ArrayList(extra);
            return 0;
        }

        #endregion

        #region backup and restore

        /// <summary>
        /// The backup's keyword and the name of its NetBackup progress log, for example
        /// SRV_MSSQLSERVER_db1_020405162103 for the default instance.
        /// </summary>
        private static string BackupKeyword(string server, string instance, string database, string timestamp)
        {
            // "" or "(local)" in any case becomes MSSQLSERVER; SRV, INST1, db1, T gives
            // SRV_INST1_db1_T, and an instance-level copy gives SRV_INST1__T.
            return server + "_" + (instance == "" || String.Compare(instance, "(local)", true) == 0 ? "MSSQLSERVER" : instance) + "_" + database + "_" + timestamp;
        }

        /// <summary>
        /// The policy's include list; null when NetBackup is not installed.
        /// </summary>
        private static string IncludeListFile(string policy)
        {
            SQLObject sqlObject = new SQLObject();
            // A null model means not installed. A model containing "Client" gives <includes
            // folder><policy>.inc; any other gives <includes folder><policy>\includes.
            string model = sqlObject.isNBUinstalled();
            if (model == null)
                return null;
            return sqlObject.getNBUincludesFile() + policy + (model.Contains("Client") ? ".inc" : "\\includes");
        }

        private static string InstallPath
        {
            get { return (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "InstallPath", ""); }
        }

        /// <summary>
        /// The record of a copy, from the repository copy made for this timestamp when there is
        /// one, else from the repository itself.
        /// </summary>
        private static XmlElement CopyRecord(string server, string timestamp)
        {
            // A repository copy saved under SRV\<timestamp>\ wins over the live repository when it
            // exists.
            string copyPath = ServerFolder(server) + timestamp + "\\" + server.ToUpper() + "_" + RcRepository;
            XmlDocument doc = LoadOrCreate(File.Exists(copyPath) ? copyPath : RepositoryFile(server, RcRepository), "SQLServerRepository");
            XmlElement copy = FindCopy(doc, timestamp);
            if (copy == null)
                throw new RmException("No Virtual Copy found for [" + timestamp + "]", 1);
            return copy;
        }

        /// <summary>
        /// The database files of a copy (writer document) as they lie on the copy's volumes, each
        /// with the place the file has in the database.
        /// </summary>
        private static List<KeyValuePair<string, string>> CopyFiles(string server, string database, string timestamp, Func<string, string, string> volumePath)
        {
            // The reserve writer document is preferred; otherwise the one CreateVirtualCopy wrote
            // under XMLDoc\.
            string writer = ServerFolder(server) + "XMLDoc\\reserve\\" + server.ToUpper() + "_writer_" + timestamp + ".xml";
            if (!File.Exists(writer))
                writer = ServerFolder(server) + "XMLDoc\\" + server.ToUpper() + "_writer_" + timestamp + ".xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(writer);
            List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
            foreach (XmlElement db in doc.DocumentElement.SelectNodes("Database"))
            {
                // An empty database takes the files of every database in the writer document.
                if (database != "" && String.Compare(db.GetAttribute("Name"), database, true) != 0)
                    continue;
                foreach (XmlElement f in db.SelectNodes("File"))
                    files.Add(new KeyValuePair<string, string>(volumePath(f.GetAttribute("VV"), f.GetAttribute("RelativePath")), f.GetAttribute("Path")));
            }
            return files;
        }

        private static int Run(string exe, string args)
        {
            // Stays -1 unless exec sets the exit code.
            int code = -1;
            new SQLObject().exec(exe, args, 0, false, ref code);
            return code;
        }

        /// <summary>
        /// Writes the policy's include list with the mounted copy's files and runs bpbackup,
        /// returning its exit code.
        /// </summary>
        public uint CreateBackup(string server, string instance, string database, string timestamp, string policy,
            string schedule, string master)
        {
            // The copy must be mounted; its Exposure gives the mount point under which
            // MountVirtualCopy exported one folder per base volume.
            XmlElement exposure = Child(CopyRecord(server, timestamp), "Exposure", false);
            if (exposure == null)
                throw new RmException("The Virtual Copy [" + timestamp + "] is not mounted", 1);
            string mountPoint = exposure.GetAttribute("MountPoint");
            List<KeyValuePair<string, string>> files = CopyFiles(server, database, timestamp, (vv, rel) => mountPoint + "\\" + vv + "\\" + rel);
            string includes = IncludeListFile(policy);
            Directory.CreateDirectory(Path.GetDirectoryName(includes));
            // The include list is overwritten with just the copy's file paths before bpbackup
            // reads it through -f.
            File.WriteAllLines(includes, files.Select(f => f.Key).ToArray());
            string logDir = InstallPath + "log\\NBUlog\\";
            Directory.CreateDirectory(logDir);
            string keyword = BackupKeyword(server, instance, database, timestamp);
            int code = Run("bpbackup.exe", "-p \"" + policy + "\" -s \"" + schedule + "\" -S \"" + master + "\" -k \"" + keyword +
                "\" -L \"" + logDir + keyword + ".log\" -w -f \"" + includes + "\"");
            Logger.Write(_log, "CreateBackup " + keyword + " bpbackup exit code " + code);
            // A negative exit code wraps on the cast: -1 becomes 4294967295.
            return (uint)code;
        }

        /// <summary>
        /// Records the status NetBackup reported for the backup of that timestamp.
        /// </summary>
        public uint PostBackup(string server, string instance, string database, string timestamp, string status)
        {
            string path = RepositoryFile(server, NbuRepository);
            XmlDocument doc = LoadOrCreate(path, "SQLNBUBackupRepository");
            // Takes the newest record for the timestamp; when there is none it returns 1 and
            // writes nothing.
            XmlNode backup = doc.SelectNodes("//Snapshots[VCTimestamp]").Cast<XmlNode>()
                .LastOrDefault(n => n.SelectSingleNode("VCTimestamp").InnerText == timestamp);
            if (backup == null)
                return 1;
            backup.SelectSingleNode("Status").InnerText = status;
            Save(doc, path);
            return 0;
        }

        /// <summary>
        /// Restores the backup of that timestamp with bprestore, into altLocation when given.
        /// </summary>
        public uint RestoreBackup(string server, string instance, string database, string timestamp, string master,
            string altLocation)
        {
            // Built the same way as in CreateBackup, so -k finds that backup.
            string keyword = BackupKeyword(server, instance, database, timestamp);
            string logDir = InstallPath + "log\\NBUlog\\";
            Directory.CreateDirectory(logDir);
            string args = "-S \"" + master + "\" -k \"" + keyword + "\" -L \"" + logDir + keyword + ".log\" -w";
            if (altLocation != "")
            {
                string rename = logDir + keyword + ".rename";
                // A rename file that maps / to the new folder: altLocation "D:\restore\" gives
                // "change / to D:\restore/".
                File.WriteAllText(rename, "change / to " + altLocation.TrimEnd('\\', '/') + "/\n");
                args += " -R \"" + rename + "\"";
            }
            int code = Run("bprestore.exe", args);
            // Unlike CreateBackup, a non-zero code throws and carries that code.
            if (code != 0)
                throw new RmException("bprestore failed for [" + keyword + "] with code " + code, (uint)code);
            return 0;
        }

        /// <summary>
        /// Copies the database files from the mounted copy back to their places, or to altLocation
        /// under newDbName, and returns the files written.
        /// </summary>
        public uint RestoreFileCopy(string server, string instance, string database, string timestamp, bool clustered,
            bool noRecovery, string altLocation, string newDbName, ref ArrayList files)
        {
            XmlElement exposure = Child(CopyRecord(server, timestamp), "Exposure", false);
            if (exposure == null)
                throw new RmException("The Virtual Copy [" + timestamp + "] is not mounted", 1);
            string mountPoint = exposure.GetAttribute("MountPoint");
            files = new ArrayList();
            // Numbering for renamed files: secondary data files start at 2, log files count from
            // 1.
            int secondary = 2, logs = 0;
            foreach (KeyValuePair<string, string> f in CopyFiles(server, database, timestamp, (vv, rel) => mountPoint + "\\" + vv + "\\" + rel))
            {
                string target = f.Value;
                if (altLocation != "")
                {
                    string ext = Path.GetExtension(f.Value).ToLower();
                    // With newDbName "new": .mdf gives new.mdf, the first .ldf new_log.ldf and the
                    // second new_log2.ldf, the .ndf files new_2.ndf then new_3.ndf, and other
                    // extensions keep their names. Extensions are matched in lower case.
                    string name = ext == ".ldf" ? newDbName + "_log" + (++logs > 1 ? logs.ToString() : "") + ".ldf" : ext == ".ndf" ? newDbName + "_" + secondary++ + ".ndf"
                        : ext == ".mdf" ? newDbName + ".mdf" : Path.GetFileName(f.Value);
                    target = altLocation.TrimEnd('\\', '/') + "\\" + name;
                }
                // The target folder is created and an existing file is overwritten, so a restore
                // over the live files replaces them.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f.Key, target, true);
                files.Add(target);
            }
            Logger.Write(_log, "RestoreFileCopy " + timestamp + " files " + files.Count);
            return 0;
        }

        /// <summary>
        /// Promotes the copy's read-only snapshots over their base volumes.
        /// </summary>
        public uint RestoreVolume(string server, string instance, string database, string timestamp, bool clustered)
        {
            // Each recorded read-only volume is promoted in turn; the first failure throws and
            // leaves the rest unpromoted.
            foreach (string vv in VVList(CopyRecord(server, timestamp), "RCsnapshotvv"))
                Check(InFormCliNet.PromoteSV(vv), "Promote of [" + vv + "]");
            return 0;
        }

        #endregion

        #region checks

        /// <summary>
        /// A service counts as running when a process of that name runs on this host.
        /// </summary>
        public bool IsServiceRunning(string host, string user, string password, string service)
        {
            // Host, user and password are ignored; only processes on this machine with that name
            // are counted.
            return Process.GetProcessesByName(service).Length > 0;
        }

        public bool Checkport(string port)
        {
            // Compares with the PortNo registry value, "9932" when the value is absent; the match
            // is exact text.
            return port == Registry.GetValue(GlobalKeys.RegProdKeyFull, "PortNo", "9932").ToString();
        }

        /// <summary>
        /// How many rmsql operations run on this host now.
        /// </summary>
        public int CheckJobRunning()
        {
            // The number of processes named rmsql on this machine.
            return Process.GetProcessesByName("rmsql").Length;
        }

        #endregion
    }
}
