/*
 * Exposes a remotable object whose methods run on the host machine. They read and write the
 * product's registry settings, check for a NetBackup install and validate its commands, run
 * external programs, and handle files and directories. The constructor sets up three things: the
 * system drive, the remote log path and a report-file helper. Every logging call writes to that
 * one log path, and the helper holds a read file between getBinaryFileContent and
 * closeBinaryFileHandle. ValidateNBUInstallation drives exec, which starts a process, applies an
 * optional timeout and returns output and exit code; GenerateRMReport uses CreateCLIProcess
 * instead.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using RM.Utils;
using System.Runtime.Remoting;
using Microsoft.Win32;
using System.IO;

using Microsoft.SqlServer.Management.Smo;


namespace vcdbaPSlib
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a remoting client holds a proxy and each call runs in
    /// the process that created the instance, against that machine's registry, files and processes.
    /// </summary>
    [Serializable]
    public class SQLObject : MarshalByRefObject
    {
        #region registry
        /// <summary>
        /// Full key path including the hive name, the form Registry.GetValue takes; NetBackup's
        /// Install Type and INSTALLDIR values are read from here.
        /// </summary>
        const string REG_NBU_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion";
        #endregion

        #region directory
        /// <summary>
        /// Holds the SystemDrive environment value, such as C:, or null when the variable is not
        /// set; filled in by the constructor.
        /// </summary>
        public string sysdrive = "";
        /// <summary>
        /// Log file that every logging call in the class writes to; built once in the constructor.
        /// </summary>
        string remotelog;

        /// <summary>
        /// Carries the read state for a data file across calls, so getBinaryFileContent and
        /// closeBinaryFileHandle must run on the same instance and in that order.
        /// </summary>
        private ReportFileUtil ReportFileHandler;
       
        #endregion

        #region package

        public SQLObject()
        {
            #region drive
            sysdrive = Environment.GetEnvironmentVariable("SystemDrive");
            Console.WriteLine(String.IsNullOrEmpty(sysdrive)?"doesn't exist":sysdrive);
            #endregion
            #region log file 
            string logPath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "LogFilePath", null);
            // The registry path is used as a prefix with no separator added, so it has to end in a
            // backslash; if LogFilePath is missing the null concatenates as empty, leaving just
            // the bare file name.
            remotelog = logPath + "rmsql_remote.log";
            #endregion


            #region report tracking
                        ReportFileHandler = new ReportFileUtil();
            #endregion
        }

        /// <summary>
        /// Opens the file through the shared helper, which reports the size by reference, then asks
        /// it for that many bytes; returns null when the open fails. Pairs with
        /// closeBinaryFileHandle, which calls the helper's CloseReadDataFile.
        /// </summary>
        public byte[] getBinaryFileContent(string sPathToRead)
        {
            long fileSize = 0;
            if (ReportFileHandler.OpenReadDataFile(sPathToRead, ref fileSize))
            {
                return ReportFileHandler.ReadDataStream(fileSize);

            }
            return null;
        }

        public void closeBinaryFileHandle()
        {
            ReportFileHandler.CloseReadDataFile();
        }

        /// <summary>
        /// Runs RMReport.cmd into an emptied temp folder. It returns true, setting the file's full
        /// path and name through the ref arguments, only when exactly one file is found there.
        /// Otherwise it returns false and leaves both arguments unchanged.
        /// </summary>
        public bool GenerateRMReport(ref string sOutputFilePath,ref string sOutputFileName)

        {
            //set up the command
            string rmPath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "InstallPath", null);
            // Drops the last four characters of InstallPath to get the base folder; a 14-character
            // path keeps its first 10. A null value or one shorter than four characters makes this
            // line throw.
            rmPath = rmPath.Remove(rmPath.Length - 4);
            string tmpPath = rmPath + @"goodies\temp\";
            // Mono reads a backslash in the arguments as an escape, so the folder is passed with '/'.
            string args = "/path=\"" + tmpPath.Replace('\\', '/') + "\"";
            // Deleting and recreating the folder leaves it empty, so any file found afterwards
            // came from this report run.
            if (System.IO.Directory.Exists(tmpPath))
            {
                System.IO.Directory.Delete(tmpPath, true);
            }
            System.IO.Directory.CreateDirectory(tmpPath);


            // CreateCLIProcess waits for the script to exit and only logs a launch failure, so
            // this method goes on to count files either way.
            CreateCLIProcess(args,rmPath + @"goodies\RMReport.cmd");

            // Waits a further ten seconds after the script has exited before listing the folder.
            System.Threading.Thread.Sleep(10000);
            DirectoryInfo di = new DirectoryInfo(tmpPath);
            FileInfo[] files = di.GetFiles();
            int fileCount = files.Length;
            // Zero files and more than one file both mean failure; only a single file is taken as
            // the report.
            if (fileCount == 0)
            {
                return false;
            }
            else if (fileCount != 1)
            {
                return false;
            }
            else
            {
                sOutputFilePath = files[0].FullName;
                sOutputFileName = files[0].Name;
                return true;
            }
        }

        /// <summary>
        /// Creates a subkey and values in window registry
        /// </summary>
        /// <param name="point"></param>
        /// <param name="commandKeyPath"></param>
        public void CreateInjectionReg(string comm, string point, UInt32 sleep, string commandKeyPath)
        {

            // An existing key is removed with all its subkeys and values before being recreated,
            // so only point and sleep remain afterwards; the path is relative to
            // HKEY_LOCAL_MACHINE.
            RegistryKey commKey = Registry.LocalMachine.OpenSubKey(commandKeyPath);

            if (commKey != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(commandKeyPath);

                commKey.Close();
            }
            commKey = Registry.LocalMachine.CreateSubKey(commandKeyPath);
            commKey.SetValue("point", point);
            // Stored as a REG_DWORD; the UInt32 parameter keeps it within the DWORD range.
            commKey.SetValue("sleep", sleep, RegistryValueKind.DWord);
            commKey.Close();
        }
        /// <summary>
        /// Removes the key under HKEY_LOCAL_MACHINE together with its subkeys; a key that does not
        /// open is left alone and nothing is reported.
        /// </summary>
        public void RemoveInjectionReg(string commKey)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(commKey);
            if (key != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(commKey);
                key.Close();

            }

        }
        /// <summary>
        /// Returns 0 only when the given version equals the product's Version value exactly, case
        /// included. A mismatch or a failed registry read returns 1. A missing value reads as null
        /// and so mismatches any non-null argument.
        /// </summary>
        public uint CheckRemoteVersion(string BackupVersion)
        {
            string currentVersion = "";
            try {
                currentVersion = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull,
                         "Version", null);
            }
            catch (Exception exc)
            {
                return 1;
            }
            if (BackupVersion != currentVersion)
                return 1;
            return 0;
        }

        #region OperationOnRemoteRegistries

        /// <summary>
        /// Dispatches on the operation name and returns 0 on success or 1 on failure, logging any
        /// caught exception. For clear and KeyExist the name is a subkey path under
        /// HKEY_LOCAL_MACHINE. For get, getDword, set and setDword it is a value under the product
        /// key. outValue is written only by the two get operations.
        /// </summary>
        public int OperateRemoteReg(string operation, string valueName, string inValue, ref string outValue)
        {
            int rstValue = 0;

            if (operation == "clear")
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(valueName);
                    if (key != null)
                    {
                        // DeleteSubKey removes only a key without subkeys; a key that has any
                        // throws, which lands in the catch and returns 1.
                        Registry.LocalMachine.DeleteSubKey(valueName);
                        key.Close();
                       
                    }

                }
                catch (Exception e) { 
                    Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                    rstValue = 1;

                }
            }
            else if (operation == "KeyExist")
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(valueName);
                    if (key != null)
                    {
                        key.Close();
                        // Here the result is the answer rather than a status: 1 when the key opens
                        // and 0 when it does not.
                        rstValue = 1;
                    }
                    else
                    {
                        rstValue = 0;
                    }

                }
                catch (Exception e) { 
                  
                    Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                    rstValue = 1;
                }
            }
            else if (operation == "get")
            {
                try
                {

                    // A missing value puts null in outValue with a 0 result; a value that is not a
                    // string makes the cast throw and returns 1.
                    outValue = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull,
                         valueName, null);

                }
                catch (Exception e) { 
                    Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                    rstValue = 1;
                }
            }
            else if (operation == "getDword")
            {
                try
                {

                    // Unboxing to int throws when the value is missing (null) or is not a DWORD,
                    // giving 1; a stored 42 comes back as "42".
                    int dwordValue = (int)Registry.GetValue(GlobalKeys.RegProdKeyFull,
                         valueName, null);
                    outValue = dwordValue.ToString();

                }
                catch (Exception e) { 
                    Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                    rstValue = 1; 
                }
            }
            else if (operation == "set")
            {
                try
                {
                    // Registry.SetValue creates the product key if it does not exist, then writes
                    // the value as a string.
                    Registry.SetValue(GlobalKeys.RegProdKeyFull, valueName, inValue);
                    GlobalKeys.Flush();

                }
                catch (Exception e) {
                    Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                    rstValue = 1;


                }
            }
            else if (operation == "setDword")
            {
                try
                {
                    // int.Parse rejects text that is not a 32-bit integer, such as "abc" or
                    // "3000000000", and that failure returns 1.
                    Registry.SetValue(GlobalKeys.RegProdKeyFull, valueName, int.Parse(inValue), RegistryValueKind.DWord);
                    GlobalKeys.Flush();

                }
                catch (Exception e) {
                     Logger.Write(remotelog, e.ToString(),Logger.LevelTraceOnly);
                     rstValue = 1;
                }
            }

            else
            {
                // Operation names are matched exactly and case-sensitively; anything else,
                // including null, is logged and returns 1.
                Logger.Write(remotelog, "operateRemoteReg: Unsupported operation.",Logger.LevelTraceOnly);
                rstValue = 1;

            }
            return rstValue;
        }
        #endregion

        #region NBU

        /// <summary>
        /// Returns the data folder and makes sure it exists. When DataFilePath is empty or absent,
        /// it is derived from InstallPath and written back, so later calls read the stored value.
        /// For example, an InstallPath of D:\Product\ yields D:\Product\Data\.
        /// </summary>
        public string getDataPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path",Logger.LevelTraceOnly);
            string data_path = Registry.GetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", "").ToString();
            Logger.Write(remotelog, "DataFilePath:" + data_path,Logger.LevelTraceOnly);
            if (data_path.Equals(""))
            {
                string install_path = Registry.GetValue(GlobalKeys.RegProdKeyFull, "InstallPath", "").ToString();
                // InstallPath is appended to directly, so it needs a trailing backslash.
                data_path = install_path + "Data\\";
                Registry.SetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", data_path);
                GlobalKeys.Flush();
                Logger.Write(remotelog, "new DataFilePath:" + data_path,Logger.LevelTraceOnly);

            }
            // CreateDirectory also creates any missing parent folders.
            if (!System.IO.Directory.Exists(data_path))
            {
                System.IO.Directory.CreateDirectory(data_path);
            }
            return data_path;
        }

        /// <summary>
        /// Unlike getDataPath, overwrites DataFilePath with InstallPath plus Data\ even when a
        /// value is already set, and creates no folder; it always returns 0.
        /// </summary>
        public int SetDataPath()
        {
            Logger.Write(remotelog, "Set the SQL Recovery Manager data path",Logger.LevelTraceOnly);
            string install_path = Registry.GetValue(GlobalKeys.RegProdKeyFull, "InstallPath", "").ToString();
            string data_path = install_path + "Data\\";
            Registry.SetValue(GlobalKeys.RegProdKeyFull, "DataFilePath", data_path);
            GlobalKeys.Flush();
            return 0;
        }

        /// <summary>
        /// Returns NetBackup's Install Type string, or null when the value or key is absent;
        /// ValidateNBUInstallation treats null as not installed.
        /// </summary>
        public string isNBUinstalled()
        {
            Logger.Write(remotelog,"Checking NBU installation",Logger.LevelTraceOnly);
            return (string)Registry.GetValue(REG_NBU_PATH, "Install Type", null);
        }


        /// <summary>
        /// Picks the folder from the install type. Any type containing Client gets NetBackup\ under
        /// INSTALLDIR, and every other type gets NetBackup\db\class\. Requires the Install Type
        /// value to be present.
        /// </summary>
        public string getNBUincludesFile()
        {
            Logger.Write(remotelog, "Get the NBU include files",Logger.LevelTraceOnly);
            string nbu_install_path = (string)Registry.GetValue(REG_NBU_PATH, "INSTALLDIR", null);
            string nbu_model = isNBUinstalled();
            if (nbu_model.Contains("Client"))
            {
                return nbu_install_path + @"NetBackup\";
            }
            else
            {
                return nbu_install_path + @"NetBackup\db\class\";
            }
        }

        #endregion
        #region File Operation

        public bool FileExist(string file)
        {
            if (System.IO.File.Exists(file))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing file is skipped rather than passed to File.Delete.
        /// </summary>
        public void DeleteFile(string file)
        {
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);

            }
        }

        /// <summary>
        /// Creates the folder, with any missing parents, only when it is absent.
        /// </summary>
        public void verifyDir(string dir)
        {
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);

            }
        }

        /// <summary>
        /// Directory.Delete without the recursive flag removes only an empty folder; a non-empty or
        /// missing folder throws, and the exception is discarded, so the call returns silently.
        /// </summary>
        public void DeleteDir(string dir)
        {
            try
            {
                System.IO.Directory.Delete(dir);
            }
            catch (Exception e) { 
            }
        }

        public bool DirExist(string dir)
        {
           return System.IO.Directory.Exists(dir);

        }

        /// <summary>
        /// Save the content to the specified file name.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="filename"></param>
        public void saveXMLPlain(string content, string filename)
        {

            // FileMode.Create replaces any existing file, so the content overwrites rather than
            // appends; closing the writer flushes the text, written in the StreamWriter default
            // UTF-8, and closes the stream too.
            System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            System.IO.StreamWriter writer = new System.IO.StreamWriter(fs);
            writer.Write(content);
            writer.Close();

        }

        /// <summary>
        /// Read the XML plain content from the specified filename
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string GetXMLPlain(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                string str;
                // Encoding comes from a byte order mark when present, otherwise UTF-8.
                System.IO.StreamReader reader = new System.IO.StreamReader(filename);
                str = reader.ReadToEnd();

                reader.Close();

                Logger.Write(remotelog,"content returned for XMLfile:" + filename,Logger.LevelTraceOnly);

                return str;


            }
            else
            {
                Logger.Write(remotelog,"XMLfile:" + filename + " is not exist.",Logger.LevelTraceOnly);
                // Null signals a missing file; an existing empty file returns an empty string
                // instead.
                return null;

            }


        }
        #endregion

        #region Validation

        /// <summary>
        /// Starts the program with no window and blocks until it exits, with no time limit. Output
        /// is not captured and the exit code is not read. A start failure is logged and not
        /// rethrown, so callers cannot tell it happened.
        /// </summary>
        public void CreateCLIProcess(String args, String executable_name)
        {
            try
            {
                Process CLIProcess = new Process();
                CLIProcess.StartInfo.UseShellExecute = false;
                CLIProcess.StartInfo.FileName = executable_name;

                CLIProcess.StartInfo.Arguments = args;
                CLIProcess.StartInfo.CreateNoWindow = true;

                CLIProcess.Start();
                CLIProcess.WaitForExit();
            }
            catch (Exception exc)
            {
                Logger.Write(remotelog, "Create process error:" + exc.Message);

            }

        }


        /// <summary>
        /// Validate NBU installation
        /// </summary>
        /// <param name="targetserver"></param>
        /// <param name="policyname"></param>
        /// <param name="nbuschedule"></param>
        /// <param name="nbubkupserver"></param>
        /// <param name="checkBackupCmd"></param>
        /// <returns></returns>
        public uint ValidateNBUInstallation(string targetserver, string policyname, string nbuschedule, string nbubkupserver,
            bool checkBackupCmd)
        {
            // Returns 0 when every check passes and otherwise throws RmException. The checks run
            // in order: install type present, the chosen command exits 0 on -help, INSTALLDIR
            // present, then a model-specific check. A master server verifies policy and schedule
            // only when the given backup server is this machine and checkBackupCmd is true. A
            // client checks it can reach the backup server.
            string args = "-help";
            string nbu_install_path;
            string result = "";
            string exe;
            int ec = -1;
            string nbu_model = isNBUinstalled();
            if (nbu_model == null)
            {
                throw new RM.Utils.RmException("Target server [" + targetserver
                + "] does not have Veritas Netbackup installed", 1);
            }
            if (checkBackupCmd)
            {
                exe = "bpbackup.exe";
            }
            else
            {
                exe = "bprestore.exe";
            }
            try
            {
                // Timeout 0 makes exec wait without limit; the bare exe name is resolved through
                // the search path, and any exception, such as a failure to start, is reported as
                // not found.
                exec(exe, args, 0, false, ref ec);
                Logger.Write(remotelog, "NetBackup validation result:" + ec,Logger.LevelTraceOnly);
            }
            catch (Exception e)
            {
                throw new RM.Utils.RmException("[" + exe
                + "] not found in the path", 1);
            }
            if (ec == 0)
            {
                Logger.Write(remotelog, exe + " is validated.",Logger.LevelTraceOnly);
            }
            else
            {
                // A nonzero code is passed on as the exception's code.
                throw new RM.Utils.RmException("Veritas Netbackup is not functioning properly. Please validate your NBU configuration", (uint)ec);
            }
            nbu_install_path = (string)Registry.GetValue(REG_NBU_PATH, "INSTALLDIR", null);
            if (nbu_install_path == null)
            {
                throw new RM.Utils.RmException("Could not open NBU registry. Please verify the NBU installation", 1);
            }
            if (nbu_model.Equals("NetBackup Master Server"))
            {
                // Case-insensitive compare against the local machine name; a different server
                // skips the policy check entirely.
                if (String.Compare(nbubkupserver, Environment.MachineName, true) == 0)
                {
                    if (checkBackupCmd)
                    {

                        // Lists the policy's schedules; any nonzero exit is taken to mean the
                        // policy does not exist.
                        result = exec(nbu_install_path + @"NetBackup\bin\admincmd\bpplsched.exe", QuoteArgument(policyname) +
                            " -M " + QuoteArgument(nbubkupserver) + " -L", 0, true, ref ec);

                        if (ec == 0)
                        {
                            // A substring test on the listing, so the schedule name passes if it
                            // appears anywhere in the output.
                            if (!result.Contains(nbuschedule))
                            {
                                //no schedule found.
                                throw new RM.Utils.RmException("The policy [" + policyname
                                    + "] and schedule [" + nbuschedule + "] pair you specified do not exist", 1);
                            }
                            else
                            {
                                Logger.Write(remotelog, "The policy [" + policyname
                                       + "] and schedule [" + nbuschedule + "] check complete\n", Logger.LevelTraceOnly);
                            }
                        }
                        else
                        {
                            //no policy found.


                            throw new RM.Utils.RmException("The policy [" + policyname
                                + "] does not exist\n", 1);

                        }
                    }
                }

            }
            else if (nbu_model.Equals("NetBackup Client"))
            {
                //Check the accessibility of NBU backup server from a client machine

                result = exec(nbu_install_path + @"NetBackup\bin\bpclntcmd.exe", "-get_remote_host_version " + QuoteArgument(nbubkupserver), 60000, true, ref ec);

                // Waits up to 60 seconds; if exec kills the command on timeout, ec stays -1 and
                // reaches the Invalid Master Server branch. Codes 25 and 48 get their own
                // messages.
                if (ec != 0)
                {
                    if (ec == 25)
                    {
                        throw new RM.Utils.RmException("Cannot connect to [" +
                            nbubkupserver.ToUpper() + "]; socket error.", 1);
                    }
                    else if (ec == 48)
                    {
                        throw new RM.Utils.RmException("Unable to connect to Master Server [" +
                            nbubkupserver.ToUpper() + "]", 1);
                    }
                    else
                    {
                        throw new RM.Utils.RmException("Invalid Master Server [" +
                            nbubkupserver.ToUpper() + "]", 1);
                    }


                }
            }
            else
            {
                // Any install type other than the exact master server and client strings is
                // rejected.
                throw new RM.Utils.RmException("Recovery Manager for SQL does NOT support this particular NetBackup model.", 1);
            }
            return 0;
        }

        /// <summary>
        /// Quotes a single command line argument so it cannot add further arguments
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string QuoteArgument(string value)
        {
            // Null and empty both become an empty string, so nothing is added to the command line
            // for that argument.
            if (String.IsNullOrEmpty(value))
            {
                return value ?? "";
            }
            // Each double quote becomes backslash-quote so it stays inside the argument.
            string escaped = value.Replace("\"", "\\\"");
            int trailing = 0;
            // Counts backslashes at the end so they can be doubled and the closing quote is not
            // read as escaped; for C:\dir\ the count is 1 and the result is C:\dir\\ wrapped in
            // double quotes.
            while (trailing < escaped.Length && escaped[escaped.Length - 1 - trailing] == '\\')
            {
                trailing++;
            }
            return "\"" + escaped + new string('\\', trailing) + "\"";
        }

        /// <summary>
        /// Exec a command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <param name="timeout">milisec</param>
        /// <param name="needOutput"></param>
        /// <param name="exitcode"></param>
        /// <returns></returns>
        public string exec(String command, String args, int timeout, bool needOutput,
             ref int exitcode)
        {
            // Starts the command and returns its captured standard output, or an empty string when
            // output is not requested or the process is killed. exitcode starts at -1 and keeps
            // that value on a kill. A positive timeout in milliseconds bounds the wait, while zero
            // or less waits until the process ends. A failure to start is not caught.
            Logger.Write(remotelog,"<<exec>>",Logger.LevelTraceOnly);
            string result = "";
            bool exited = true;
            exitcode = -1;
            Process Exec = new Process();
            Logger.Write(remotelog,"Command: " + command + " Args: " + args + " \n",Logger.LevelTraceOnly);
            Exec.StartInfo.FileName = command;
            Exec.StartInfo.UseShellExecute = false;
            Exec.StartInfo.Arguments = args;
            Exec.StartInfo.CreateNoWindow = true;
            Exec.StartInfo.RedirectStandardOutput = needOutput;
            Exec.Start();

            if (timeout > 0)
            {
                exited=Exec.WaitForExit(timeout);
            }
            // exited stays true when no timeout was given, so that path waits without limit.
            if (!exited)
            {
                 Logger.Write(remotelog,"The command " + command + " timed out after timeout value:" + timeout + "\n",Logger.LevelTraceOnly);
                 Exec.Kill();
            }
            else
            {
                if (needOutput)
                {
                    // Reading to the end before the final wait collects all output; the following
                    // WaitForExit then lets the process finish after the stream closes.
                    result = Exec.StandardOutput.ReadToEnd();
                    Exec.WaitForExit();
                }
                else
                {
                    Exec.WaitForExit();
                }

                if (Exec.HasExited)

                {

                    exitcode = Exec.ExitCode;
                    Logger.Write(remotelog,"Exit Code: " + exitcode + " Result: " + result + " \n",Logger.LevelTraceOnly);
                }



            }

            // Releases the process resources; the killed case reaches here too.
            Exec.Close();
            return result;

        }
        #endregion
        #endregion
    }
}
