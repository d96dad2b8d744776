/*
 * Reports or moves the repository on the local host. Validate stores the -a destination, after
 * checking that it parses as a path and trimming trailing backslashes, and stores whether -r was
 * given. Execute, which relies on those fields, asks an RmSqlObject for the current repository
 * path. It then either logs that path or creates the destination folder and moves the repository
 * there. RmException failures are turned into a logged error code and returned.
 */
using System;
using System.Collections.Generic;
using rmsql.Helper;
using vcdbaPSlib;
using System.IO;
using System.Net;

namespace rmsql.Commands
{
    class Repository : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags;
        private string alterLocation = "";
        /// <summary>
        /// True only when -r is given; it is passed to MoveRepository unchanged.
        /// </summary>
        bool retainOrignal = false;
        private string log;

        #region ICmd Members

        /// <summary>
        /// validate command line inputs
        /// </summary>
        /// <param name="subCmd">
        /// "?" requests help; otherwise unused
        /// </param>
        /// <param name="flags">
        /// flags
        /// </param>
        /// <returns>
        /// 0 if success
        /// non-zero if did not pass validation
        /// </returns>
        public uint
        Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            UInt32 retCode = CliCommandErrCode.SUCCESS;
            log = RmsShared.log;
            // "?" ends validation with 1 before any flag is checked.
            if (subCmd == "?")
            {
                return 1;

            }

            // Flag validation runs only when flags were given, so a bare command passes and
            // Execute then just prints the current location.
            if (flags.Count != 0)
            {
                retCode = OptionProperties.ValidateFlags(flags, _supportedFlags);
                if (retCode != CliCommandErrCode.SUCCESS)
                {
                    return retCode;
                }
            }

            if (flags.ContainsKey("a"))
            {
                alterLocation = flags["a"][0];
                try
                {
                    // The result is not kept; GetFullPath is called only so that a malformed path
                    // throws and is reported here.
                    string fullPath = Path.GetFullPath(alterLocation);
                    // Trailing backslashes are removed, so "D:\Repo\" becomes "D:\Repo"; a drive
                    // root such as "C:\" becomes "C:".
                    alterLocation = alterLocation.TrimEnd('\\');
                }
                catch (Exception ex)
                {
                    Logger.Write(log, alterLocation + " is not a valid path : " + ex.Message + "\n", Logger.ERR_LEVEL_ERROR_UI);
                    return (1);
                }
            }

            retainOrignal = flags.ContainsKey("r");
            return CliCommandErrCode.SUCCESS;
        }


        public UInt32
        Execute(string subCmd,
                 Dictionary<string, List<string>> flags,
                 string arguments)
        {
            RmSqlObject rso = null;
            UInt32 errCode = CliCommandErrCode.SUCCESS;

            string repositoryPath = "";

            try
            {
                /* Local Server only ~ alter location */
                RmsShared.CreateRmSqlObject(Dns.GetHostName().ToUpper(), ref rso);
                // The current path is read before any move, so the message can name where the
                // repository came from.
                rso.GetRepositoryPath("", "", "", out repositoryPath);

                if (alterLocation != "")
                {
                    // The destination folder is created when it does not already exist, before
                    // MoveRepository is called.
                    if (!Directory.Exists(alterLocation))
                    {
                        Directory.CreateDirectory(alterLocation);
                    }
                    rso.MoveRepository("", "", "", alterLocation, retainOrignal);
                    Logger.Write(log, "Moved repository from " + repositoryPath + " to " + alterLocation +
                                            "\\Data\\\n", Logger.ERR_LEVEL_INFO_UI);
                }
                else
                {
                    Logger.Write(log, "Current Repository Location: " + repositoryPath +
                                            "\n", Logger.ERR_LEVEL_INFO_UI);
                }
            }
            catch (RM.Utils.RmException rmexp)
            {
                Logger.Write(log, "Exception: " + rmexp.ToString(), Logger.ERR_LEVEL_DEBUG);
                string hexErrCode = "0x" + String.Format("{0:X}", rmexp.ErrorCode);
                // When all the SQL_CLI_LAYER bits are set, the message shows "RMS" followed by the
                // decimal code with those bits cleared. Otherwise it shows the raw code in hex;
                // for example, 255 is shown as "0xFF".
                if ((rmexp.ErrorCode & RM.Utils.CliErrCode.SQL_CLI_LAYER) == RM.Utils.CliErrCode.SQL_CLI_LAYER)
                {
                    hexErrCode = "RMS" + (rmexp.ErrorCode & ~RM.Utils.CliErrCode.SQL_CLI_LAYER);
                }

                Logger.Write(log, hexErrCode + ": ERROR: " + rmexp.Message + "\n", Logger.ERR_LEVEL_ERROR_UI);
                // The RmException's code becomes the command's return value; on success SUCCESS is
                // returned.
                errCode = rmexp.ErrorCode;
            }
            return errCode;
        }

        #endregion

        #region ICmd Members

        public void
        Usage()
        {
            Console.WriteLine("USAGE:");
          
            Console.WriteLine("      RMSql repository [-a <alter destination>] [-r]");
            Console.WriteLine("Options:");
            Console.WriteLine("      -a alter destination         Optional: Move the repository to an alternate location");
            Console.WriteLine("      -r Retain                    Optional: Retains the current data, but changes the repository location to an alternate path");
            Console.WriteLine("");
        }

        #endregion

        static Repository()
        {
            // Both flags are optional; -r takes no argument, so only its presence matters.
            _supportedFlags = new Dictionary<string, OptionProperties>()
            {
                {"a", new OptionProperties{ArgCount = 1, Required = false}},
                {"r", new OptionProperties{ArgCount = 0, Required = false}},
            };
        }
    }
}
