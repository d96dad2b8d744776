using System;
using System.Xml.Serialization;
using System.IO;

namespace vcdbaPSlib
{
    class RmPolicy
    {
        /// <summary>
        /// Write the virtual copy policy to an XML file
        /// </summary>
        /// <param name="policyFile">Full path of the policy file</param>
        public static void WritePolicy(string policyFile, uint maxVC, bool deleteOldVC, uint expiration)
        {
            CVcdbaPolicyData policy = new CVcdbaPolicyData();
            policy.iMaxVC = maxVC;
            policy.bDeleteOldVC = deleteOldVC;
            policy.expiration = expiration;

            // The path must contain a backslash. Without one, LastIndexOf returns -1 and Substring
            // throws.
            string dir = policyFile.Substring(0,policyFile.LastIndexOf('\\'));

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            XmlSerializer p = new XmlSerializer(policy.GetType());
            // StreamWriter truncates any existing file. If Serialize throws, the writer is still
            // closed, but the file can be left empty.
            using (TextWriter w = new StreamWriter(policyFile))
            {
                p.Serialize(w, policy);
            }
        }



        /// <summary>
        /// Read the virtual copy policy from an XML file, using defaults if the file does not exist
        /// </summary>
        /// <param name="policyFile">Full path of the policy file</param>
        public static void ReadPolicy(string policyFile, ref uint maxVC, ref bool deleteOldVC, ref uint expiration)
        {
            CVcdbaPolicyData policy = new CVcdbaPolicyData();
            // A missing file is not an error; the defaults are returned instead. A malformed file
            // makes Deserialize throw; the stream is closed all the same.
            if (File.Exists(policyFile))
            {
                XmlSerializer p = new XmlSerializer(policy.GetType());
                using (FileStream fileStream = new FileStream(policyFile, FileMode.Open))
                {
                    policy = (CVcdbaPolicyData)p.Deserialize(fileStream);
                }
            }
            maxVC = policy.iMaxVC;
            deleteOldVC = policy.bDeleteOldVC;
            expiration = policy.expiration;

        }

    }
}
