// Stand-in for SQL Server and its SMO client library (Microsoft.SqlServer.Management.Smo/.Common).
// Not the real product: an instance of this host is the file $RMSQL_STANDIN/sqlserver/<INSTANCE>.xml
// (MSSQLSERVER is the default instance). Everything reported is computed from that file and from
// the database files on disk. Only the members that SmoUtils and ListHost call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        public string ServerInstance { get; private set; }
        internal Microsoft.SqlServer.Management.Smo.Server Server { get; set; }

        /// <summary>Answers only the sysadmin membership query: 1 when the current user is listed
        /// in the instance's Sysadmins attribute.</summary>
        public object ExecuteScalar(string sql)
        {
            // Any other statement throws in this stub, whereas SMO's ExecuteScalar sends whatever
            // SQL it is given to the server.
            if (!sql.Contains("IS_SRVROLEMEMBER ('sysadmin')"))
                throw new Microsoft.SqlServer.Management.Smo.SmoException("Query not supported by the stand-in: " + sql);
            string admins = Server.Root.GetAttribute("Sysadmins");
            bool isAdmin = admins.Split(',').Any(a => a.Trim().Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase));
            return isAdmin ? 1 : 0;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    [Serializable]
    public class SmoException : Exception
    {
        public SmoException(string message) : base(message, new Exception(message)) { }
        public SmoException(string message, Exception inner) : base(message, inner) { }
        protected SmoException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public enum MediaTypes { ClusteredDrive = 1 }
    public enum DatabaseStatus { Normal = 1 }

    public class Server
    {
        private readonly string _host;
        private readonly string _instance;
        private XmlDocument _doc;

        public Server(string name) : this(new ServerConnection(name)) { }

        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
            connection.Server = this;
            string[] parts = connection.ServerInstance.Split('\\');
            _host = parts[0];
            _instance = parts.Length > 1 ? parts[1] : "";
        }

        public ServerConnection ConnectionContext { get; private set; }
        public string Name { get { return ConnectionContext.ServerInstance.ToUpper(); } }
        public string InstanceName { get { Connect(); return _instance.ToUpper(); } }
        public int VersionMajor { get { return Information.Version.Major; } }
        public Information Information { get { return new Information(this); } }
        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this, Root.SelectNodes("Database").Cast<XmlElement>()); }
        }

        internal static string StandInFolder
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("RMSQL_STANDIN") ?? "", "sqlserver"); }
        }

        internal string InstanceFile
        {
            get { return Path.Combine(StandInFolder, (_instance == "" ? "MSSQLSERVER" : _instance.ToUpper()) + ".xml"); }
        }

        internal static bool IsThisHost(string host)
        {
            return host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || host.Equals(System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("(local)", StringComparison.OrdinalIgnoreCase);
        }

        internal XmlElement Root { get { Connect(); return _doc.DocumentElement; } }

        internal void Connect()
        {
            if (_doc != null)
                return;
            // Only names of this host are accepted and nothing goes over the network. Any other
            // host fails here, whereas SMO connects to remote servers too.
            if (!IsThisHost(_host) || !File.Exists(InstanceFile))
            {
                throw new SmoException("Failed to connect to server " + ConnectionContext.ServerInstance + ".",
                    new Exception("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible."));
            }
            _doc = new XmlDocument();
            _doc.Load(InstanceFile);
        }

        internal void Save()
        {
            _doc.Save(InstanceFile);
        }

        /// <summary>Adds the database to the instance file; every file named must exist.</summary>
        public void AttachDatabase(string name, StringCollection files)
        {
            if (Databases[name] != null)
                throw new SmoException("Attach database failed for Server '" + Name + "'.", new Exception("Database '" + name + "' already exists."));
            foreach (string f in files)
            {
                if (!File.Exists(f))
                    throw new SmoException("Attach database failed for Server '" + Name + "'.", new Exception("Unable to open the physical file \"" + f + "\"."));
            }
            XmlElement db = _doc.CreateElement("Database");
            db.SetAttribute("Name", name);
            db.SetAttribute("Owner", Environment.UserName);
            foreach (string f in files)
            {
                XmlElement file = _doc.CreateElement("File");
                file.InnerText = f;
                db.AppendChild(file);
            }
            Root.AppendChild(db);
            Save();
        }

        /// <summary>The clustered drives: the roots of the database files of a clustered instance,
        /// none otherwise.</summary>
        public DataTable EnumAvailableMedia(MediaTypes media)
        {
            // The media argument is ignored and the table has only a Name column. SMO filters by
            // the media type asked for and also returns free-space and media-type columns.
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            if (Information.IsClustered)
            {
                foreach (string root in Root.SelectNodes("Database/File").Cast<XmlNode>()
                    .Select(n => Path.GetPathRoot(n.InnerText)).Distinct())
                {
                    table.Rows.Add(root);
                }
            }
            return table;
        }
    }

    public class Information
    {
        private readonly Server _server;
        internal Information(Server server) { _server = server; }
        private string Attr(string name, string fallback)
        {
            string value = _server.Root.GetAttribute(name);
            // A value missing from the instance file falls back to a fixed one, whereas SMO reads
            // each of these properties from the server.
            return value == "" ? fallback : value;
        }
        public string Product { get { return "Microsoft SQL Server"; } }
        public string Edition { get { return Attr("Edition", "Developer Edition"); } }
        public string ProductLevel { get { return Attr("ProductLevel", "RTM"); } }
        public string VersionString { get { return Attr("Version", "10.0.1600"); } }
        public Version Version { get { return new Version(VersionString); } }
        public bool IsClustered { get { return Attr("Clustered", "false") == "true"; } }
        public string NetName { get { _server.Connect(); return System.Net.Dns.GetHostName().ToUpper(); } }
        public string ComputerNamePhysicalNetBIOS { get { return NetName; } }
        public string State { get { _server.Connect(); return "Existing"; } }
    }

    public class DatabaseCollection : IEnumerable
    {
        private readonly List<Database> _list;
        internal DatabaseCollection(Server server, IEnumerable<XmlElement> elements)
        {
            _list = elements.Select(e => new Database(server, e)).ToList();
        }
        public int Count { get { return _list.Count; } }
        public Database this[int index] { get { return _list[index]; } }
        public Database this[string name]
        {
            get { return _list.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }
        public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
    }

    public class Database
    {
        private readonly XmlElement _element;
        private readonly List<string> _files;
        private static readonly string[] SystemNames = { "master", "model", "msdb", "tempdb" };

        internal Database(Server server, XmlElement element)
        {
            _element = element;
            _files = element.SelectNodes("File").Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }

        public string Name { get { return _element.GetAttribute("Name"); } }
        public string Owner { get { return _element.GetAttribute("Owner"); } }
        /// <summary>Size in MB of the files on disk.</summary>
        public double Size
        {
            get { return _files.Where(File.Exists).Sum(f => new FileInfo(f).Length) / 1048576.0; }
        }
        public bool IsSystemObject { get { return SystemNames.Contains(Name.ToLower()); } }
        public bool IsDatabaseSnapshot { get { return _element.GetAttribute("Snapshot") == "true"; } }
        public bool IsDbOwner { get { return Owner.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Always Normal in this stub, whereas SMO reports the database's actual status.
        /// </summary>
        public DatabaseStatus Status { get { return DatabaseStatus.Normal; } }
        public string PrimaryFilePath
        {
            get { return _files.Count == 0 ? "" : Path.GetDirectoryName(_files[0]); }
        }
        public FileGroupCollection FileGroups
        {
            get
            {
                // A data file's group is its FileGroup attribute; PRIMARY where it has none.
                FileGroupCollection groups = new FileGroupCollection();
                groups.AddRange(_element.SelectNodes("File").Cast<XmlElement>().Where(f => !IsLog(f.InnerText))
                    .GroupBy(f => f.GetAttribute("FileGroup") == "" ? "PRIMARY" : f.GetAttribute("FileGroup"))
                    .Select(g => new FileGroup(g.Key, g.Select(f => new DataFile(f.InnerText)))));
                return groups;
            }
        }
        public List<LogFile> LogFiles { get { return _files.Where(IsLog).Select(f => new LogFile(f)).ToList(); } }
        private static bool IsLog(string file) { return file.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase); }
    }

    public class FileGroupCollection : List<FileGroup> { }

    public class FileGroup
    {
        internal FileGroup(string name, IEnumerable<DataFile> files)
        {
            Name = name;
            Files = new List<DataFile>(files);
        }
        public string Name { get; private set; }
        public List<DataFile> Files { get; private set; }
    }

    public class DataFile
    {
        internal DataFile(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
        public override string ToString() { return "[" + Path.GetFileNameWithoutExtension(FileName) + "]"; }
    }

    public class LogFile
    {
        internal LogFile(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
    }

    public static class SmoApplication
    {
        /// <summary>Lists the instance files of this host as HOST or HOST\INSTANCE.</summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            // localOnly is ignored, and only this host's instance files are listed in a table with
            // a single Name column. SMO can also search the network and returns more columns per
            // server.
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            string host = System.Net.Dns.GetHostName().ToUpper();
            if (Directory.Exists(Server.StandInFolder))
            {
                foreach (string file in Directory.GetFiles(Server.StandInFolder, "*.xml").OrderBy(f => f))
                {
                    string instance = Path.GetFileNameWithoutExtension(file).ToUpper();
                    table.Rows.Add(instance == "MSSQLSERVER" ? host : host + "\\" + instance);
                }
            }
            return table;
        }
    }
}
