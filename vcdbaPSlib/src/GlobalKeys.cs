using System;
using System.Security.Cryptography;

using RM.Utils;

namespace vcdbaPSlib
{   
    public class GlobalKeys 
    {
        public GlobalKeys()
        {            
        }

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE for the product settings.
        /// </summary>
        public static String RegProdKey = @"SOFTWARE\ZENTETRA\RM_SQL";
        public static String RegProdKeyFull = @"HKEY_LOCAL_MACHINE\" + RegProdKey;

        /// <summary>
        /// Writes the product settings to disk now, so that other processes see a change at once
        /// (Mono's registry otherwise saves a changed key a few seconds later).
        /// </summary>
        public static void Flush()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegProdKey))
            {
                key.Flush();
            }
        }
    }
}
