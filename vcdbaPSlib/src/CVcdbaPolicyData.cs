/*
 * Holds one virtual copy policy, which RmPolicy writes and reads as XML.
 */
namespace vcdbaPSlib
{
    public class CVcdbaPolicyData
    {
        public bool bDeleteOldVC = false;
        public uint iMaxVC = 10;
	    public uint expiration = 0;
    }
}
