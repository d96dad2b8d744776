/*
 * The command contract is Validate for checking flags and Execute for running the command; the
 * shown implementations return 0 on success.
 */
using System.Collections.Generic;
using vcdbaPSlib;
using RM.Utils;


namespace rmsql.Commands
{
    interface ICmd
    {
        uint Validate(string subCmd, Dictionary<string, List<string>> flags);
        uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments);
        void Usage();
    }

}
