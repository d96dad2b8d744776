/*
 * Runs the report command and prints its usage text. Execute checks the host and asks its
 * SQLObject to generate a report there. It then copies the generated remote file into the local
 * output folder. Validate in Report.cs leaves that folder path ending in a backslash, so the local
 * file name is appended to it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using vcdbaPSlib;

using RM.Utils;
using Microsoft.Win32;
using rmsql.Helper;

namespace rmsql.Commands
{
    partial class Report
    {
        /// <summary>
        /// Returns 0 once the report is saved, the ValidateServer code for an invalid host, or 1
        /// when report generation or the copy fails.
        /// </summary>
        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            Logger.Write(log, "<<Report>>\n");
            SQLObject sqlObject = null;
            uint returnValue = 0;
            
            returnValue = RmsShared.ValidateServer(virtualserver);
            if (returnValue != 0)
            {
                return returnValue;
            }

            RmsShared.CreateSQLObject(virtualserver, ref sqlObject);

            // To be safe, check the desired output folder on local host and create
            // it if it does not already exist
            
            if (!Directory.Exists(outputreport))
                Directory.CreateDirectory(outputreport);
            Logger.Write(log, "Command to run RMReport on <" + virtualserver + "> and output to <" + outputreport + ">\n", Logger.LOGGER_INFO);
            Logger.Write(log, "This might take a few minutes depending on the amount of information collected..\n", Logger.LOGGER_INFO);
            Logger.Write(log, "Please wait.....\n", Logger.LOGGER_INFO);

            string remoteFileName = "";
            string fileName = "";
            // GenerateRMReport fills in the remote path of the generated file and the local file
            // name by reference; a false result ends the command with 1.
            if (sqlObject.GenerateRMReport(ref remoteFileName, ref fileName))
            {
                // FileMode.CreateNew makes this constructor throw if a file with that name already
                // exists in the output folder.
                FileStream fs = new FileStream(outputreport + fileName, FileMode.CreateNew);
                BinaryWriter writer = new BinaryWriter(fs);
                try
                {
                    // Get the remote file on binary bytes
                    Logger.Write(log, "Getting binary file from [" + remoteFileName + "]");
                    writer.Write(sqlObject.getBinaryFileContent(remoteFileName));
                }
                catch (Exception e)
                {
                    Logger.Write(log, "ERROR: Failed to open generated report file on remote system.", Logger.LOGGER_INFO);
                    Logger.Write(log, e.ToString());
                    // cleanup the file handle
                    sqlObject.closeBinaryFileHandle();
                    fs.Close();
                    return 1;
                }

                // cleanup the file handle
                sqlObject.closeBinaryFileHandle();
                fs.Close();
                Logger.Write(log, "Report file is saved to " + outputreport + fileName + "\n", Logger.LOGGER_INFO);
                Logger.Write(log, "Report is done.\n", Logger.LOGGER_INFO);
            }
            else
            {
                Logger.Write(log, "ERROR: Unable to generate report file on remote system.", Logger.LOGGER_INFO);
                return 1;
            }
         
            return 0;
        }

        /// <summary>
        /// Prints the command syntax; both options shown are the two required flags in
        /// _supportedFlags.
        /// </summary>
        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine(@"      RMSql report -s <WindowsHost> -output <OutputDirectory>");
            Console.WriteLine("Options:");
            Console.WriteLine(@"      -s     WindowHost      Specify a Recovery Manager installed Windows host to run RMREPORT utility.");
            Console.WriteLine(@"      -output OutputFolder   The full path folder to receive the generated report. ");
            Console.WriteLine(@"");

            Console.WriteLine(@"");
            Console.WriteLine(@"Example:");
            Console.WriteLine(@"      The following command will collect remote information related to RM activities.");
            Console.WriteLine(@"");
            Console.WriteLine(@"              RMSql report -s reporthost.example -output c:\MyReport");
            Console.WriteLine(@"");
            Console.WriteLine("      Use quotes (\"\") for names that include spaces.");
            Console.WriteLine(@"Example:");
            Console.WriteLine(@"              RMSql report -s reporthost.example -output ""c:\My Daily Report""");
            Console.WriteLine(@"");
            Console.WriteLine(@"");
                  
        }
    }
}
