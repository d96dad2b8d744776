/*
 * Checks the policy command's flags and stores the parsed values in instance fields, which Execute
 * then reads, so Validate must run first on the same object. Execution has two modes. In query
 * mode (-q), it requires a saved policy record file, reads the current policy through an RM utils
 * object and prints it. In set mode, it reads the current policy, merges in the new instance and
 * database limits or an expiration time, checks that the combined limit stays within 500, writes
 * the policy back and prints what was set.
 */
namespace rmsql.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using RM.Utils;
    using vcdbaPSlib;
    using System.IO;
    using RM.InFormCLI;
    using rmsql.Helper;
	
	internal class Policy : ICmd
	{
		/// <summary>
		/// ValidateFlags checks the given flags against this table; ArgCount is how many values a
		/// flag takes, so -q and -r are plain switches, and only -s is required.
		/// </summary>
		private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
		{
			{ "s", new OptionProperties { ArgCount = 1, Required = true } },
			{ "i", new OptionProperties { ArgCount = 1, Required = false } },
			{ "q", new OptionProperties { ArgCount = 0, Required = false } },
			{ "in", new OptionProperties { ArgCount = 1, Required = false } },
			{ "n", new OptionProperties { ArgCount = 1, Required = false } },
			{ "r", new OptionProperties { ArgCount = 0, Required = false } },
			{ "exp", new OptionProperties { ArgCount = 1, Required = false } }
		};
		
        private string virtualserver = "";
        private string instance = "(local)";
        private bool queryPolicy = true;
        /// <summary>
        /// True means the oldest copy is deleted; only -r clears it, so the default is to delete.
        /// </summary>
        private bool newRemoveVC = true;
        /// <summary>
        /// Zero in these three fields means the option was not given, which is why Validate rejects
        /// an explicit zero for each of them.
        /// </summary>
        private uint newInstVCs = 0;
        private uint newDbVCs = 0;
        private uint newExpiration = 0;
        private string log = "";
        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint retVal = 0;
			
			log = RmsShared.log; 

			retVal = OptionProperties.ValidateFlags(flags, _supportedFlags);
			
            if (retVal != 0)
            {
                return retVal;
            }	
			
			// -s is required, so once ValidateFlags returns 0 its first value is read directly;
			// upper-casing the server and instance names also fixes the case of the record file
			// paths built in Execute.
			virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0].ToUpper();
            }
      				
			// Anything other than -q selects set mode, even when no setting flag is given; the
			// check further down catches that case.
			queryPolicy = flags.ContainsKey("q");
		
			if (queryPolicy == false)
			{
				try
				{
					if (flags.ContainsKey("in")) 
					{
					    // UInt32.Parse throws on a sign, non-digits or a value above uint range,
					    // and the catch turns that into a return of 1; only zero is rejected here,
					    // because the 500 ceiling is applied to the sum in Execute.
					    newInstVCs = UInt32.Parse(flags["in"][0]);
						if (newInstVCs == 0)
						{
							Logger.Write(log, "The instance level virtual copies should within the range of 1 to 500\n", Logger.MsgType.Error);
						    return 1;
						}
					}
				    if (flags.ContainsKey("n")) 
					{
					    newDbVCs = UInt32.Parse(flags["n"][0]);
						if (newDbVCs == 0)
						{
							Logger.Write(log, "The database level virtual copies should within the range of 1 to 500\n", Logger.MsgType.Error);
							return 1;
						}
					}
		        }
		        catch (Exception )
				{
					Logger.Write(log, "The input for [-in] or [-n] was not in the correct format", Logger.MsgType.Error);
					return 1;
				}
				
	            if (flags.ContainsKey("r"))
	            {
	                newRemoveVC = false;	
	            }
				
				string version;
				if (flags.ContainsKey("exp"))
				{
				    // Converts the -exp text into newExpiration through the ref argument; any
				    // nonzero result is passed back unchanged as this command's error code.
				    retVal = RmsShared.ExtractExpirationTime(flags["exp"][0].Trim(), ref newExpiration);
					if (retVal != 0)
					{
						return retVal;
					}
					
					// A result of zero is reported as out of range, which keeps the "zero means
					// not given" rule for newExpiration.
					if (0 == newExpiration)
					{
						Logger.Write(log, "Total number of expiration hours must be between 1 to 43800 hours or 1 to 1825 days. \n", Logger.MsgType.Error);
						return 1;
					}

					// An expiration and count limits are separate policy kinds, so the two cannot
					// be set in one call.
					if (flags.ContainsKey("in") || flags.ContainsKey("n"))
					{
						Logger.Write(log, "Incorrect option specified. Cannot specify [-in] and/or [-n] with [-exp] \n", Logger.MsgType.Error);
						return 1;
					}
					
					version = null;
					// If the returned text is not a well-formed version, the Version constructor
					// below throws and the exception leaves Validate.
					InFormCliNet.GetInFormVersion(ref version);
					Logger.Write(RmsShared.log, "version: " + version, Logger.MsgType.Info);
					// The version is compared part by part as numbers, so "2.10.0" is above "2.3.1".
					if (new Version(version).CompareTo(new Version("2.3.1")) < 0)
					{
						Logger.Write(log, "Current InForm OS is [" + version + "]. The [-exp] option can only be specified with InForm OS 2.3.1 and higher.\n",
							Logger.MsgType.Error);
						return 1;
					}
				}
			}
			else 
			{
				// Query mode only reads the policy, so any option that would set a value is
				// refused.
				if (flags.ContainsKey("in") || flags.ContainsKey("n") || flags.ContainsKey("exp"))
				{
				    Logger.Write(log, "Incorrect option specified. Cannot specify [-in] and/or [-n] OR [-exp] with [-q]\n", Logger.MsgType.Error);
				    return 1;
				}
			}
			
			// Requires at least one action; for example, "-s SRV -r" on its own fails here.
			if (!flags.ContainsKey("in") && !flags.ContainsKey("n") && !flags.ContainsKey("exp") && !flags.ContainsKey("q"))
			{
				Logger.Write(log, "Incorrect option specified. Please specify [-in] and/or [-n] OR [-exp] OR [-q]\n", Logger.MsgType.Error);
				return 1;
			}
				
			// -r only affects count-based policies, so it is refused together with -exp.
			if ((flags.ContainsKey("r")) && (flags.ContainsKey("exp")))
			{
				Logger.Write(log, "Incorrect option specified. Cannot specify [-r] with [-exp]\n", Logger.MsgType.Error);
				return 1;
			}
			
			return 0;
        }

        /// <summary>
        /// Uses the fields filled in by Validate. Both modes query the current policy first, so in
        /// set mode any limit that is not given keeps its stored value.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            RmUtilsObject rmUtilObj = null;
            uint instPolicyCount = 0;
            uint count = 0;
            bool removeOldVC = false;
            uint expTime = 0;
            string targetdir = "";
            uint returnValue = 0;

            Logger.Write(log, "<<policy functions called>>", Logger.MsgType.Info);
            if (queryPolicy)
            {
                targetdir = "";
                string policyFile = "";
                string instPolicyFile = "";

                targetdir = RmsShared.DataFilePath;
				
				// DataFilePath is joined directly to the server name, so it must end in a
				// separator; for server SQL1 and instance (LOCAL) the name is
				// SQL1\SQL1_(LOCAL)_Policy.INST.xml under that folder.
				instPolicyFile = targetdir + virtualserver + "\\" + virtualserver + "_" + instance + "_Policy.INST.xml";
				policyFile = targetdir + virtualserver + "\\" + virtualserver + "_" + instance + "_Policy.xml";
				 
                // Either record file is enough; the error is reported only when both are absent.
                if ( File.Exists(instPolicyFile) == false && File.Exists(policyFile) == false )
                {
                    Logger.Write(log, "No Policy record is found for this query.\n", Logger.MsgType.Error);
                    Logger.Write(log, "By default, a policy limit of 10 is used at both instance and database level.\n\n", Logger.MsgType.Error);
                    return (returnValue = 1);
                }
            }
			
            RmsShared.CreateRmUtilsObject(Dns.GetHostName().ToUpper(), ref rmUtilObj);

			// Fills the database limit (count), the instance limit, the delete-oldest setting and
			// the expiration hours through ref arguments.
			rmUtilObj.QueryVirtualCopyPolicy(virtualserver, 
															instance,
															ref count,
                                                            ref instPolicyCount, 
															ref removeOldVC,
															ref expTime);
															
			if (!queryPolicy)
			{
				// call to set policy template
				uint totalPolicyCount = 0;

				// Count mode: each level takes its new value if its flag was given, or otherwise
				// its current value. With a stored instance limit of 10, "-n 490" gives a sum of
				// 500 and is accepted, while "-n 495" gives 505 and is refused.
				if (0 == newExpiration)
				{
					if (flags.ContainsKey("in"))
					{
						totalPolicyCount += newInstVCs;
						instPolicyCount = newInstVCs;
		    		}
					else 
					{
						totalPolicyCount += instPolicyCount;
					}
					
					if (flags.ContainsKey("n"))
					{
						totalPolicyCount +=	newDbVCs;
						count = newDbVCs;
					}
					else 
					{
						totalPolicyCount += count;
					}

					if (totalPolicyCount > 500)
					{
                       	Logger.Write(log, "\nThe sum of (instance policy + database policy) exceeds the limit of 500.\n", Logger.MsgType.Error);
                        Logger.Write(log, "The sum should be lesser than or equal to 500.\n", Logger.MsgType.Error);
                        returnValue = 1;
						return returnValue;
					}
					
				    removeOldVC = newRemoveVC;
				}
				else 
				{
					// In expiration mode, the counts sent along with the expiration are fixed at
					// 10.
					count = 10;
					instPolicyCount = 10;
					removeOldVC = true;
				}
				rmUtilObj.SetVirtualCopyPolicy(virtualserver, instance, count, instPolicyCount, newRemoveVC, newExpiration);
			}
			
			// Prints the count summary when no expiration is in effect (the stored expTime in
			// query mode, no -exp in set mode), and otherwise prints the expiration in hours; in
			// set mode the printed counts are the values just sent.
			if ((queryPolicy && expTime == 0) || (!queryPolicy && newExpiration == 0))
			{
				Logger.Write(log, "\n\n[" + instance + "] virtual copy policy for Instance:  " + instPolicyCount, Logger.MsgType.Message); 
	                      
	            Logger.Write(log, "\n[" + instance + "] virtual copy policy for Database:  " + count, Logger.MsgType.Message);
	   			
				Logger.Write(log, (queryPolicy ? "\nDelete oldest virtual copy: [" : "\nDelete oldest virtual copy is set to: [") + (removeOldVC ? "YES" : "NO") + "]\n", Logger.MsgType.Message);
			}
			else 
			{
				Logger.Write(log, "\nExpiration time for virtual copy: " + (queryPolicy ? expTime : newExpiration) + " hours\n", Logger.MsgType.Message);
			}
			
			return returnValue;
        }

        /// <summary>
        /// RMSql policy help
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql policy -s <SQL Server> [-i <SQL instance>] [-q] [-exp <time>{h|H|d|D}]");
            Console.WriteLine("                  [-in <instance VC limit>] [-n <database VC limit>] [-r]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s  SQL Server       SQL server for which database belongs");
            Console.WriteLine("      -i  SQL instance     SQL instance for which database belongs");
            Console.WriteLine("                           Optional: Use MSSQLSERVER as default if not specified");
            Console.WriteLine("      -q                   Optional: Query current policy status");
            Console.WriteLine("      -in number           Optional: Number of instance VC to retain within the system");
            Console.WriteLine("      -n  number           Optional: Number of database VC to retain within the system");
            Console.WriteLine("      -r                   Optional: Retain the oldest VC when number of VC exceed");
            Console.WriteLine("                                     its limit. Default is set to retain");
            Console.WriteLine("      -exp <time>{h|H|d|D} Optional: Specifies the expiration time for the Virtual Copy.");
            Console.WriteLine("                                     <time> is a positive integer value and is in the range");
            Console.WriteLine("                                     1 - 43,800 hours (1825 days).");
            Console.WriteLine("\nNote: No new Virtual Copy will be created with combination of number of virtual");
            Console.WriteLine("        copy exceed the limitation and -r option specified");
            Console.WriteLine("");
            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will change the policy of server1 to 12 ");
            Console.WriteLine("");
            Console.WriteLine("             RMSql policy -s server1 -n 12 ");
            Console.WriteLine("");
            Console.WriteLine("      Use quotes (\"\") where spaces are included.");
            Console.WriteLine("");
        }
    }
}
