/*
 * Turns raw command-line tokens into a lowercased command word, an optional lowercased sub-command
 * and a table of flags. Each flag holds the plain tokens that follow it. PrintParsedOutput echoes
 * the result. Parse must run first, because it creates Flags and resets Cmd and SubCmd.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using vcdbaPSlib;
using RM.Utils;
using RM.InFormCLI;
using Microsoft.Win32;
using rmsql.Helper;
namespace rmsql
{
    internal class CommandLine
    {
        private string[] _args;

        #region public members
        public string Cmd { get; set; }
        public string SubCmd { get; set; }
        /// <summary>
        /// Keys are flag names without the leading - or / and keep the case they were typed in. A
        /// switch with no values maps to an empty list.
        /// </summary>
        public Dictionary<String, List<String>> Flags { get; set; }
        #endregion


        #region parse
        
        /// <summary>
        /// Plain tokens count as command words only until the first flag. After that, every plain
        /// token becomes a value of the most recent flag. Example: create -s SRV -d db extra gives
        /// Cmd "create", s=[SRV] and d=[db, extra].
        /// </summary>
        public void Parse(string[] args)
        {
            String currentFlag = "";
            _args = args;

            Flags = new Dictionary<string, List<string>>();
            Cmd = "";
            SubCmd = ""; 
            foreach (String arg in _args)
            {
                // to remove empty(efficiency) or space(escape char) strings
                if (arg.Trim() == "")
                    continue;
                // check the parameter
                if (currentFlag == "" && arg[0]!='-' && arg[0]!='/')
                {                    
                    // The first plain token becomes Cmd and each later one overwrites SubCmd, so
                    // with create a b only "b" survives as SubCmd.
                    if (Cmd == "")                    
                        Cmd = arg.ToLower();                    
                    else
                        SubCmd = arg.ToLower();
                }
                else if (arg[0] == '-' || arg[0] == '/')
                {
                    currentFlag = arg.Substring(1);//cut off the - or /
                    if (Flags.ContainsKey(currentFlag))
                    {
                        // A repeated flag restarts with an empty list, so the last occurrence
                        // wins: -d a -d b leaves d=[b].
                        Flags.Remove(currentFlag);
                    }
                    List<string> values = new List<string>();
                    Flags.Add(currentFlag, values);
                }
                else
                {
                    if (currentFlag.Length != 0 && Flags.ContainsKey(currentFlag))
                        Flags[currentFlag].Add(arg);
                }
            }
        }

        #endregion

        #region print for debugging purpose
        public void PrintParsedOutput()
        {
            

            Console.WriteLine("Command {0} SubCommand {1} ", Cmd, SubCmd);
            // The command line is logged at LevelFull, while the per-flag detail below goes only
            // to the trace level.
            Logger.Write(RmsShared.log, "Command " + Cmd + " SubCommand " + SubCmd, Logger.LevelFull);
            foreach (KeyValuePair<string, List<string>> entry in Flags)
            {
                string flag = entry.Key;
                List<string> values = entry.Value;
                Console.WriteLine("Flag " + flag + " values count " + values.Count);
                Logger.Write(RmsShared.log, "Flag " + flag + " values count " + values.Count, Logger.LevelTraceOnly);
                for (int i = 0; i < values.Count; i++)
                {
                    Console.WriteLine(values[i]);
                    Logger.Write(RmsShared.log, values[i], Logger.LevelTraceOnly);
                }
            }
        }//end PrintParsedOutput
        
        #endregion
    }//end CommandLine
}
