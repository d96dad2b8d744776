/*
 * Serializable data holders describing a SQL Server instance and its databases, so they travel
 * across a remoting boundary by value; every field is a string except the database list, and
 * nothing here fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace vcdbaPSlib
{
    //feed back from server
    [Serializable]
    public class DbInfo
    {
        #region Databases
        public string DbName { get; set; }
        public string Size { get; set; }
        public string IsSystemObject { get; set; }
        public string PrimaryFilePath { get; set; }
        public string Owner { get; set; }
        public string Status { get; set; }
        #endregion

    }

    [Serializable]
    public class SqlServerInfo
    {
        public string ServerName { get; set; }

        #region Database Engine
        public string IsCluster { get; set; }
        #endregion

        public string SqlVersion { get; set; }
        public string InstanceName { get; set; }

        #region Databases
        /// <summary>
        /// Null until a caller assigns a list.
        /// </summary>
        public List<DbInfo> Databases { get; set; }
        #endregion

    }


}
