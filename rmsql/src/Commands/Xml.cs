/*
 * Holds the xml command's options and parses them into fields: -s is required and upper-cased, and
 * -i is optional.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using vcdbaPSlib;

namespace rmsql.Commands
{
    partial class Xml : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties> {
            { "s"      , new OptionProperties{ ArgCount = 1, Required = true  } },
            { "i"      , new OptionProperties{ ArgCount = 1, Required = false } }
        };

        string log;
        string virtualserver = "";
        /// <summary>
        /// instance stays (local) unless -i is given, in which case the given value is upper-cased.
        /// </summary>
        string instance = "(local)";

        public Xml()
        {
        }

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint returnValue = 0;
            log = Helper.RmsShared.log;
            // A non-zero result from the flag check is returned as it is, and the fields are left
            // unchanged.
            returnValue = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if ( returnValue != 0 )
            {
                return returnValue;
            }

            virtualserver = flags["s"][0].ToUpper();
            if (flags.ContainsKey("i"))
            {
                instance = flags["i"][0].ToUpper();
            }

            return 0;
        }
    }
}
