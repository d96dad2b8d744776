using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using Microsoft.Win32;

namespace vcdbaPSlib
{
	/// <summary>
	/// This class defines methods and variables used for logging and tracing in this solution.
	/// </summary>
	public class Logger
	{
        // Levels passed to Write: 1 also shows the entry on the console, 0 writes the log file only.
        public const int LevelFull = 1, LevelTraceOnly = 0;
        public const int LOGGER_INFO = 1, LOGGER_DEBUG = 0;
        public const int ERR_LEVEL_ERROR = 1, ERR_LEVEL_INFO_UI = 1, ERR_LEVEL_ERROR_UI = 1, ERR_LEVEL_DEBUG = 0;
        public static class RMSAction { public const int TUI_Action = 1, TUI_Error = 1, Debug = 0; }
        public static class MsgType { public const int Message = 1, Error = 1, Info = 0; }
        public static class LoggingSeverity { public const int CRITICAL = 1; }

		// An object that contains error messages created in this solution
		private static string outputMessage = null;

        /// <summary>
        /// Initialisation runs once per process, and _init is not guarded against concurrent first
        /// calls.
        /// </summary>
        private static bool _init = false;


        //global trace information
         private static int MaxLogSize = 20971520; //20MB
         private static int MinLogSize = 2097152;  //2MB
         private static int MaxNumFiles = 20;      //20 log files
         private static int MinNumFiles = 5;     //5 log files

         private static int TraceHistory;
         private static int TraceLevel;
         private static int TraceLogSize;
         private static string LogPath;

        /// <summary>
        /// Method to retrieve data log.
        /// </summary>
		public static string LogMessages
		{
			get
			{
                // Each read appends another end marker, so reading the property twice records two
                // endings.
                outputMessage = outputMessage + "\n******* Operation ended   : " + System.DateTime.Now + "\n\n";
				
				return outputMessage;
			}
			set
			{
				// An empty string starts a new session. A non-empty value is kept only after such
				// a reset.
				if (value == "")
				{
					// this will reset the log
					outputMessage = "******* Operation started : " + System.DateTime.Now + "\n\n";
				}
				else
				{
					if (outputMessage != null)
					{
						outputMessage += value;
					}
				}
			}
		}

		/// <summary>
		/// Function to write the string received in parameter to RMSQLAgent.log in the configured log folder
		/// </summary>
		/// <param name="logEntry">The string to be logged.</param>
		public static bool Write(string logEntry)
		{
            string logFilePath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "LogFilePath", null);
            string logFile = logFilePath + "RMSQLAgent.log";
            return (Write(logFile, logEntry, LevelTraceOnly));
        }

        /// <summary>
        /// Overloaded function to trace string.
        /// </summary>
        /// <param name="logFile">The log file to which the logEntry has to be written.</param>
        /// <param name="logEntry">The string to be logged.</param>
        public static bool Write(string logFile, string logEntry)
        {
            return Write(logFile, logEntry, LevelTraceOnly);

        }

        /// <summary>
        /// Errors and warnings reach the console; info stays in the log file.
        /// </summary>
        public static bool Write(string logFile, string logEntry, eSeverity severity)
        {
            return Write(logFile, logEntry, severity >= eSeverity.error ? LevelFull : LevelTraceOnly);
        }

        /// <summary>
        /// Overloaded function to trace a string.
        /// </summary>
        /// <param name="logFile">The log file to which the logEntry has to be written.</param>
        /// <param name="logEntry">The string to be logged.</param>
        /// <param name="level">Error level to be updated.</param>
        public static bool Write(string logFile, string logEntry, int level)
        {
            // At level 1 the entry is also appended to the in-memory LogMessages, but only after
            // that text was reset with "".
            if (level == LevelFull)
            {
                LogMessages = logEntry;
            }

            try
            {
                //Set trace log details
                if (!_init)
                {
                    InitTraceDetails();
                    _init = true;
                }

                string errLogFile; //log file to log errors 
                // Entries go to the "_1" file, for example "RMSQLAgent.log" becomes
                // "RMSQLAgent_1.log". A logFile without ".log" makes IndexOf return -1, Insert
                // throws, and the outer catch drops the entry.
                errLogFile = logFile.Insert(logFile.IndexOf(".log"), "_1");

                if (System.IO.File.Exists(errLogFile))
                {
                    // get size of error log file
                    System.IO.FileInfo fileInfo;

                    fileInfo = new FileInfo(errLogFile);

                    // Rotation is checked before each write, so the active file can exceed
                    // TraceLogSize by one entry.
                    if (fileInfo.Length > TraceLogSize)
                    {
                        //backup the existing log files : numFiles to TraceHistory
                        //Delete the last file 
                        string sNextLogFile;
                        // Files numbered TraceHistory up to MaxNumFiles are deleted first, so
                        // TraceHistory-1 becomes the highest slot before the renames.
                        for (int numFiles = MaxNumFiles; numFiles >= TraceHistory; numFiles--)
                        {
                            sNextLogFile = logFile.Insert(logFile.IndexOf(".log"), "_" + numFiles.ToString());
                            if (System.IO.File.Exists(sNextLogFile))
                            System.IO.File.Delete(sNextLogFile);
                        }

                        // The files are shifted from the highest number down, so each Move targets
                        // a name that was just freed. At the end _1 has become _2 and the next
                        // append starts a new _1.
                        for (int numFiles = TraceHistory;numFiles>1;numFiles--)
                        {
                            sNextLogFile = logFile.Insert(logFile.IndexOf(".log"), "_" + (numFiles-1).ToString());
                            string sCurLogFile = logFile.Insert(logFile.IndexOf(".log"), "_" + numFiles.ToString());
                            if (System.IO.File.Exists(sNextLogFile))
                            System.IO.File.Move( sNextLogFile,sCurLogFile );
                        }
                    }
                }
                else
                {

                    // log the message
                    if (!Directory.Exists(LogPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(LogPath);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                }

                // The directory is created only when the _1 file is missing, so a write into a
                // folder that no longer exists fails and is silently dropped.
                StreamWriter sw = File.AppendText(errLogFile);

                if (sw != null)
                {
                    sw.WriteLine(System.DateTime.Now + ": {0}", logEntry);
                    sw.Close();
                }

                // if debugging write to screen
                if (level >= LevelFull)
                {
                   System.Console.Write(logEntry);
                }

            }
            catch (Exception e)
            {
                // file could be in use
            }
            // The method always returns true, even when the entry was not written.
            return true;
        }

        public static void InitTraceDetails()
        {
            RegistryKey regCurrentVersion = Registry.LocalMachine.OpenSubKey(GlobalKeys.RegProdKey);

            string _InstallPath = regCurrentVersion.GetValue("InstallPath", "").ToString();
            string TraceHistoryStr  = regCurrentVersion.GetValue("TraceHistory","5").ToString();
            string TraceLevelStr    = regCurrentVersion.GetValue("TraceLevel","5").ToString();
            // A value that is not a number falls back to the 2MB minimum.
             try
             {
               TraceLogSize = int.Parse(regCurrentVersion.GetValue("TraceLogSize",MinLogSize).ToString());  //2MB
             }
             catch (Exception ex)
             {TraceLogSize = MinLogSize;}
              
             try
             {
               TraceHistory = int.Parse(TraceHistoryStr);
             }
             catch (Exception ex)
             {TraceHistory = MinNumFiles;}

             try
             {
               TraceLevel = int.Parse(TraceLevelStr);
             }
             catch (Exception ex)
             { TraceLevel = 5;}
             
             // The size is clamped to the 2MB to 20MB range and the history to 5 to 20 files.
             if(TraceLogSize > MaxLogSize) {TraceLogSize = MaxLogSize;}
             else if(TraceLogSize < MinLogSize){TraceLogSize = MinLogSize;}
             if(TraceHistory > MaxNumFiles){TraceHistory = MaxNumFiles;}
             else if(TraceHistory < MinNumFiles){TraceHistory = MinNumFiles;}

             // LogPath comes from InstallPath, while the log file names come from LogFilePath.
             // Only this folder is created here.
             LogPath = _InstallPath +"Log";

             if (!Directory.Exists(LogPath))
             {
                try
                {
                    Directory.CreateDirectory(LogPath);
                }
                catch(Exception e)
                {
                   //Log Directory does not exist. Program continues
                   //some other method warns about log directory
                   //not existing.
                }
             }

            regCurrentVersion.Close();
        }
	}

    /// <summary>
    /// Status levels for Logger.Write.
    /// </summary>
    public static class Output
    {
        public const int DEFAULT_STATUS = 1, DEBUG_STATUS = 0;
    }
}
