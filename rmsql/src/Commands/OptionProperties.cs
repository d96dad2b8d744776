using System;
using System.Collections.Generic;
using RM.Utils;
using rmsql.Helper;
using vcdbaPSlib;

namespace rmsql.Commands
{
    /// <summary>
    /// This class is uesd to hold the metadata about each option supported by the Command 
    /// </summary>
    class OptionProperties
    {
        #region Public Properties

        /// <summary>
        /// Argument Count - 1 for options which require an argument, 0 for flags
        /// </summary>
        public uint ArgCount { get; set; }

        /// <summary>
        /// Argument Required - true for mandatory options and false for non-mandatory 
        /// </summary>
        public bool Required { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// This method verifies if the subcommand supplied by the user is valid or not
        /// </summary>
        /// <param name="subCmd">Subcommand to be validated.</param>
        /// <param name="supportedSubCmds">List of sub-commands supported by this command.</param>
        /// <returns>true if subcommand is valid, false otherwise.</returns>
        public static bool ValidateSubCmd(string subCmd, string[] supportedSubCmds)
        {
            // Comparison is ordinal and case-sensitive, so "Clean" does not match "clean".
            bool isValid = false;
            foreach (string supportedSubCmd in supportedSubCmds)
            {
                if (string.Equals(supportedSubCmd, subCmd))
                {
                    isValid = true;
                    break;
                }
            }

            if (!isValid)
            {
                Console.WriteLine("Error: '{0}' is not a valid subcommand.", subCmd);
            }


            return isValid;
        }

        /// <summary>
        /// This method validates the flags(with the arguments) passed by the user for a 
        /// particular command with all the metadata supported, inc it will check in case
        /// of any missing required inputs.
        /// </summary>
        /// <param name="flags">Flags object which holds all the options passed by the user</param>
        /// <param name="supportedFlags">List of supported flags.</param>
        /// <returns>Zero if flags are valid, non-zero otherwise</returns>
        public static uint ValidateFlags(Dictionary<string, List<string>> flags,
                                         Dictionary<string, OptionProperties> supportedFlags)
        {
            // validate if the user passed in no input or passed the help command
            if (flags.Count == 0 || flags.ContainsKey("?")) return (uint)ExitCodes.InvalidUserInput;

            // Only the minimum value count is checked; extra values are allowed, and commands read
            // only the first one.
            foreach (KeyValuePair<string, List<string>> pair in flags)
            {
                string key = pair.Key;
                List<string> flagValues = flags[key];

                // see if the command's supported flag list contains this flag
                if (!supportedFlags.ContainsKey(key))
                {
                    Logger.Write(RmsShared.log, "Error: Invalid option [-" + key + "] specified.\n\n", Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
                if (flagValues.Count < supportedFlags[key].ArgCount)
                {
                    Logger.Write(RmsShared.log, "Error: Value for option [-" + key + "] is missing.\n\n", Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
            }

            // verify if mandatory options are all present
            foreach (KeyValuePair<string, OptionProperties> pair in supportedFlags)
            {
                string key = pair.Key;
                // check for mandatory options
                bool isMandatory = supportedFlags[key].Required;
                if (isMandatory && !flags.ContainsKey(key))
                {
                    Logger.Write(RmsShared.log, "Error: Required option [-" + key + "] is missing.\n\n", Logger.RMSAction.TUI_Error);
                    return (uint)ExitCodes.InvalidUserInput;
                }
            }

            return (uint)ExitCodes.Success;
        }

        #endregion
    }
}
