/*
 * Holds the report command's options and checks them: Validate fills virtualserver and
 * outputreport, which Execute then uses.
 */
using System;
using System.Collections.Generic;

using vcdbaPSlib;

namespace rmsql.Commands
{
    partial class Report : ICmd
    {
        /// <summary>
        /// Both flags are required and take one argument each; ValidateFlags checks the given flags
        /// against this table.
        /// </summary>
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties> {
			{ "s"              , new OptionProperties{ ArgCount = 1, Required = true  } },
			{ "output"         , new OptionProperties{ ArgCount = 1, Required = true  } }
         };

        string log;
        string virtualserver = "";
        string outputreport = "";

        public Report()
        {
        }

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnValue = 0;
            log = Helper.RmsShared.log;
            returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (returnValue != 0)
            {
                return returnValue;
            }

            virtualserver = flags["s"][0].ToUpper();

            outputreport = flags["output"][0];

            // Only drive-letter paths count as full: at least three characters with ':' second, so
            // c:\Out passes while c:, Out and \\host\share are rejected.
            bool b_relative = false;
            if (outputreport.Length < 3)
            {
                b_relative = true;
            }
            else if (outputreport[1] != ':')
            {
                b_relative = true;
            }
            if (b_relative)
            {
                Logger.Write(this.log, "ERROR: Full path is required to save the output." + "\n", Logger.LoggingSeverity.CRITICAL);
                return 1;
            }           
            // A missing trailing backslash is added, e.g. c:\MyReport becomes c:\MyReport\, so a
            // file name can be appended directly.
            if (outputreport[outputreport.Length - 1] != @"\"[0])
            {
                outputreport = outputreport +@"\"[0];
            }

            return 0;
        }
    }
}
