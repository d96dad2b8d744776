/*
 * Implements the setvc command, which changes the expiration of one virtual copy identified by
 * server, instance, optional database and timestamp. Validate stores the options and converts -exp
 * into hours. Execute then checks the timestamp and refuses when the instance's expiration policy
 * is numeric. Otherwise it reads the copy's snapshot XML from the reserve folder, sets the
 * expiration on each name in its read-only list, and records the new expiration date through an
 * RmSqlObject. Execute relies on Validate having run first.
 */
using System;
using System.Collections.Generic;
using RM.InFormCLI;
using RM.Utils;
using System.Collections;
using vcdbaPSlib;
using System.Data.SqlClient;
using System.Net;
using Microsoft.SqlServer.Management.Smo;
using rmsql.Helper;


namespace rmsql.Commands
{
    class SetVC : ICmd
    {
        /// <summary>
        /// -s, -t and -exp are required; -i and -d are optional; each takes one value.
        /// </summary>
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {	
            {"s", new OptionProperties() { ArgCount = 1, Required = true}},
			{"i", new OptionProperties() { ArgCount = 1, Required = false}},
			{"d", new OptionProperties() { ArgCount = 1, Required = false}},
			{"t", new OptionProperties() { ArgCount = 1, Required = true}},
            {"exp", new OptionProperties() { ArgCount = 1, Required = true}}
        };

        private string virtualserver = "";
		private string instance = "(local)";
		private string database = "";
		private string timestamp = "";
		/// <summary>
		/// Hours until expiry, filled by ExtractExpirationTime; 0 leads to a stored expiration date
		/// of "0".
		/// </summary>
		private UInt32 expirationTime;
		private string log;

        public UInt32 Validate(string subCmd, System.Collections.Generic.Dictionary<string, List<string>> flags)
        {
		UInt32 RetVal = ErrorCode.ERROR_SUCCESS;
		
		// Set first so the sub-command error below and everything in Execute can log.
		log = RmsShared.log;
                //Check for any SubCommands
                if (subCmd != "")
                {
                    Logger.Write(log,
                        "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n",
                        Logger.LevelFull);
                    return 1;
                }

                RetVal = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (RetVal != ErrorCode.ERROR_SUCCESS)
                    return RetVal;

			virtualserver = flags["s"][0].ToUpper();
			
			if (flags.ContainsKey("i"))
			 {
				instance = flags["i"][0];
				}

			if (flags.ContainsKey("d"))
			 {
				database = flags["d"][0];
			}
			// Read without a ContainsKey check because -t is marked required in the option table.
			timestamp = flags["t"][0];

            // ExtractExpirationTime fills expirationTime by reference; a non-success code ends
            // validation and is returned unchanged.
            if (flags.ContainsKey("exp"))
            {
                RetVal = RmsShared.ExtractExpirationTime(flags["exp"][0].Trim(), ref expirationTime);
                if (RetVal != ErrorCode.ERROR_SUCCESS)
                {
                    return RetVal;
                }
            }
	
            return RetVal;
        }

        /// <summary>
        /// Returns the first non-success code from timestamp validation, the volume loop or
        /// UpdateCreate, 1 for a numeric policy, or an RmException's code; other exceptions reach
        /// RmSql.Run.
        /// </summary>
        public uint Execute(string subCmd, System.Collections.Generic.Dictionary<string, List<string>> flags, string arguments)
        {

            UInt32 RetVal = ErrorCode.ERROR_SUCCESS;

            //for timestamp validation
            bool backupValidation = true;

            try
            {
		    // A non-success result stops the command before any policy query or volume change.
		    RetVal = RmsShared.ValidateTimestamp(virtualserver, instance, database, timestamp, backupValidation);
            if (RetVal != ErrorCode.ERROR_SUCCESS)
            {
                return RetVal;
            }
		   
			 // create RmUtilsObject object which is used to connect to RmUtils.CLI.Net.dll
            RmUtilsObject rmUtils = null;
            UInt32 policyDbVCs = 0;
            UInt32 policyInstVCs = 0;
            UInt32 policyExpiration = 0;
            bool policyRemoveVC = false;


            RmsShared.CreateRmUtilsObject(System.Net.Dns.GetHostName().ToUpper(), ref rmUtils);
            rmUtils.QueryVirtualCopyPolicy(virtualserver, instance, ref policyDbVCs, ref policyInstVCs, ref policyRemoveVC, ref policyExpiration);

			// With a numeric expiration policy the command returns 1 before any volume is touched.
			if (policyExpiration == (UInt32)policy.ePolicySpecification.numeric)
			{
				Logger.Write(log, "The global policy type is numeric, editing expiration policy  is not allowed\n", Logger.LevelFull);
                    return 1;
			}

			
                string xmlName = timestamp + "_snapshotinfo.xml";
                // Example: -s server1 -t 020409162103 gives DataFilePath +
                // "SERVER1\XMLDoc\reserve\020409162103_snapshotinfo.xml".
                string pathXML = RmsShared.DataFilePath + virtualserver.ToUpper() + @"\XMLDoc\reserve\" + xmlName;
                //Setup the arraylist for filenames
                ArrayList baselist = new ArrayList();
                ArrayList rolist = new ArrayList();
                ArrayList rwlist = new ArrayList();

                //Reading xml
                XmlRepository.getbaseVVsROsRWs(pathXML, ref baselist, ref rolist, ref rwlist, log);

                DateTime now = DateTime.Now;
                // Computed once before the loop, so the recorded date is the start time plus the
                // hours, e.g. -exp 2h gives two hours after this line ran.
                DateTime vcTimeStamp = now.AddHours(expirationTime);
                int i;

                Logger.Write(log, "Setting expiration time [" + expirationTime + "] hours for timestamp [" + timestamp + "]...\n", Logger.LevelFull);
                // Only the read-only list is updated; the loop stops at the first failing name and
                // returns its code, and names before it keep the new expiration.
                for (i = 0; i < rolist.Count; i++)
                {
                    RetVal = InFormCliNet.SetExpirationTime((string)rolist[i], expirationTime);
                    if (RetVal != ErrorCode.ERROR_SUCCESS)
                    {
                        Logger.Write(log, "Error during setting expiration date for [" + (string)rolist[i] + "]\n", Logger.LevelFull);
                        return (RetVal);
                    }
                }

                // With 0 hours "0" is kept; otherwise the culture-dependent DateTime.ToString()
                // text of the computed time is stored.
                string expirationDate = "0";

                //if the expiration time is not set (forever) pass "0"
                //else use the current time + the expiration time
                if (expirationTime != 0)
                    expirationDate = vcTimeStamp.ToString();

                RmSqlObject rmSqlObject = null;
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmSqlObject);

				RetVal = rmSqlObject.UpdateCreate(virtualserver,
								instance,
								database,
								timestamp,
								"",
								expirationDate,
								"");

                // A failed update is logged and its code returned, while the volumes above already
                // carry the new expiration.
                if (RetVal == ErrorCode.ERROR_SUCCESS)
			 {
				Logger.Write(log, "Expiration time [" + expirationTime + "] hours for timestamp [" + timestamp + "] was set successfully.\n", Logger.LevelFull);
				}
			 else
			 {
					 Logger.Write(log, "Error [" + RetVal + "] setting Expiration time [" + expirationTime + "] hours for timestamp [" + timestamp + "].\n", Logger.LevelFull);
			 }
            }
            catch (RmException Exc) //RM.Utils.RmException
            {
                Logger.Write(log, "Exception: " + Exc.ToString(), Logger.LevelTraceOnly);
                string code;
                // Hex form by default, e.g. an ErrorCode of 255 is shown as 0xFF.
                code = "0x" + string.Format("{0:X}", Exc.ErrorCode);

                // When all bits of RmsBaseErrorCode are set in the code, the low 16 bits are shown
                // in decimal instead, e.g. low bits 0x000A give RMS10.
                if ((Exc.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                {
                    code = "RMS" + (Exc.ErrorCode & 0x0000ffff);
                }

                Logger.Write(log, code + ": ERROR: " + Exc.Message + "\n", Logger.LevelFull);

                RetVal = Exc.ErrorCode;

            }
            return RetVal;
        }//End fn Execute

        /// <summary>
        /// Printed by RmSql.ExecuteCommand when Validate returns a non-success code.
        /// </summary>
        public void Usage()
        {
                Console.WriteLine("\nUSAGE:");
                Console.WriteLine("      RMSql setvc -s <SQL Server> [-i <instance>] [-d <database>]");
                Console.WriteLine("                    <-t timestamp> [-exp <time>{h|H|d|D}]");
                Console.WriteLine("\nOptions:");
                Console.WriteLine("      -s SQL Server        SQL server for which database belongs");
                Console.WriteLine("      -i SQL instance      SQL server instance for which database belongs");
                Console.WriteLine("                           Optional: if not specified, default instance ");
                Console.WriteLine("                                     MSSQLSERVER will be used");
                Console.WriteLine("      -d database          The database of virtual copy");
                Console.WriteLine("                           Optional: if not specified timestamp is assumed to");
                Console.WriteLine("                                     be instance-level");
                Console.WriteLine("      -t timestamp         The timestamp of the virtual copy");
                Console.WriteLine("      -exp <time>{h|H|d|D} Specifies the expiration time for the VC.");
                Console.WriteLine("                           <time> is a positive integer value and ");
                Console.WriteLine("                           is in the range 0-43,800 hours(1825 days).");
                Console.WriteLine("\nExample:");
                Console.WriteLine("      The following command will make the virtual copy 020409162103 expire");
                Console.WriteLine("      after 2 hours");
                Console.WriteLine("");
                Console.WriteLine("             RMSql setvc -s server1 -t 020409162103 -exp 2h");
                Console.WriteLine("");
                Console.WriteLine("      The following command will make the virtual copy (010610214003) of");
                Console.WriteLine("      database master expire after 1 day");
                Console.WriteLine("");
                Console.WriteLine("             RMSql setvc -s server1 -d master -t 010610214003 -exp 1d");
                Console.WriteLine("");
                Console.WriteLine("      Use quotes (\"\") where spaces are included.");
                Console.WriteLine("");
        }
    }
}
