using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using vcdbaPSlib;

namespace rmsql.Helper
{
    /// <summary>
    /// Reads and writes the repository and snapshot documents for the commands.
    /// </summary>
    static class XmlRepository
    {
        public static string GetXMLPlain(string path, string log)
        {
            if (!File.Exists(path))
            {
                Logger.Write(log, "XML file " + path + " does not exist");
                return "";
            }
            return File.ReadAllText(path);
        }

        public static void saveXMLPlain(string content, string path, string log)
        {
            Logger.Write(log, "Saving " + path);
            saveXML(content, path);
        }

        public static void saveXML(string content, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Writes InstallPath + fileName: the template InstallPath + templateName with oldText
        /// replaced by newText.
        /// </summary>
        public static void change(string templateName, string fileName, string oldText, string newText, string log)
        {
            string template = File.ReadAllText(RmsShared.InstallPath + templateName);
            File.WriteAllText(RmsShared.InstallPath + fileName, template.Replace(oldText, newText));
            Logger.Write(log, "Wrote " + RmsShared.InstallPath + fileName + " from " + templateName);
        }

        /// <summary>
        /// The base, read-only and read-write volume lists of a snapshot info document, in that
        /// order.
        /// </summary>
        public static void getbaseVVsROsRWs(string path, ref ArrayList baseVVs, ref ArrayList roVVs, ref ArrayList rwVVs, string log)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement vv in doc.SelectNodes("//Snapshotinfo/SnapshotSet/VV"))
            {
                baseVVs.Add(vv.GetAttribute("Base"));
                roVVs.Add(vv.GetAttribute("RO"));
                rwVVs.Add(vv.GetAttribute("RW"));
            }
            Logger.Write(log, "Read " + baseVVs.Count + " volumes from " + path);
        }

        /// <summary>
        /// The virtual copy repository of a server as kept on the repository server.
        /// </summary>
        private static XmlDocument Repository(string server, string repositoryServer)
        {
            SQLObject sqlObject = null;
            RmsShared.CreateSQLObject(repositoryServer, ref sqlObject);
            string content = sqlObject.GetXMLPlain(sqlObject.getDataPath() + server.ToUpper() + "\\" + server.ToUpper() + "_" + RmsShared.rcrepository);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(String.IsNullOrEmpty(content) ? "<SQLServerRepository/>" : content);
            return doc;
        }

        private static string Text(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? "" : child.InnerText;
        }

        /// <summary>
        /// The copies of one level (an instance, or a database of it).
        /// </summary>
        private static XmlElement[] Copies(XmlDocument doc, string instance, string database)
        {
            string inst = instance == "" ? "(local)" : instance;
            return doc.SelectNodes("//Instance").Cast<XmlElement>()
                .Where(i => String.Compare(Text(i, "InstanceName"), inst, true) == 0)
                .SelectMany(i => database == "" ? i.SelectNodes("Snapshots/Snapshot").Cast<XmlElement>()
                    : i.SelectNodes("Databases/Database").Cast<XmlElement>()
                        .Where(d => String.Compare(Text(d, "DatabaseName"), database, true) == 0)
                        .SelectMany(d => d.SelectNodes("Snapshots/Snapshot").Cast<XmlElement>()))
                .ToArray();
        }

        private static DateTime TimestampTime(string timestamp)
        {
            return DateTime.ParseExact(timestamp, "MMddyyHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number of copies at that level; oldest gets the oldest one's timestamp and
        /// mountedCount the number of them mounted.
        /// </summary>
        public static int listsnapshot(string server, string instance, string database, string repositoryServer,
            ref string oldest, string log, ref int mountedCount)
        {
            XmlElement[] copies = Copies(Repository(server, repositoryServer), instance, database);
            mountedCount = copies.Count(c => c.SelectSingleNode("Exposure") != null);
            oldest = copies.Select(c => Text(c, "VCTimestamp")).OrderBy(TimestampTime).FirstOrDefault() ?? "";
            Logger.Write(log, "listsnapshot: " + copies.Length + " copies, oldest [" + oldest + "], mounted " + mountedCount);
            return copies.Length;
        }

        /// <summary>
        /// The host the copy is mounted on, "" when it is not; instance and database get the
        /// copy's, count the number of mounted copies at the copy's level.
        /// </summary>
        public static string MountServer(string timestamp, string server, string repositoryServer,
            ref string instance, ref string database, string log, ref int count)
        {
            XmlDocument doc = Repository(server, repositoryServer);
            XmlElement copy = doc.SelectNodes("//Snapshot").Cast<XmlElement>().FirstOrDefault(c => Text(c, "VCTimestamp") == timestamp);
            if (copy == null)
            {
                Logger.Write(log, "MountServer: no record for " + timestamp);
                return "";
            }
            XmlNode level = copy.ParentNode.ParentNode;
            XmlNode inst = level.Name == "Database" ? level.ParentNode.ParentNode : level;
            instance = Text(inst, "InstanceName");
            database = level.Name == "Database" ? Text(level, "DatabaseName") : "";
            count = level.SelectNodes("Snapshots/Snapshot[Exposure]").Count;
            XmlElement exposure = copy.SelectSingleNode("Exposure") as XmlElement;
            return exposure == null ? "" : exposure.GetAttribute("Host");
        }
    }
}
