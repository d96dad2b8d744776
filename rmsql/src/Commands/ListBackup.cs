/*
 * Implements the listbackup command. Validate stores the server, instance, database and timestamp
 * options in fields. Execute reads a per-server repository file as XML text and passes it to
 * NBU_display. NBU_display prints a fixed-width header, finds each Instance element whose name
 * matches the requested instance, and calls IterateInstanceNode for it. IterateInstanceNode walks
 * that instance's Databases and Snapshots siblings and logs one row per snapshot, or, when a
 * timestamp is given, the details of the matching snapshot. A counter passed by reference totals
 * the rows, and Execute depends on Validate having run first for the server name and log handle.
 */
using System;
using System.Collections.Generic;
using RM.Utils;
using System.IO;
using vcdbaPSlib;
using System.Xml;
using rmsql.Helper;

namespace rmsql.Commands
{
    class ListBackup : ICmd
    {
        /// <summary>
        /// Option table checked by ValidateFlags: -s is required and -i, -d and -t are optional,
        /// each taking exactly one value; being static, it is shared by every ListBackup object.
        /// </summary>
        static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties() { ArgCount = 1, Required = true}},
			{"i", new OptionProperties() { ArgCount = 1, Required = false}},
			{"d", new OptionProperties() { ArgCount = 1, Required = false}},
			{"t", new OptionProperties() { ArgCount = 1, Required = false}}
        };

		/// <summary>
		/// Server name from -s, uppercased in Validate; it forms both the folder and the file-name
		/// prefix of the repository path built in Execute.
		/// </summary>
		private string virtualserver = "";
		/// <summary>
		/// Instance name compared case-insensitively against each Instance element's name; it stays
		/// "(local)" when -i is absent.
		/// </summary>
		private string instance = "(local)";
		/// <summary>
		/// Empty means no database filter: every database is listed, and so are the instance-level
		/// snapshots.
		/// </summary>
		private string database = "";
		/// <summary>
		/// Empty means summary mode with one row per snapshot; a value switches to the detail view
		/// of the snapshot whose first child text equals it exactly.
		/// </summary>
		private string timestamp = "";
		/// <summary>
		/// Log handle copied from RmsShared in Validate and used by every later Logger.Write call
		/// in this class, so Execute must run after Validate.
		/// </summary>
		private string log;


        /// <summary>
        /// Returns ERROR_SUCCESS after storing the option values, 1 if a sub-command was given, or
        /// the non-success code from ValidateFlags.
        /// </summary>
        public UInt32 Validate(string subCmd, System.Collections.Generic.Dictionary<string, List<string>> flags)
        {
		UInt32 RetVal = ErrorCode.ERROR_SUCCESS;
		// Set before any logging, including the sub-command error just below.
		log = RmsShared.log;

                //Check for any SubCommands
                if (subCmd != "")
                {
                    Logger.Write(log,
                        "Error: Sub-Command [" + subCmd + "] specified. Sub-Commands are not supported with this command.\n",
                        Logger.LevelFull);
                    return 1;
                }

				 // The unguarded flags["s"][0] below assumes this check has passed for the
				 // required -s option.
				 RetVal = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (RetVal != ErrorCode.ERROR_SUCCESS)
                return RetVal;

		// Uppercased, so -s server1 and -s SERVER1 read the same repository file.
		virtualserver = flags["s"][0].ToUpper();
		 
		if (flags.ContainsKey("i"))
		 {
			instance = flags["i"][0];
			}

		if (flags.ContainsKey("d"))
		 {
			database = flags["d"][0];
		}
		 if (flags.ContainsKey("t"))
		 {
			timestamp = flags["t"][0];
		}

          return ErrorCode.ERROR_SUCCESS;
        }//End fn Validate

        /// <summary>
        /// Returns 1 when the repository file is missing or any exception occurs; otherwise
        /// ERROR_SUCCESS, including when the file exists but reads as empty.
        /// </summary>
        public uint Execute(string subCmd, System.Collections.Generic.Dictionary<string, List<string>> flags, string arguments)
        {
            Logger.Write(log, "<< Listbackup function >>", Logger.LevelTraceOnly);
            try
            {
                string cacheFile = "";
                cacheFile = RmsShared.DataFilePath;
                // Example: with -s server1 the path is DataFilePath + "SERVER1\SERVER1_" +
                // NBUrepository, so each server has its own folder and file.
                cacheFile = cacheFile + virtualserver + "\\" + virtualserver + "_" + RmsShared.NBUrepository;
				string xmlContent = "";

                Logger.Write(log, "Reading NBU repository from: " + cacheFile, Logger.LevelTraceOnly);

                // A missing file is reported as no backup record and returns 1, unlike an empty
                // file, which still ends in success.
                if (File.Exists(cacheFile) != true)
                {
                    Logger.Write(log, "\n- No backup record.", Logger.LevelFull);
                    return 1;
                }
                else
                {
                    // Read the XML file
					xmlContent = XmlRepository.GetXMLPlain(cacheFile, log);
					Logger.Write(log, "NBUxml content: " + xmlContent + "\n", Logger.LevelTraceOnly);
				}

                // An empty read skips parsing, because XmlDocument.LoadXml on an empty string
                // throws, which would turn an empty record into the error path below.
                if (xmlContent.Equals("") == false)
                {
					NBU_display(xmlContent, virtualserver, database, instance, timestamp, log);
                }
                else
                {
                    Logger.Write(log, "\n- Your backup record is currently empty.", Logger.LevelFull);
                }

            }
            catch (Exception Exc)
            {
                // Every exception, including XML parse errors raised inside NBU_display, is logged
                // in full and turned into return code 1.
                Logger.Write(log, "\nListBackup ERROR.\n", Logger.LevelFull);
                Logger.Write(log, Exc.ToString(), Logger.LevelFull);

                return 1;
            }
            return ErrorCode.ERROR_SUCCESS;
        }//End fn Execute

    
        /// <summary>
        /// Walks the siblings after node, the first child of one Instance element, and logs
        /// matching snapshots; count grows by one per printed row and carries over from earlier
        /// calls for other instances.
        /// </summary>
        private void IterateInstanceNode(XmlNode node, string server, string inst,
            string dbname, string timestamp_orig,ref int count,string log)
        {
            XmlNode child;
            XmlNode c_node,ip_node;
			// Label shown in the Database column for instance-level snapshots, which are not tied
			// to one database.
			string dbAll = "ALL";
            string vcTimestamp = "", backupTimestamp = "", strMaster = "",ssvr="",skeyword="",sdir,databaseName;
			
            // Advancing before the first test skips node itself, so the instance name element is
            // never read as Databases or Snapshots.
            while ((node = node.NextSibling) != null)
            {
                if (node.Name.Equals("Databases"))
                {
                    child = node.FirstChild;
                    if (child != null)
                    {
                        do
                        {
							Logger.Write(log, "starting at database level search", Logger.LevelTraceOnly);
							                      
                            if (child.Name.Equals("Database"))
                            {
								// The database name is the text of the Database element's first
								// child; the siblings after that first child are then searched for
								// Snapshots elements.
								databaseName = child.FirstChild.FirstChild.Value;
								Logger.Write(log, "database is :" + databaseName, Logger.LevelTraceOnly);
                                // Both sides are lowercased, so -d Master matches master; an empty
                                // filter accepts every database.
                                if (dbname.Equals("") || dbname.ToLower().Equals(databaseName.ToLower()))
                                {
                                    // get snapshot tag
                                    ip_node = child.FirstChild.NextSibling;
                                    if (ip_node != null)
                                    {
										
										Logger.Write(log, "node is :" + ip_node.Name, Logger.LevelTraceOnly);
										
                                        do
                                        {
                                            if (ip_node.Name.Equals("Snapshots"))
                                            {
                                                c_node = ip_node.FirstChild;
                                                if (c_node != null)
                                                {
													Logger.Write(log, "c_node is: " + c_node.Name, Logger.LevelTraceOnly);
                                                    
													// Summary mode: every Snapshots element yields one
													// row, built from its first child and, when present,
													// the child two places after it.
													if (timestamp_orig.Equals(""))
													{
														vcTimestamp="";
														backupTimestamp = "";
														
														vcTimestamp += c_node.FirstChild.Value;
														
														// Shown when the snapshot has only its first child;
														// if a second child exists, the text of the child
														// after that replaces it.
														backupTimestamp = "In Progress";
														
														if (c_node.NextSibling != null)
														{
															backupTimestamp = c_node.NextSibling.NextSibling.FirstChild.Value;	
														}
	   
														// Column widths 14, 24, 16, 18 and 17 match the
														// header in NBU_display; a negative width
														// left-aligns, so a 12-character timestamp gets two
														// trailing spaces.
														string SnapshotRow = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
														// The SQL Instance column uses the instance field
														// set by Validate.
														strMaster = String.Format(SnapshotRow, vcTimestamp, backupTimestamp, server, instance, databaseName);
														Logger.Write(log, strMaster, Logger.LevelFull);
														count+=1;
            

													}
													else
													{
														// Detail mode: only the snapshot whose first child
														// text equals the -t value is expanded; others print
														// nothing.
														if (timestamp_orig.Equals(c_node.FirstChild.Value))
													{
														XmlNode tp_node = c_node;
														// Children are handled by element name in document
														// order: the row is printed on reaching
														// BackupTimestamp using the VCTimestamp read before
														// it, and the Keyword line under Master shows the
														// last BackupKeyword text read so far in this call.
														do
														{
														    if (tp_node.Name.Equals("VCTimestamp"))
														    {
															    vcTimestamp = tp_node.FirstChild.Value;
														    }
														    else if (tp_node.Name.Equals("BackupTimestamp"))
														    {
															    backupTimestamp = tp_node.FirstChild.Value;
															    string SnapshotRow = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
															    strMaster = String.Format(SnapshotRow, vcTimestamp, backupTimestamp, server, instance, databaseName);
															    Logger.Write(log, strMaster, Logger.LevelFull);
															    count+=1;
        
                                                               
														    }
														    else if (tp_node.Name.Equals("Master"))
														    {
                                                                ssvr = tp_node.FirstChild.Value;
															    Logger.Write(log, "\n\n  Backup Master Server: [" + ssvr + "]\n", Logger.LevelFull);
                                                                Logger.Write(log, "  Keyword: [" + skeyword + "]\n", Logger.LevelFull);
                                                                Logger.Write(log, "  Include List:\n\n", Logger.LevelFull);
                                                              
														    }
														    else if (tp_node.Name.Equals("BackupKeyword"))
														    {
															    skeyword = tp_node.FirstChild.Value;
														    }
														    else if (tp_node.Name.Equals("IncludePath"))
														    {
															    // Each IncludePath element contributes one directory
															    // taken from its Dir attribute.
															    sdir = tp_node.Attributes["Dir"].InnerText;
															    Logger.Write(log, "  " + sdir + "\n\n", Logger.LevelFull);
														    }

														    tp_node = tp_node.NextSibling;
														} while (tp_node != null);
														

													}
													}
													


                                                }

                                                
                                            }
                                            ip_node = ip_node.NextSibling;
                                        } while (ip_node != null);
                                    }
                                }
                            }

                            child = child.NextSibling;
                        } while (child != null);
                    }
                }

                else if (node.Name.Equals("Snapshots") && dbname.Equals(""))
                {
                    // Reached only when no -d filter was given; these instance-level snapshots
                    // follow the same summary and detail steps as the database branch, with ALL as
                    // the database label.
                    c_node = node.FirstChild;
                    if (c_node != null)
                    {
                        if (timestamp_orig.Equals(""))
						{
							vcTimestamp="";
							backupTimestamp = "";
							
							vcTimestamp += c_node.FirstChild.Value;
							
							backupTimestamp = "In Progress";
							
							if (c_node.NextSibling != null)
							{
								backupTimestamp = c_node.NextSibling.NextSibling.FirstChild.Value;	
							}
	   
							string SnapshotRow = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
							strMaster = String.Format(SnapshotRow, vcTimestamp, backupTimestamp, server, instance, dbAll);
							Logger.Write(log, strMaster, Logger.LevelFull);
							count+=1;
            

						}
						else
						{
							if (timestamp_orig.Equals(c_node.FirstChild.Value))
						{
							XmlNode tp_node = c_node;
							do
							{
								if (tp_node.Name.Equals("VCTimestamp"))
								{
									vcTimestamp = tp_node.FirstChild.Value;
								}
								else if (tp_node.Name.Equals("BackupTimestamp"))
								{
									backupTimestamp = tp_node.FirstChild.Value;
									string SnapshotRow = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
									strMaster = String.Format(SnapshotRow, vcTimestamp, backupTimestamp, server, instance, dbAll);
									Logger.Write(log, strMaster, Logger.LevelFull);
									count+=1;
        
                                   
								}
								else if (tp_node.Name.Equals("Master"))
								{
                                    ssvr = tp_node.FirstChild.Value;
									Logger.Write(log, "\n\n  Backup Master Server: [" + ssvr + "]\n", Logger.LevelFull);
                                    Logger.Write(log, "  Keyword: [" + skeyword + "]\n", Logger.LevelFull);
                                    Logger.Write(log, "  Include List:\n\n", Logger.LevelFull);
                                  
								}
								else if (tp_node.Name.Equals("BackupKeyword"))
								{
									skeyword = tp_node.FirstChild.Value;
								}
								else if (tp_node.Name.Equals("IncludePath"))
								{
									sdir = tp_node.Attributes["Dir"].InnerText;
									Logger.Write(log, "  " + sdir + "\n\n", Logger.LevelFull);
								}

								tp_node = tp_node.NextSibling;
							} while (tp_node != null);
							

						}
						}
						


                    }

                }
               
            }
        }

        /// <summary>
        /// Lists the storage checkpoint backups held in the NBU repository
        /// </summary>
        private void NBU_display(string xmlcontent, string server, string dbname, string inst, string timestamp_orig, string log)
        {
            // Parses the whole repository text at once; malformed XML throws XmlException, which
            // Execute's catch turns into return code 1.
            Logger.Write(log, "<<NBU display>>", Logger.LevelTraceOnly);
            XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlcontent);

            string instanceName = "";
            int count = 0;
            string title = "";
			
			bool instAll = false;
			if (inst.Equals("") || inst.Equals("(local)"))
			{
				instAll = true;
			}

            // Same widths as the row format in IterateInstanceNode, so headers line up with the
            // data rows.
            string TitleRow = "{0,-14}{1,-24}{2,-16}{3,-18}{4,-17}\n";
			
			
			
            title = String.Format(TitleRow, "Timestamp", "   Backup Date/Time", "  SQL Server", "SQL Instance", "Database");
            Logger.Write(log, title, Logger.LevelFull);
            title = String.Format(TitleRow, "------------", "----------------------", "--------------", "----------------", "--------");
            Logger.Write(log, title, Logger.LevelFull);


			// GetElementsByTagName finds Instance elements at any depth, in document order.
			XmlNodeList xmlNode_lst = doc.GetElementsByTagName("Instance");
			Logger.Write(log, "the instances no is:" + xmlNode_lst.Count, Logger.LevelTraceOnly);
            for (int i=0;i<xmlNode_lst.Count; i++)
			{
				// The first child of each Instance is taken as its name element; its text is the
				// instance name compared below, and it is the start point handed to
				// IterateInstanceNode.
				XmlNode node = xmlNode_lst.Item(i).FirstChild;
				Logger.Write(log, node.Name, Logger.LevelTraceOnly);
				 
				 instanceName = node.FirstChild.Value;
				 Logger.Write(log, "instance is " + instanceName, Logger.LevelTraceOnly);
				  
				  // Ordinal, case-insensitive comparison, so -i sql1 matches an instance stored as
				  // SQL1.
				  if (instAll && instanceName.Equals(inst,StringComparison.OrdinalIgnoreCase))
				  {
                    	IterateInstanceNode(node, server, inst, dbname, timestamp_orig, ref count, log);                  
				  }
				  else if (instanceName.Equals(inst, StringComparison.OrdinalIgnoreCase)) {
                    	IterateInstanceNode(node, server, inst, dbname, timestamp_orig, ref count, log);
                  }
				
			
            }

          
            // In detail mode count grows once per BackupTimestamp element in the matching
            // snapshot, so it reports rows printed rather than distinct backups.
            Logger.Write(log, "There are " + count + " backups found.\n\n", Logger.LevelFull);
        }

        /// <summary>
        /// Printed by RmSql.ExecuteCommand when Validate returns a non-success code.
        /// </summary>
        public void Usage()
        {
                Console.WriteLine("\nUSAGE:");
                Console.WriteLine("      RMSql listbackup -s <SQL Server> [-i <SQL instance>] [-d <database>] [-t <timestamp>]");
				
                Console.WriteLine("\nOptions:");
                Console.WriteLine("      -s SQL Server       SQL server for which database belongs.");
                Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.");
                Console.WriteLine("                          Optional: if not specified, default instance MSSQLSERVER will be used");
                Console.WriteLine("      -d database         Optional: The database to virtual copy backup.");
                Console.WriteLine("      -t timestamp        Optional: Detail information about the virtual copy");
                Console.WriteLine("");
                Console.WriteLine("\nExample:");
                Console.WriteLine("      The following command will listback of server1 ");
                Console.WriteLine("");
                Console.WriteLine("             RMSql listbackup -s server1 ");
                Console.WriteLine("");
                Console.WriteLine("      Use quotes (\"\") where spaces are included.");
                Console.WriteLine("");
            
          
        }


    }
}
