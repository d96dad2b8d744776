using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    /// <summary>
    /// The remote-copy side's object: a SQLObject that can also start a program from the install
    /// folder.
    /// </summary>
    [Serializable]
    public class RCObject : SQLObject
    {
        /// <summary>
        /// Starts InstallPath + exe with the arguments; waits for it and returns its exit code only
        /// when asked, else returns 0 once it has started.
        /// </summary>
        public int backExecute(string exe, string arguments, bool wait)
        {
            string installPath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "InstallPath", "");
            Process process = new Process();
            process.StartInfo.FileName = installPath + exe;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            Logger.Write("backExecute: " + process.StartInfo.FileName + " " + arguments);
            process.Start();
            if (!wait)
            {
                return 0;
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
