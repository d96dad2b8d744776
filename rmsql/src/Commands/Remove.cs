/*
 * Removes one virtual copy, chosen by timestamp, for a SQL server. Validate rejects sub-commands,
 * checks the flags and stores the server, instance, database, timestamp and local host name in
 * fields. Execute then runs the shared pre-run and storage checks, checks ownership unless -bypass
 * is given, and calls the shared remove routine. An RmException is logged with a formatted error
 * code, and that code is returned as the result.
 */
namespace rmsql.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using RM.Utils;
    using RM.InFormCLI;
    using rmsql.Helper;
    using vcdbaPSlib;

    internal class Remove : ICmd
    {
		/// <summary>
		/// -s and -t are required and take one value each; -bypass and -non are switches.
		/// </summary>
		private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
		{
			{ "s", new OptionProperties { ArgCount = 1, Required = true } },
			{ "i", new OptionProperties { ArgCount = 1, Required = false } },
			{ "d", new OptionProperties { ArgCount = 1, Required = false } },
			{ "t", new OptionProperties { ArgCount = 1, Required = true } },
			{ "bypass", new OptionProperties { ArgCount = 0, Required = false } },
			{ "non", new OptionProperties { ArgCount = 0, Required = false } }
		};
		
        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        private string targetserver = "";
        private bool bypass;
        private string timestamp = "";
        private string log = "";

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint ret = 0;
			
			log=RmsShared.log; 
            // Any sub-command text at all is refused.
            if ( subCmd != "" )
            {
                Logger.Write(log, "Error: " + "Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n", Logger.MsgType.Error);
                return 1;
            }	

			//Begin Parameter Validation
			ret = OptionProperties.ValidateFlags(flags, _supportedFlags);
			
            if (ret != 0)
            {
                return ret;
            }	
			
			// Only the server name is upper-cased; the instance and database are kept exactly as
			// typed.
			virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0];
            }

            if (flags.ContainsKey("d"))
            {
                database = flags["d"][0];
            }

            timestamp = flags["t"][0];
            // The target is always the local machine, and both the SQL object and the checks in
            // Execute are run against it.
            targetserver = Dns.GetHostName().ToUpper();
            bypass = flags.ContainsKey("bypass");

            return ret;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint ret = 0;
            SQLObject sqlobj = null;
            bool bProcessRunning;
            string strRMErrorCode;

            try
            {
                bProcessRunning = false;
                RmsShared.CreateSQLObject(targetserver, ref sqlobj);

                // Either check failing ends the command with 1 and skips the removal.
                if (RmsShared.PreRunCheck(targetserver, virtualserver, instance, database, bProcessRunning) == false)
                {
                    return (ret = 1);
                }
                if (InServ.Inservecheck(targetserver) == false)
                {
                    return (ret = 1);
                }

                // -bypass skips the check that ties the timestamp's copy to this virtual server.
                if (!bypass)
                {
                    RmsShared.CheckOwnerName(timestamp, virtualserver);
                }

                Logger.Write(log, "<<Remove/clean function called>>", Logger.MsgType.Info);
                RmsShared.RemoveClean(timestamp, virtualserver, database, instance);
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Failed to remove the Virtual Copy [" + timestamp + "]\n", Logger.MsgType.Error);
                Logger.Write(log, "Exception: " + rme.ToString(), Logger.MsgType.Info);
                // The code is shown in hex unless every bit of RmsBaseErrorCode is set in it; in
                // that case it is shown as "RMS" followed by the low 16 bits in decimal, so low
                // bits of 0x002A give RMS42.
                strRMErrorCode = "0x" + String.Format("{0:X}", rme.ErrorCode);
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                {
                    strRMErrorCode = "RMS" + (rme.ErrorCode & 0xFFFFu);
                }
                Logger.Write(log, strRMErrorCode + ": ERROR: " + rme.Message + "\n", Logger.MsgType.Error);
                // The RM error code becomes the command's result; exceptions of any other type are
                // not caught here.
                ret = rme.ErrorCode;
            }
            return ret;
        }		

        /// <summary>
        /// RMSql remove help
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql remove -s <SQL Server> -t <timestamp>");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -t timestamp        The timestamp of virtual copy to remove");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will remove a snapshot for the database test on ");
            Console.WriteLine("      SQL server (SQLServer)");
            Console.WriteLine("");
            Console.WriteLine("              RMSql remove -s SQLServer -t 060507184005");
            Console.WriteLine("");
        }
    }
}
