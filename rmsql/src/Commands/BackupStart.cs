/*
 * Parses the options of a backup-start command. The flag table marks -s and -t as required and -i
 * and -d as optional, and each takes one value. Validate checks the flags against that table and
 * then copies the values into fields: the server name is uppercased and the instance defaults to
 * "(local)". Execute returns 0, and Usage prints nothing.
 */
using System;
using System.Collections.Generic;
using vcdbaPSlib;
using RM.Utils;
using rmsql.Helper;

namespace rmsql.Commands
{
    class BackupStart : ICmd
    {
        private static Dictionary<string, OptionProperties> _supportedFlags = new Dictionary<string, OptionProperties>()
        {
            {"s", new OptionProperties(){ArgCount = 1, Required = true}},
            {"i", new OptionProperties(){ArgCount = 1, Required = false}},
            {"d", new OptionProperties(){ArgCount = 1, Required = false}},
            {"t", new OptionProperties(){ArgCount = 1, Required = true}}
        };

        string virtualserver = "";
        string instance = "(local)";
        string database = "";
        string timestamp = "";
        
        String log;

        public uint Validate(string subCmd, Dictionary<string, List<string>> flags)
        {
            uint rc = 0;

            log = RmsShared.log;

            rc = OptionProperties.ValidateFlags(flags, _supportedFlags);
            if (rc != 0) return rc;

            // Indexing the list with [0] would throw if -s were absent, so this line relies on
            // ValidateFlags having returned nonzero for a missing required flag.
            virtualserver = flags["s"][0].ToUpper();

            if (flags.ContainsKey("i")) instance = flags["i"][0];
            if (flags.ContainsKey("d")) database = flags["d"][0];
            timestamp = flags["t"][0];

            return 0;
        }

        public uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments)
        {              
            return 0;
        }

        public void Usage()
        {
            
        }
    }
}
