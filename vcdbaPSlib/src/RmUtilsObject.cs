/*
 * Exposes SQL Server, storage-system and policy utilities through one object, with each call
 * logged to a per-object log file. The constructor reads the log folder and data folder from the
 * product registry key, and every later method depends on both fields. The two policy methods
 * check the server and instance names, build a database policy path and an instance policy path
 * under the data folder, and hand them to RmPolicy. The SQL methods pass the log path and their
 * arguments to SmoUtils and return its result unchanged. The storage-system queries go to
 * InFormCliNet.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.IO;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Win32;
using System.Security.Cryptography;
using RM.InFormCLI;


namespace vcdbaPSlib
{
    /// <summary>
    /// As a MarshalByRefObject, the instance stays in its own application domain and callers in
    /// other domains reach it through a proxy.
    /// </summary>
    [Serializable]
    public class RmUtilsObject : MarshalByRefObject
    {
        ///Remote Object Implementation
        private string _rmUtilsLog;
        /// <summary>
        /// Used as a raw prefix with no separator added, so the registry value must end in a
        /// backslash. For example, with "D:\Data\", server "sql1" and instance "INST", the policy
        /// file is "D:\Data\SQL1\SQL1_INST_Policy.xml".
        /// </summary>
        private string _dataFilePath;

        public RmUtilsObject()
        {

            String dataFilePath;
            // Get Log Folder Path
            String logFilePath = (String)Registry.GetValue(GlobalKeys.RegProdKeyFull,"LogFilePath",null);
            // Logger.Write inserts "_1" before ".log", so entries actually land in
            // "<LogFilePath>_rmutils_obj_1.log". If the value is missing, the path reduces to a
            // bare file name relative to the working folder.
            _rmUtilsLog = logFilePath + "_rmutils_obj.log";
            // The "" default applies only when the value is missing. If the key itself is missing,
            // Registry.GetValue returns null, and StringBuilder.Append(null) adds nothing to the
            // path.
            dataFilePath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", "");
            _dataFilePath = dataFilePath;
            Logger.Write(_rmUtilsLog, "RmUtils Object created. DataFilePath: " + _dataFilePath );
        }

        /// <summary> 
        /// Set VirtualCopies Policy
        /// </summary>
        public void SetVirtualCopyPolicy(string virtualserver, string instance,
                                         uint noDbVCs, uint noInstVCs, bool isRemoveVC,
                                         uint expiration)
        {
            // Both names become folder and file name parts. A name containing a separator, or made
            // only of dots, would otherwise move the policy file out of its per-server folder.
            CheckPathComponent("virtualserver", virtualserver);
            CheckPathComponent("instance", instance);

            StringBuilder policyFileLoc = new StringBuilder();
            StringBuilder policyFileLocInst = new StringBuilder();

            // The upper-cased server name is used twice, once as the folder and once as the file
            // prefix. The instance name keeps its case.
            policyFileLoc.Append(_dataFilePath); policyFileLoc.Append(virtualserver.ToUpper());
            policyFileLoc.Append(@"\"); policyFileLoc.Append(virtualserver.ToUpper());
            policyFileLoc.Append("_"); policyFileLoc.Append(instance);
            policyFileLoc.Append("_Policy.xml");

            policyFileLocInst.Append(_dataFilePath); policyFileLocInst.Append(virtualserver.ToUpper());
            policyFileLocInst.Append(@"\"); policyFileLocInst.Append(virtualserver.ToUpper());
            policyFileLocInst.Append("_"); policyFileLocInst.Append(instance);
            policyFileLocInst.Append("_Policy.INST.xml");

            // Both files get the same delete flag and expiration; only the copy count differs. If
            // the first write throws, the instance file is not written.
            RmPolicy.WritePolicy(policyFileLoc.ToString(), noDbVCs, isRemoveVC, expiration);
            RmPolicy.WritePolicy(policyFileLocInst.ToString(), noInstVCs, isRemoveVC, expiration);

            Logger.Write( _rmUtilsLog,"Set Policy "+ policyFileLoc + " nodbvcs: "+noDbVCs+" isRemoveVC: " + isRemoveVC);
            Logger.Write( _rmUtilsLog,"Set Policy "+ policyFileLocInst + " noInstVCs: "+noInstVCs+" isRemoveVC: " + isRemoveVC);
        }

        /// <summary> 
        /// Query VirtualCopies Policy.
        /// </summary>
        public void QueryVirtualCopyPolicy(string virtualserver, string instance,
                                           ref uint noDbVCs, ref uint noInstVCs, ref bool isRemoveVC,
                                           ref uint expiration)
        {
            CheckPathComponent("virtualserver", virtualserver);
            CheckPathComponent("instance", instance);

            StringBuilder policyFileLoc = new StringBuilder();
            StringBuilder policyFileLocInst = new StringBuilder();

            policyFileLoc.Append(_dataFilePath); policyFileLoc.Append(virtualserver.ToUpper());
            policyFileLoc.Append(@"\"); policyFileLoc.Append(virtualserver.ToUpper());
            policyFileLoc.Append("_"); policyFileLoc.Append(instance);
            policyFileLoc.Append("_Policy.xml");

            policyFileLocInst.Append(_dataFilePath); policyFileLocInst.Append(virtualserver.ToUpper());
            policyFileLocInst.Append(@"\"); policyFileLocInst.Append(virtualserver.ToUpper());
            policyFileLocInst.Append("_"); policyFileLocInst.Append(instance);
            policyFileLocInst.Append("_Policy.INST.xml");

            // Both reads fill the same isRemoveVC and expiration variables, so the instance file's
            // values win. For example, if the database file has expiration 7 and the instance file
            // is missing, the caller gets the defaults: expiration 0 and false.
            RmPolicy.ReadPolicy(policyFileLoc.ToString(), ref noDbVCs, ref isRemoveVC, ref expiration);
            RmPolicy.ReadPolicy(policyFileLocInst.ToString(), ref noInstVCs, ref isRemoveVC, ref expiration);

            Logger.Write( _rmUtilsLog,"Query Policy "+ policyFileLoc + " nodbvcs: "+noDbVCs+" isRemoveVC: " + isRemoveVC);
            Logger.Write( _rmUtilsLog,"Query Policy "+ policyFileLocInst + " noInstVCs: "+noInstVCs+" isRemoveVC: " + isRemoveVC);

        }


        /// <summary>
        /// SmoUtils fills sqlSvrInfo and this method only logs its contents. It returns 0 unless an
        /// exception escapes.
        /// </summary>
        public uint Xml(String virtualserver, String instance,
                        ref SqlServerInfo sqlSvrInfo)
        {
            uint bStatus = 0;
            //Collect SqlServer Information
            //and Databases Information
            SmoUtils.GetSqlServerInfo(_rmUtilsLog, virtualserver, instance, ref sqlSvrInfo);

            Logger.Write(_rmUtilsLog, "Printing SQL Server Info.");
            Logger.Write(_rmUtilsLog, "Server Name:" + sqlSvrInfo.ServerName);
            Logger.Write(_rmUtilsLog, "IsCluster:" + sqlSvrInfo.IsCluster);
            Logger.Write(_rmUtilsLog, "Instance Name:" + sqlSvrInfo.InstanceName);
            Logger.Write(_rmUtilsLog, "Version:" + sqlSvrInfo.SqlVersion);

            Logger.Write(_rmUtilsLog, "Databases Count:" + sqlSvrInfo.Databases.Count);
            // Each database writes six log entries, so large servers produce long logs.
            foreach (DbInfo dbInfo in sqlSvrInfo.Databases)
            {
                Logger.Write(_rmUtilsLog, "Database Name:" + dbInfo.DbName);
                Logger.Write(_rmUtilsLog, "IsSystemObject:" + dbInfo.IsSystemObject);
                Logger.Write(_rmUtilsLog, "PrimaryFilePath:" + dbInfo.PrimaryFilePath);
                Logger.Write(_rmUtilsLog, "Owner:" + dbInfo.Owner);
                Logger.Write(_rmUtilsLog, "Size:" + dbInfo.Size);
                Logger.Write(_rmUtilsLog, "Status:" + dbInfo.Status);
            }
            return bStatus;
        }

        /// <summary> 
        /// Function to verify the Sql Server configuration.
        /// </summary>
        public uint VerifySqlConfig(string virtualserver, string instance, string database)
        {
            uint bStatus = 0;
            // The status is passed through from SmoUtils without being mapped.
            bStatus = SmoUtils.VerifySqlConfig(_rmUtilsLog, virtualserver, instance, database);

            return bStatus;
        }
        /// <summary> 
        /// Function to check whether Service Account to Access Sql Server is enough etc.
        /// </summary>
        public uint SqlAccessCheck(string virtualserver, string instance, string database)
        {
            uint bStatus = 0;
            bStatus = SmoUtils.SqlAccessCheck(_rmUtilsLog, virtualserver, instance, database);

            return bStatus;
        }
        /// <summary>
        /// Results come back only through the ref parameters; nothing is returned.
        /// </summary>
        public void GetSqlNetworkProperties(string virtualserver, string instance,
            ref string sqlNetworkName, ref string physicalHostName, ref bool isClustered)
        {
            SmoUtils.GetSqlNetworkProperties(_rmUtilsLog, virtualserver, instance, 
                                             ref sqlNetworkName, ref physicalHostName, ref isClustered);
        }

        /// <summary> 
        /// Function to check whether Database alternate name already exists.
        /// </summary>
        public bool IsDatabaseExists(string virtualserver, string instance, string database)
        {
            return  SmoUtils.IsDatabaseExists(_rmUtilsLog, virtualserver, instance, database);
        }
        /// <summary> 
        /// Function to attach Database.
        /// </summary>
        public uint AttachDb(string virtualserver, string instance, string orgDbName, string newDbName, string altLocation)
        {
            uint bStatus = 0;
            bStatus = SmoUtils.AttachDb(_rmUtilsLog, virtualserver, instance, orgDbName, newDbName, altLocation);

            return bStatus;
        }
        public uint GetClusterDrives(string virtualserver, string instance, ref string[] clusterDrives)
        {
            return SmoUtils.GetClusterDrives(_rmUtilsLog, virtualserver, instance, ref clusterDrives);
        }

        public void GetInServSerialNumber( ref string serialNumber)
        {
            // The serial number is logged after the call, whatever value it comes back with.
            InFormCliNet.GetInServSerialNumber(ref serialNumber);
            Logger.Write( _rmUtilsLog,"Got Serial Number:" + serialNumber);
        }
        public void GetInFormVersion( ref string  version)
        {
            InFormCliNet.GetInFormVersion(ref version);
            Logger.Write( _rmUtilsLog,"Got InForm Version:" + version);
        }

        public void GetVolumeMountPoint( string path, ref string mountpoint)
        {
           SmoUtils.GetVolumeMountPoint(_rmUtilsLog, path, ref mountpoint); 
        }
        public void GetOSVersion(ref string osVersion)
        {
            OperatingSystem winVersion = Environment.OSVersion;
            // Only the major number is kept; for example, version 6.1 yields "6".
            osVersion = winVersion.Version.Major.ToString();
        }

        /// <summary>
        /// A null value returns without any check.
        /// </summary>
        private static void CheckPathComponent(string name, string value)
        {
            if (value == null)
                return;
            // Rejects any character that is not allowed in a file name, including '\' and '/', and
            // names that trim to nothing. For example, ".." and " . " are rejected, while ""
            // passes because its length is 0.
            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                (value.Length > 0 && value.Trim('.', ' ').Length == 0))
            {
                // The parameter name is passed so the caller can tell which argument failed.
                throw new ArgumentException("Invalid " + name + ": " + value, name);
            }
        }

 
    }   //End of Class RmUtilsObject
}   //End of Namespace vcdbaPSlib
