/*
 * Answers SQL Server questions for the commands by forwarding each one to an RmUtilsObject created
 * for the named server. No state is kept between calls. SMOGenerateSQLTree writes the instance's
 * database tree as XML under the data path. GetDatabasePaths reads that same file back, so it
 * needs SMOGenerateSQLTree to have run earlier for the same server and instance. Agent failures
 * come through as exceptions from the created object and are not caught here.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using vcdbaPSlib;

namespace rmsql.Helper
{
    /// <summary>
    /// SQL Server questions for the commands; each is asked of the agent on the SQL server
    /// through RmUtilsObject.
    /// </summary>
    static class Smo
    {
        /// <summary>
        /// A new agent object is created on every call; none is cached.
        /// </summary>
        private static RmUtilsObject Agent(string server)
        {
            RmUtilsObject rmUtils = null;
            RmsShared.CreateRmUtilsObject(server, ref rmUtils);
            return rmUtils;
        }

        public static void GetSqlNetworkProperties(string log, string server, string instance, ref string sqlNetworkName,
            ref string physicalHostName, ref bool isClustered)
        {
            // The agent fills the ref parameters, and they are logged only after it returns.
            Agent(server).GetSqlNetworkProperties(server, instance, ref sqlNetworkName, ref physicalHostName, ref isClustered);
            Logger.Write(log, "Network name: " + sqlNetworkName + " physical host: " + physicalHostName + " clustered: " + isClustered);
        }

        public static uint ValidateSqlConfig(string server, string instance, string database, string log)
        {
            return Agent(server).VerifySqlConfig(server, instance, database);
        }

        public static bool SMOSqlAccessCheck(string log, string server, string instance, string database, string user, string password)
        {
            // Any nonzero result from the agent counts as no access.
            return Agent(server).SqlAccessCheck(server, instance, database) == 0;
        }

        public static bool IsDatabaseExists(string log, string server, string instance, string database)
        {
            return Agent(server).IsDatabaseExists(server, instance, database);
        }

        public static uint SMOAttachDb(string log, string server, string instance, string orgDbName, string newDbName, string altLocation)
        {
            return Agent(server).AttachDb(server, instance, orgDbName, newDbName, altLocation);
        }

        public static bool GetClusterDrives(string log, string server, string instance, ref string[] clusterDrives)
        {
            // clusterDrives holds whatever the agent set; the return value is true only when the
            // agent returned 0.
            return Agent(server).GetClusterDrives(server, instance, ref clusterDrives) == 0;
        }

        public static string GetVolumeMountPoint(string server, string path)
        {
            string mountPoint = "";
            Agent(server).GetVolumeMountPoint(path, ref mountPoint);
            return mountPoint;
        }

        /// <summary>
        /// Example: dataPath "D:\Data\", server sql1 and instance inst1 give
        /// D:\Data\SQL1\SQL1_INST1_SQLTree.xml. Both names are upper-cased, so differences in case
        /// find the same file.
        /// </summary>
        private static string TreeFile(string dataPath, string server, string instance)
        {
            return dataPath + server.ToUpper() + "\\" + server.ToUpper() + "_" + instance.ToUpper() + "_SQLTree.xml";
        }

        /// <summary>
        /// Registers a server and instance: saves its SQL object tree under the data path. False
        /// when the instance has no database.
        /// </summary>
        public static bool SMOGenerateSQLTree(string log, string server, string instance, string dataPath, string user, string password)
        {
            SqlServerInfo info = new SqlServerInfo();
            Agent(server).Xml(server, instance, ref info);
            // When the instance has no databases, nothing is written, and any tree file saved
            // earlier is left as it was.
            if (info.Databases == null || info.Databases.Count == 0)
            {
                return false;
            }
            string file = TreeFile(dataPath, server, instance);
            // This creates the server's folder when it is missing and does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // StreamWriter replaces any earlier tree file for this server and instance.
            using (StreamWriter writer = new StreamWriter(file))
            {
                new XmlSerializer(typeof(SqlServerInfo)).Serialize(writer, info);
            }
            Logger.Write(log, "SQL tree saved to " + file);
            return true;
        }

        /// <summary>
        /// Reads the registered tree back: upper-cased database name to primary file path.
        /// </summary>
        public static Hashtable GetDatabasePaths(string log, string dataPath, string server, string instance, bool clustered)
        {
            Hashtable paths = new Hashtable();
            // A missing tree file throws FileNotFoundException, which reaches the caller.
            using (StreamReader reader = new StreamReader(TreeFile(dataPath, server, instance)))
            {
                SqlServerInfo info = (SqlServerInfo)new XmlSerializer(typeof(SqlServerInfo)).Deserialize(reader);
                foreach (DbInfo db in info.Databases)
                {
                    // Keys are upper-cased, so callers must look names up in upper case; a later
                    // database whose name differs only in case overwrites the earlier entry.
                    paths[db.DbName.ToUpper()] = db.PrimaryFilePath;
                }
            }
            return paths;
        }
    }
}
