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
    }
}
