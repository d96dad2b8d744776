/*
 * Validate copies the flags into instance fields, and Execute reads them, so Validate must run
 * first. Execute raises the remote-copy marker, finds the group from the -rcvv volume, and builds
 * one snapshot name per local volume. It then polls until the group is synced, snapshots the
 * group, and sets any expiration. Finally it records the copy under an owner and, with -r, applies
 * the removal policy. An RmException becomes the return code, while other exceptions propagate; in
 * every case the finally block clears the marker.
 */
namespace rmsql.Commands
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using RM.InFormCLI;
    using RM.Utils;
    using rmsql.Helper;
    using vcdbaPSlib;
    using System.Threading;
	
    /// <summary>
    /// Runs on the replication target. It waits for the group's volumes to sync, snapshots them
    /// read-only, records the copy and then clears the remote-copy state.
    /// </summary>
    internal class RemoteRun : ICmd
    {
		/// <summary>
		/// Only -s and -ps are required, so Validate indexes them directly. Every other field keeps
		/// its default unless its flag is present.
		/// </summary>
		private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>
		{
			{ "s", new OptionProperties { ArgCount = 1, Required = true } },
			{ "i", new OptionProperties { ArgCount = 1, Required = false } },
			{ "d", new OptionProperties { ArgCount = 1, Required = false } },
			{ "ps", new OptionProperties { ArgCount = 1, Required = true } },
			{ "rcvv", new OptionProperties { ArgCount = 1, Required = false } },
			{ "t", new OptionProperties { ArgCount = 1, Required = false } },
			{ "w", new OptionProperties { ArgCount = 1, Required = false } },
			{ "r", new OptionProperties { ArgCount = 0, Required = false } },
			{ "exp", new OptionProperties { ArgCount = 1, Required = false } },
			{ "user", new OptionProperties { ArgCount = 1, Required = false } },
			{ "non", new OptionProperties { ArgCount = 0, Required = false } }
		};
		
        private string virtualserver = "";
        private string instance = "(local)";
        private string database = "";
        /// <summary>
        /// Stays empty when -t is omitted. It feeds the snapshot names, the repository record and
        /// the SetRCOn and SetRCOff calls.
        /// </summary>
        private string timestamp = "";
        private string primaryserver = "";
        /// <summary>
        /// Kept as the raw text and parsed only in Execute. A malformed -w therefore surfaces there
        /// as an RmException, after the marker has been raised.
        /// </summary>
        private string waittime = "";
        private string rcgroupvv = "";
        /// <summary>
        /// True when -r is present. Here -r asks for removal, whereas in the policy command -r
        /// turns removal off.
        /// </summary>
        private bool shouldRemoveVC;
        private uint expirationTime;
        /// <summary>
        /// Marks that -exp was given at all, separately from its value. Both a missing -exp and
        /// -exp 0 end up setting no expiration.
        /// </summary>
        private bool isExpiration;
        /// <summary>
        /// An empty value makes Execute fall back to the Windows account running the process.
        /// </summary>
        private string clientUserName = "";
        private string log = "";

		/// <summary>
		/// Returns the ValidateFlags code, InvalidUserInput for a bad -exp, or 0.
		/// </summary>
		public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
		{
			uint retVal = 0;
			
			log=RmsShared.log; 

			//Begin Parameter Validation
			retVal = OptionProperties.ValidateFlags(flags, _supportedFlags);
			
            if (retVal != 0)
            {
                return retVal;
            }	
			
            // Only the server name is upper-cased. The instance, database and primary server are
            // kept as typed.
            virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0];
            }

            if (flags.ContainsKey("d"))
            {
                database = flags["d"][0];
            }

            primaryserver = flags["ps"][0];

            if (flags.ContainsKey("t"))
            {
                timestamp = flags["t"][0];
            }

            if (flags.ContainsKey("rcvv"))
            {
                rcgroupvv = flags["rcvv"][0];
            }

            if (flags.ContainsKey("w"))
            {
                waittime = flags["w"][0];
            }

            if (flags.ContainsKey("exp"))
            {
                isExpiration = true;
                // TryParse rejects negative, non-numeric and overflowing text, but accepts "0".
                // isExpiration is already true by then, but on failure Validate returns before
                // Execute can run.
                if (!UInt32.TryParse(flags["exp"][0], out expirationTime))
                {
                    Logger.Write(log, "The expiration [-exp] must be a number of hours.\n", Logger.MsgType.Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
            }
			
			if (flags.ContainsKey("user"))
			{
			    clientUserName = flags["user"][0];
			}

            shouldRemoveVC = flags.ContainsKey("r");

            return retVal;
        }

        /// <summary>
        /// Returns 0 on success or the first failing code. When -r is given, it returns the result
        /// of ApplyPolicyAndRemoveVCs instead.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            uint retVal;
            RCObject rcobject = null;
            SQLObject sqlobj = null;
            RmSqlObject rmsqlobj = null;
            retVal = 0;

            RmsShared.CreateSQLObject(virtualserver, ref sqlobj);
            Logger.Write(log, "<<REMOTERUN>>\n", Logger.MsgType.Message);
            // Execute raises the remote-copy marker here. The finally block always clears it,
            // including on early returns, so the SetRCOff call on the failure path runs twice
            // there.
            RmsShared.SetRCOn(virtualserver, instance, database, timestamp);

            Logger.Write(log, "Server is:" + virtualserver + " Target is:" + primaryserver, Logger.MsgType.Info);

            string rcgroup = "";
            // Declared outside the try so that the failure path after the group snapshot can still
            // delete every name in it.
            ArrayList newVVNames = new ArrayList();

            RemoteCopyUtilNet rcutil = new RemoteCopyUtilNet();

            try
            {
                RmsShared.CreateRCObject(primaryserver, ref rcobject);
                // rcgroup starts empty and is filled from the volume given with -rcvv. All later
                // group calls use it.
                rcutil.GetRcGroupFromVV(rcgroupvv, ref rcgroup);
                ArrayList vvNames = null;
                ArrayList vvIds = null;


                // If this call fails, the run stops here.
                retVal = rcutil.GetRcGroupLocalVVNamesAndIds(rcgroup, ref vvNames, ref vvIds);

                if (retVal != 0)
                {
                    Logger.Write(log, "Failed to get the volumes of Remote Copy group [" + rcgroup + "]\n", Logger.MsgType.Error);
                    return retVal;
                }
                else
                {
                    Logger.Write(log, "rcgroup : " + rcgroup + " rcgroupvv: " + rcgroupvv + " vv counts: " + vvNames.Count, Logger.MsgType.Message);

                    // Names are added in the index order of vvIds, and newVVNames keeps that
                    // order.
                    for (int i = 0; i < vvIds.Count; i++)
                    {

                        // Snapshot names combine the volume id and the timestamp. For example, id
                        // 42 with timestamp 060507184005 gives rc42_ro_060507184005.
                        String newVvSnapshotName = "rc" + vvIds[i] + "_ro_" + timestamp;
                        Logger.Write(log, "New VV will be named. " +newVvSnapshotName, Logger.MsgType.Message);

                        newVVNames.Add(newVvSnapshotName);

                    }
                }
				
				// Defaults to 120 seconds between sync checks. The -w value is read in seconds, so
				// 30 gives 30000 ms.
				int waitTimeInMilliseconds = 120000;
				
				if (waittime != "")
				{
					// The upper bound keeps the multiplication from overflowing: 2147483 seconds
					// gives 2147483000 ms, which is still below Int32.MaxValue. A value of 0 is
					// allowed and makes the loop check without pausing. The thrown RmException is
					// handled by the catch below and returns 1.
					if (!Int32.TryParse(waittime, out waitTimeInMilliseconds) || waitTimeInMilliseconds < 0 || waitTimeInMilliseconds > Int32.MaxValue / 1000)
						throw new RmException("The wait time [-w] must be a number of seconds", 1);
					waitTimeInMilliseconds = waitTimeInMilliseconds*1000;
				}
				
				// Wait so that melt is finished and VVs are synced.
				do
				{
					// The sleep comes before the first check, so even a group that is already
					// synced waits one full interval. The loop ends only when AreRcGroupVVsSynced
					// returns true.
					Thread.Sleep(waitTimeInMilliseconds);
					
				}while(!rcutil.AreRcGroupVVsSynced(rcgroup));

                retVal = InFormCliNet.CreateGroupSv(vvNames, newVVNames, true);

                // If the group snapshot fails, every name it may have created is deleted.
                if (retVal != 0)
                {
                    for (int i = 0; i < newVVNames.Count; i++)
                    {
                        InFormCliNet.RemoveVV((string)newVVNames[i]);
                    }
                    RmsShared.SetRCOff(virtualserver, instance, database, timestamp, "1");
                    return 1;
                }
				
				
                // Starts as the current time but is only used when an expiration is set. Otherwise
                // the recorded string stays empty.
                DateTime ExpirationTime = DateTime.Now;
                if (isExpiration)
                {
                    // An -exp value of 0 sets no volume expiration, and no expiration time is
                    // recorded.
                    if (expirationTime != 0)
                    {
                        // Uses the local clock, so -exp 24 gives now plus 24 hours. Each snapshot
                        // then receives the same hour count.
                        ExpirationTime = DateTime.Now.AddHours(expirationTime);
						for (int i = 0; i < newVVNames.Count; i++)
				        {
				            InFormCliNet.SetExpirationTime((string)newVVNames[i], expirationTime);
				        }
                    }
                }
                
                string ExpirationTimeString = "";
                // The DateTime is converted with the current culture's default format.
                if (isExpiration == true && expirationTime != 0) ExpirationTimeString = ExpirationTime.ToString();
				
                Logger.Write(log, "UPDATE repository", Logger.MsgType.Info);
                // The repository object is created for the local host name, not for the -s server.
                RmsShared.CreateRmSqlObject(System.Net.Dns.GetHostName().ToUpper(), ref rmsqlobj);
                string owner;
                // An owner passed with -user takes precedence over the Windows account running the
                // process.
                if (clientUserName != "")
                {
                    owner = clientUserName;
                }
                else
                {
                    owner = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                }
                Logger.Write(log, "owner name:" + owner, Logger.MsgType.Info);

                // Records the copy under the -s server, the instance, the database and the
                // timestamp, together with the group and the owner. The expiration string is empty
                // when none was set.
                retVal = rmsqlobj.UpdateCreate(virtualserver,
                                               instance,
                                               database,
                                               timestamp,
                                               rcgroup,
                                               ExpirationTimeString,
                                               owner
                                               );
                                               


                // A repository update failure ends the run with its code.
                if (retVal != 0)
                {
                    Logger.Write(log, "Error during updating the Repository\n", Logger.MsgType.Error);
                    return retVal;
                }

                if (shouldRemoveVC == true)
                {
                    Logger.Write(log, "\nThe number of Virtual Copies exceed the limit specified in the policy. The oldest Virtual Copy will be removed.\n", Logger.MsgType.Error);
                    // Overwrites retVal, so the policy result becomes the method's return value.
                    retVal = RmsShared.ApplyPolicyAndRemoveVCs(virtualserver, instance, database);
                }
            }
            catch (RmException rme)
            {
                Logger.Write(log, "Exception: " + rme.ToString(), Logger.MsgType.Info);
                string strRMErrorCode = "0x" + String.Format("{0:X}", rme.ErrorCode);
                // Same error-code formatting as Remove: codes carrying the 0xC3020000 bits are
                // shown as RMS plus the low 16 bits.
                if ((rme.ErrorCode & RmsShared.RmsBaseErrorCode) == RmsShared.RmsBaseErrorCode)
                {
                    strRMErrorCode = "RMS" + (rme.ErrorCode & 0xFFFFu);
                }
                Logger.Write(log, strRMErrorCode + ": ERROR: " + rme.Message + "\n", Logger.MsgType.Error);
                // The exception's code replaces retVal, and it is returned after the finally block
                // runs.
                retVal = rme.ErrorCode;
            }
            finally
            {
                // Runs after every return inside the try, including the early failure returns, and
                // always passes the status "1".
                RmsShared.SetRCOff(virtualserver, instance, database, timestamp, "1");
            }
            return retVal;
        }	

        /// <summary>
        /// RMSql remoterun help
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql remoterun -s <SQL Server> -ps <primary server> -rcvv <volume> -t <timestamp>");
            Console.WriteLine("                      [-i <SQL instance>] [-d <database>] [-w <seconds>] [-exp <hours>] [-user <owner>] [-r]");
            Console.WriteLine("\nRuns on the secondary server of a Remote Copy: waits until the group of the volume is");
            Console.WriteLine("synchronized, snapshots its volumes and records the virtual copy.");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
            Console.WriteLine("      -ps primary server  The server that started the Remote Copy.");
            Console.WriteLine("      -rcvv volume        A volume of the Remote Copy group.");
            Console.WriteLine("      -t timestamp        The timestamp of the virtual copy.");
            Console.WriteLine("      -w seconds          Optional: seconds between synchronization checks (default 120).");
            Console.WriteLine("      -exp hours          Optional: expiration time of the snapshots in hours.");
            Console.WriteLine("      -user owner         Optional: owner of the virtual copy.");
            Console.WriteLine("      -r                  Optional: remove the oldest virtual copies over the policy limit.");
            Console.WriteLine("");
        }
    }
}
