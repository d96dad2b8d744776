/*
 * Moves the repository of a previous installation into this one's data folder. Validate accepts no
 * sub-command and no flag at all. Execute derives the previous data folder from this
 * installation's data path, and returns 0 when there is none. Otherwise it sets the local agent's
 * DataFilePath setting to the previous folder, then asks an RmSqlObject on the same host to move
 * the repository, in that order. An RmException stops the command and its code is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using RM.Utils;
using vcdbaPSlib;
using rmsql.Helper;

namespace rmsql.Commands
{
    /// <summary>
    /// Handles migrate: moves the repository of a previous installation (the data folder with
    /// \VCDBA\ in place of \RM\) to the data folder of this installation.
    /// </summary>
    class Migrate : ICmd
    {
        private string log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            log = RmsShared.log;
            // Any flag makes the count nonzero, so even a known option is rejected.
            if (subCmd != "" || flags.Count != 0)
            {
                Logger.Write(log, "Error: migrate takes no sub-command and no option.\n", Logger.LevelFull);
                return (uint)ExitCodes.InvalidUserInput;
            }
            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {
            SQLObject sqlobj = null;
            RmSqlObject rmsqlobj = null;
            string result = "";
            string dataPath = RmsShared.InstallPath + @"Data\";
            // Example: C:\Apps\RM\Data\ becomes C:\Apps\VCDBA\Data\; both separator styles are
            // handled.
            string oldRepPath = dataPath.Replace("\\RM\\", "\\VCDBA\\").Replace("/RM/", "/VCDBA/");
            // An unchanged path means the install path has no RM segment; this, or a missing
            // folder, counts as nothing to migrate and returns success.
            if (oldRepPath == dataPath || !Directory.Exists(oldRepPath))
            {
                Logger.Write(log, "No previous Data file Location found.\n", Logger.LevelFull);
                return 0;
            }
            try
            {
                string host = Dns.GetHostName().ToUpper();
                RmsShared.CreateSQLObject(host, ref sqlobj);
                sqlobj.OperateRemoteReg("set", "DataFilePath", oldRepPath, ref result);
                RmsShared.CreateRmSqlObject(host, ref rmsqlobj);
                // The install path is passed with its trailing separators trimmed; example:
                // C:\Apps\RM\ becomes C:\Apps\RM.
                rmsqlobj.MoveRepository("", "", "", RmsShared.InstallPath.TrimEnd('\\', '/'), false);
                Logger.Write(log, "Repository[" + oldRepPath + "] with previous installation moved to [" + dataPath + "].\n", Logger.LevelFull);
            }
            catch (RmException rme)
            {
                // Unlike the other commands, no trace line or RMS-formatted code is written here,
                // only the message.
                Logger.Write(log, "ERROR: " + rme.Message + "\n", Logger.LevelFull);
                return rme.ErrorCode;
            }
            return 0;
        }

        public void Usage()
        {
            Console.WriteLine("\nUSAGE:");
            Console.WriteLine("      RMSql migrate");
            Console.WriteLine("\nMoves the repository of a previous installation to the data folder of this one.");
            Console.WriteLine("");
        }
    }
}
