/*
 * Implements the remoting tracking interface by printing to the console each time an object is
 * marshaled, unmarshaled or disconnected, identified by its ToString text and hash code; the
 * remoting infrastructure calls these methods once the handler is registered with
 * TrackingServices.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Runtime.Remoting.Channels;

namespace vcdbaPSlib
{
    public class TrackingHandler : ITrackingHandler
    {

        /// <summary>
        /// After the header line, dumps only the ObjRef parts that are not null.
        /// </summary>
        public void MarshaledObject(Object obj, ObjRef or)
        {
            Console.WriteLine("Tracking: An instance of {0} was marshaled. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
            Console.WriteLine("ObjRef dump:");
            if (or.ChannelInfo != null)
            {

                Console.WriteLine("  -- ChannelInfo: ");
                DumpChannelInfo(or.ChannelInfo);
            }
            if (or.EnvoyInfo != null)
            {
                Console.WriteLine("  -- EnvoyInfo: " + or.EnvoyInfo.ToString());
            }
            if (or.TypeInfo != null)
            {
                Console.WriteLine("  -- TypeInfo: " + or.TypeInfo.ToString());
                Console.WriteLine("      -- " + or.TypeInfo.TypeName);
            }
            if (or.URI != null)
            {
                Console.WriteLine("  -- URI: " + or.URI.ToString());
            }
        }

        private void DumpChannelInfo(IChannelInfo info)
        {

            // Only ChannelDataStore entries carry URIs to print; any other channel data is
            // skipped.
            foreach (object o in info.ChannelData)
            {
                if (o is ChannelDataStore)
                {
                    foreach (string st in
                        ((ChannelDataStore)o).ChannelUris)
                    {
                        Console.WriteLine("      -- ChannelUris:" + st);
                    }
                }
            }
        }

        public void UnmarshaledObject(Object obj, ObjRef or)
        {
            Console.WriteLine("Tracking: An instance of {0} was unmarshaled. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());

        }

        public void DisconnectedObject(Object obj)
        {
            Console.WriteLine("Tracking: An instance of {0} was disconnected. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
        }
    }

}
