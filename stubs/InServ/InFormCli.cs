// Stand-in for the InServ storage array and its InForm CLI library (namespace RM.InFormCLI).
// Not the real array: its state is $RMSQL_STANDIN/inserv/inserv.xml (serial number, InForm
// version, one record per virtual volume, remote-copy groups) and one folder per virtual volume
// under $RMSQL_STANDIN/inserv/vv/. A snapshot copies its parent's folder, exporting makes a
// volume's content appear at a mount point, removing deletes it. CheckLicense always refuses.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;

namespace RM.InFormCLI
{
    public class InFormCliNet
    {
        internal static string Folder
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("RMSQL_STANDIN") ?? "", "inserv"); }
        }

        internal static string StateFile { get { return Path.Combine(Folder, "inserv.xml"); } }

        public static string VVFolder(string name) { return Path.Combine(Folder, "vv", name); }

        internal static XmlDocument Load()
        {
            if (!File.Exists(StateFile))
                throw new Exception("Unable to connect to the InServ storage system: " + StateFile + " not found");
            XmlDocument doc = new XmlDocument();
            doc.Load(StateFile);
            return doc;
        }

        internal static XmlElement FindVV(XmlDocument doc, string name)
        {
            return doc.DocumentElement.SelectNodes("VV").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Name") == name);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static uint GetInServSerialNumber(ref string serialNumber)
        {
            serialNumber = Load().DocumentElement.GetAttribute("Serial");
            return 0;
        }

        public static uint GetInFormVersion(ref string version)
        {
            version = Load().DocumentElement.GetAttribute("Version");
            return 0;
        }

        /// <summary>No licence is ever granted by the stand-in.</summary>
        public static uint CheckLicense(string productName)
        {
            return 1;
        }

        public static uint RemoveVV(string name)
        {
            XmlDocument doc = Load();
            XmlElement vv = FindVV(doc, name);
            if (vv == null || vv.GetAttribute("Host") != "")
                return 1;
            vv.ParentNode.RemoveChild(vv);
            doc.Save(StateFile);
            if (Directory.Exists(VVFolder(name)))
                Directory.Delete(VVFolder(name), true);
            return 0;
        }

        public static uint SetExpirationTime(string name, uint hours)
        {
            XmlDocument doc = Load();
            XmlElement vv = FindVV(doc, name);
            if (vv == null)
                return 1;
            vv.SetAttribute("Expiration", hours.ToString());
            doc.Save(StateFile);
            return 0;
        }

        /// <summary>Snapshots names[i] as newNames[i], read-only or read-write; all or none.</summary>
        public static uint CreateGroupSv(ArrayList names, ArrayList newNames, bool readOnly)
        {
            XmlDocument doc = Load();
            if (names == null || newNames == null || names.Count != newNames.Count)
                return 1;
            for (int i = 0; i < names.Count; i++)
            {
                if (FindVV(doc, (string)names[i]) == null || FindVV(doc, (string)newNames[i]) != null)
                    return 1;
            }
            int nextId = doc.DocumentElement.SelectNodes("VV").Cast<XmlElement>().Select(e => int.Parse(e.GetAttribute("Id"))).DefaultIfEmpty(0).Max() + 1;
            for (int i = 0; i < names.Count; i++)
            {
                XmlElement vv = doc.CreateElement("VV");
                vv.SetAttribute("Id", (nextId++).ToString());
                vv.SetAttribute("Name", (string)newNames[i]);
                vv.SetAttribute("Type", readOnly ? "ro" : "rw");
                vv.SetAttribute("Parent", (string)names[i]);
                vv.SetAttribute("Expiration", "0");
                vv.SetAttribute("Host", "");
                vv.SetAttribute("MountPoint", "");
                vv.SetAttribute("RcGroup", "");
                doc.DocumentElement.AppendChild(vv);
                CopyFolder(VVFolder((string)names[i]), VVFolder((string)newNames[i]));
            }
            doc.Save(StateFile);
            return 0;
        }

        /// <summary>Synchronizes the group's volumes with the target; the group is synced after.</summary>
        public static uint SyncRcopy(string group, ArrayList vvs, ArrayList baseVvs, string target)
        {
            XmlDocument doc = Load();
            XmlElement g = RemoteCopyUtilNet.FindGroup(doc, group);
            if (g == null || g.GetAttribute("Target") != target)
                return 1;
            g.SetAttribute("Synced", "true");
            doc.Save(StateFile);
            return 0;
        }

        /// <summary>Exports a volume to a host: its content appears at the mount point.</summary>
        public static uint ExportVV(string name, string host, string mountPoint)
        {
            XmlDocument doc = Load();
            XmlElement vv = FindVV(doc, name);
            if (vv == null || vv.GetAttribute("Host") != "" || (Directory.Exists(mountPoint) && Directory.EnumerateFileSystemEntries(mountPoint).Any()))
                return 1;
            CopyFolder(VVFolder(name), mountPoint);
            vv.SetAttribute("Host", host);
            vv.SetAttribute("MountPoint", mountPoint);
            doc.Save(StateFile);
            return 0;
        }

        /// <summary>Removes an export: the volume takes what the host wrote, the mount point goes.</summary>
        public static uint UnexportVV(string name)
        {
            XmlDocument doc = Load();
            XmlElement vv = FindVV(doc, name);
            if (vv == null || vv.GetAttribute("Host") == "")
                return 1;
            string mountPoint = vv.GetAttribute("MountPoint");
            if (Directory.Exists(mountPoint))
            {
                CopyFolder(mountPoint, VVFolder(name));
                Directory.Delete(mountPoint, true);
            }
            vv.SetAttribute("Host", "");
            vv.SetAttribute("MountPoint", "");
            doc.Save(StateFile);
            return 0;
        }

        /// <summary>Copies a snapshot's content back over the base volume it was taken from.</summary>
        public static uint PromoteSV(string name)
        {
            XmlDocument doc = Load();
            XmlElement vv = FindVV(doc, name);
            if (vv == null || vv.GetAttribute("Type") == "base")
                return 1;
            XmlElement parent = vv;
            while (parent != null && parent.GetAttribute("Type") != "base")
                parent = FindVV(doc, parent.GetAttribute("Parent"));
            if (parent == null)
                return 1;
            CopyFolder(VVFolder(name), VVFolder(parent.GetAttribute("Name")));
            return 0;
        }

        /// <summary>The names of the volumes of one type ("base", "ro", "rw"), or of all with null.</summary>
        public static ArrayList ListVVs(string type)
        {
            return new ArrayList(Load().DocumentElement.SelectNodes("VV").Cast<XmlElement>()
                .Where(e => type == null || e.GetAttribute("Type") == type).Select(e => e.GetAttribute("Name")).ToArray());
        }

        /// <summary>The volume a file lies on, found by its path under the volume folders.</summary>
        public static uint GetVVOfFile(string file, ref string name)
        {
            string root = Path.GetFullPath(Path.Combine(Folder, "vv")) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(root))
                return 1;
            string candidate = full.Substring(root.Length).Split(Path.DirectorySeparatorChar)[0];
            if (FindVV(Load(), candidate) == null)
                return 1;
            name = candidate;
            return 0;
        }
    }

    public class RemoteCopyUtilNet
    {
        internal static XmlElement FindGroup(XmlDocument doc, string group)
        {
            return doc.DocumentElement.SelectNodes("RcGroup").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Name") == group);
        }

        private static XmlElement[] GroupVVs(XmlDocument doc, string group)
        {
            return doc.DocumentElement.SelectNodes("VV").Cast<XmlElement>().Where(e => e.GetAttribute("RcGroup") == group).ToArray();
        }

        public uint GetRcGroupFromVV(string vv, ref string group)
        {
            XmlElement e = InFormCliNet.FindVV(InFormCliNet.Load(), vv);
            if (e == null || e.GetAttribute("RcGroup") == "")
                throw new Exception("Virtual volume [" + vv + "] is not in a Remote Copy group");
            group = e.GetAttribute("RcGroup");
            return 0;
        }

        public uint GetRcGroupLocalVVs(string group, ref ArrayList vvs)
        {
            XmlDocument doc = InFormCliNet.Load();
            if (FindGroup(doc, group) == null)
                return 1;
            vvs = new ArrayList(GroupVVs(doc, group).Select(e => e.GetAttribute("Name")).ToArray());
            return 0;
        }

        public uint GetRcGroupLocalVVNamesAndIds(string group, ref ArrayList names, ref ArrayList ids)
        {
            XmlDocument doc = InFormCliNet.Load();
            if (FindGroup(doc, group) == null)
                return 1;
            XmlElement[] vvs = GroupVVs(doc, group);
            names = new ArrayList(vvs.Select(e => e.GetAttribute("Name")).ToArray());
            ids = new ArrayList(vvs.Select(e => e.GetAttribute("Id")).ToArray());
            return 0;
        }

        public uint GetRcGroupTarget(string group, ref string target)
        {
            XmlElement g = FindGroup(InFormCliNet.Load(), group);
            if (g == null)
                return 1;
            target = g.GetAttribute("Target");
            return 0;
        }

        public bool AreRcGroupVVsSynced(string group)
        {
            XmlElement g = FindGroup(InFormCliNet.Load(), group);
            return g != null && g.GetAttribute("Synced") == "true";
        }
    }
}
