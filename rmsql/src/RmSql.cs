/*
 * Entry point of the command-line tool. Main passes the arguments to Run, which registers a TCP
 * remoting channel, initializes logging, reads registry settings, checks authorization, prints the
 * banner and parses the arguments into cmdLine. ExecuteCommand maps the command word to a class
 * name, creates that class by reflection as an ICmd, and calls Validate then Execute, or Usage
 * when validation fails. Any exception escaping this path is caught in Run and turns the result
 * into 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using vcdbaPSlib;
using rmsql;
using rmsql.Commands;
using rmsql.Helper;

namespace rmsql
{
    class RmSql
    {
        //Class to handle the commands line options
        private CommandLine cmdLine = new CommandLine();
         /// <summary>
         /// Copied from RmsShared.log after the registry values are read; before that it is still
         /// null.
         /// </summary>
         public string log;

        static int Main(string[] args)
        {
            int RetVal;
            //Create an instance of the class
            RmSql vcRmSqlAdmin = new RmSql();

            // The unsigned result becomes the process exit code; the cast is unchecked by default,
            // so values above int.MaxValue come out negative.
            RetVal = (int)vcRmSqlAdmin.Run(args);

            return RetVal;
        }

        public UInt32 Run(string[] args)
        {
            UInt32 RetVal = ErrorCode.ERROR_SUCCESS;

            try
            {
                // Registered once per run, before any command executes; a later connection failure
                // surfaces as a SocketException handled in the catch below.
                TcpChannel channel = new TcpChannel();
                ChannelServices.RegisterChannel(channel, false);

                RM.Utils.LoggerNet rmSqlLogger = new RM.Utils.LoggerNet();
                rmSqlLogger.Initialize("rmsql");
            
			 // Registry values are loaded before log is taken from RmsShared and before
			 // authorization is checked.
			 RetVal = RmsShared.ReadRegistryValues();
			 if (RetVal != ErrorCode.ERROR_SUCCESS)
			 {
				return RetVal;

			 }
            log = RmsShared.log;
            RetVal = RmsShared.IsAuthorized();
            if (RetVal != ErrorCode.ERROR_SUCCESS)
            {
                return (RetVal);
            }

            Logger.Write(log,
                "\r\nRMSQL: Recovery Manager for MS SQL Server, Version " + RmsShared.recovery_manager_version +
                "\r\nCopyright (C) 2006-2010 ZENTETRA Inc. All rights reserved.\r\n\r\n", Logger.LevelFull);

            // With no arguments the general usage is printed and ERROR_SUCCESS returned, since
            // both checks above passed.
            if (args.Length == 0)
            {
                PrintUsage();
                return (RetVal);
            }

            Logger.Write(log, "**** START of operation *****", Logger.LevelTraceOnly);

            string userInput = "";
                // Example: arguments setvc -s server1 give "setvc -s server1 " with a trailing
                // space; this text is logged and passed to Execute.
                for (int i = 0; i < args.GetLength(0); i++)
           	    {
                userInput = userInput + args[i] + " ";
                }
            
            Logger.Write(log, "User original input string: " + userInput + "\n", Logger.LevelTraceOnly);
            // Fills the Cmd, SubCmd and Flags values that ExecuteCommand reads.
            cmdLine.Parse(args);
            
            RetVal = ExecuteCommand(userInput);
			} //End of try
            
            catch (Exception Exc)
            {
                // Matching is by text: any exception whose full text, inner exceptions included,
                // mentions SocketException gets the connection hint instead of the generic ERROR
                // line.
                Logger.Write(log, "Exception: " + Exc.ToString() + "\n", Logger.LevelTraceOnly);
                RetVal = 1;

                //SocketException because we cannot connect to the agent
                if(Exc.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    Logger.Write(log, Exc.Message + "\n", Logger.LevelFull);
					Logger.Write(log, "If you changed the connection port then please restart the Recovery Manager for SQL service on the target server.\n", Logger.LevelFull);
                }
                else
                Logger.Write(log, "ERROR: " + Exc.Message + "\n", Logger.LevelFull);
            }

            Logger.Write(log, "**** END of operation. Result: " + RetVal + " *****", Logger.LevelTraceOnly);
            return (RetVal);
        }

        //Dictionary holding command object name
        static private Dictionary<string, string> _cmdList = new Dictionary<string, string>()
{
   {"analyze","rmsql.Commands.Analyze"},
   {"backup","rmsql.Commands.Backup"},
   {"bkupstatus","rmsql.Commands.BackupStatus"},
   {"bpstart","rmsql.Commands.BackupStart"},
   {"create","rmsql.Commands.Create"},
   {"clean","rmsql.Commands.Remove"},
   {"deletebackup","rmsql.Commands.DeleteBackup"},
   {"display","rmsql.Commands.Display"},
   {"jobclean","rmsql.Commands.JobClean"},
   {"listbackup","rmsql.Commands.ListBackup"},
   {"listhost","rmsql.Commands.ListHost"},
   {"mail","rmsql.Commands.Mail"},
  {"migrate","rmsql.Commands.Migrate"},
   {"mount","rmsql.Commands.Mount"},
   {"policy","rmsql.Commands.Policy"},
   {"portconfig","rmsql.Commands.Port"},
   {"postbackup","rmsql.Commands.PostBackup"},
   {"remoterun","rmsql.Commands.RemoteRun"},
   {"remove","rmsql.Commands.Remove"},
   {"report","rmsql.Commands.Report"},
   {"repository","rmsql.Commands.Repository"},
   {"restore","rmsql.Commands.Restore"},
   {"setvc","rmsql.Commands.SetVC"},
   {"timeconfig","rmsql.Commands.Time"},
   {"unmount","rmsql.Commands.UnMount"},
   {"update","rmsql.Commands.Update"},
   {"xml","rmsql.Commands.Xml"}
};  //We have an entry here for each command, note remove and clean are both mapped onto the Remove command

        //The execution logic
        private uint ExecuteCommand(string userInput)
        {
            // Returns InvalidUserInput for an unknown command word, Command.FAILURE when the
            // mapped class cannot be loaded, or whatever Validate or Execute returns.
            Type t;
            ICmd cmd;
            string strTypeName;
            UInt32 RetVal = ErrorCode.ERROR_SUCCESS;

            //Check the command is valid
            if (!_cmdList.ContainsKey(cmdLine.Cmd))
            {
                // An unknown command prints the usage and fails.
                Logger.Write(log,
                    "Command [" + cmdLine.Cmd + "] not found, please see the usage for supported commands.\n",
                    Logger.LevelFull);
                PrintUsage();
                return (uint)ExitCodes.InvalidUserInput;
            }

            //Find the mapping between cmd and object
            strTypeName = _cmdList[cmdLine.Cmd];
            Logger.Write(log, "Command: " + cmdLine.Cmd + " Class:" + strTypeName, Logger.LevelTraceOnly);

            //Create instance of the class through reflection
            t = System.Type.GetType(strTypeName);
            // The type name is looked up by its full name in this assembly. Renaming a command
            // class without updating _cmdList ends up here, and the command fails.
            if (t == null)
            {
                Console.WriteLine("Fatal Error! Class implementation [{0}[ not found for command [{1}]", cmdLine.Cmd, strTypeName);
                Logger.Write(log, "Fatal Error! Class implementation " + cmdLine.Cmd + " not found for command " + strTypeName
                    , Logger.LevelFull);
                return Command.FAILURE;
            }

            // Needs a parameterless constructor and an ICmd implementation; otherwise
            // CreateInstance or the cast throws, and Run's catch returns 1.
            cmd = (ICmd)System.Activator.CreateInstance(t);


            //Run the command
            RetVal = cmd.Validate(cmdLine.SubCmd, cmdLine.Flags);
            if (RetVal == ErrorCode.ERROR_SUCCESS)
            {
                RetVal = cmd.Execute(cmdLine.SubCmd, cmdLine.Flags, userInput);
            }
            else
                cmd.Usage();

            return RetVal;
        }

        //Prints general format showing commands
        private void PrintUsage()
        {
                // Prints fixed text only; it does not read _cmdList.
                Console.WriteLine("\nUsage:\n");
                Console.WriteLine("      RMSql.exe <command> [options] <arguments>\n");
                Console.WriteLine("\nCommand is one of the following:\n");
                Console.WriteLine("      analyze");
                Console.WriteLine("      backup");
                Console.WriteLine("      create");
                Console.WriteLine("      deletebackup");
                Console.WriteLine("      display");
                Console.WriteLine("      listbackup");
                Console.WriteLine("      mount");
                Console.WriteLine("      policy");
                Console.WriteLine("      portconfig");
                Console.WriteLine("      remove");
                Console.WriteLine("      report");
                Console.WriteLine("      repository");
                Console.WriteLine("      restore");
                Console.WriteLine("      setvc");
                Console.WriteLine("      timeconfig");
                Console.WriteLine("      unmount");
                Console.WriteLine("\n");
                Console.WriteLine("\nOptions:");
                Console.WriteLine("      Specific for each command");
                Console.WriteLine("\n");
                Console.WriteLine("\narguments:");
                Console.WriteLine("      Specific for each command");
                Console.WriteLine("\n");
                Console.WriteLine("To see usage for each command:");
                Console.WriteLine("      RMSql command ?");
                Console.WriteLine("\n");
            }
    }
}
