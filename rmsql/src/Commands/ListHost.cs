/*
 * Lists the SQL Server instances that SMO can discover. EnumAvailableSqlServers(false) asks for
 * servers across the network, not only local ones, and returns a DataTable. Each row's Name column
 * is printed as <<name>> and logged. A count line follows, and it is printed even when no rows
 * come back, as "0 SQL servers found.". Validate accepts any input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using vcdbaPSlib;
using rmsql.Helper;
using eSeverity = vcdbaPSlib.eSeverity;

namespace rmsql.Commands
{
    class ListHost : ICmd
    {
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            String log = RmsShared.log;

            Logger.Write(log, "<<Listhost>>", eSeverity.info);
        
            StringBuilder   serverList = new StringBuilder();
            StringBuilder   logbuf     = new StringBuilder();

            Int32           sqlserverCount = 0;
            String          sservername;

            // The table has one row per discovered server or instance, and the Name column holds
            // the display name that is printed below.
            System.Data.DataTable dtable = SmoApplication.EnumAvailableSqlServers(false);
            if (dtable.Rows.Count > 0)
            {
                
                foreach(DataRow dr in dtable.Rows)
                {
                    sservername = (String)dr["Name"];
                
                    Console.WriteLine("<<" + sservername + ">>");
                
                    Logger.Write(log, "Found: " + sservername, eSeverity.info);
                
                    sqlserverCount++;
                }
            }
            Console.WriteLine(sqlserverCount + " SQL servers found.");

            return 0;
        }

        public void Usage()
        {

        }
    }

}
