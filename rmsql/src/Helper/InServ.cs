using System;
using vcdbaPSlib;
using RM.InFormCLI;

namespace rmsql.Helper
{
    /// <summary>
    /// Checks of the InServ storage system, asked of a host's agent or of the array itself.
    /// </summary>
    static class InServ
    {
        /// <summary>
        /// True when the host's agent reaches the InServ; prints why not otherwise.
        /// </summary>
        public static bool Inservecheck(string host)
        {
            RmUtilsObject rmUtils = null;
            string serial = "";
            try
            {
                RmsShared.CreateRmUtilsObject(host, ref rmUtils);
                rmUtils.GetInServSerialNumber(ref serial);
            }
            catch (Exception e)
            {
                Logger.Write(RmsShared.log, "InServ Checking...FAILED!!\nServer [" + host + "] can not reach the InServ storage system: " + e.Message + "\n", Logger.LevelFull);
                return false;
            }
            Logger.Write(RmsShared.log, "InServ serial number: " + serial);
            return true;
        }

        /// <summary>
        /// The InForm OS version of the InServ seen by the host's agent.
        /// </summary>
        public static bool InserveLevelcheck(string host, ref string level)
        {
            RmUtilsObject rmUtils = null;
            try
            {
                RmsShared.CreateRmUtilsObject(host, ref rmUtils);
                rmUtils.GetInFormVersion(ref level);
            }
            catch (Exception e)
            {
                Logger.Write(RmsShared.log, "Failed to get the InForm version through server [" + host + "]: " + e.Message + "\n", Logger.LevelFull);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the InServ whether the product is licensed.
        /// </summary>
        public static bool checklicense(string productName)
        {
            return InFormCliNet.CheckLicense(productName) == 0;
        }
    }
}
