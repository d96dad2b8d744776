using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Services;
using System.Threading;
using Microsoft.Win32;
using vcdbaPSlib;

namespace RMSQLAgent
{
    /// <summary>
    /// The Recovery Manager for SQL service: serves SQLObject, RmUtilsObject, RmSqlObject and
    /// RCObject over .NET remoting at tcp://HOST:PortNo/ClassName until it is stopped.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string port = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "PortNo", "9932");
            if (port == null)
            {
                Console.WriteLine("Missing configuration: " + GlobalKeys.RegProdKeyFull + " not found");
                return 1;
            }
            // Mono's TCP channel cannot be secured, so the channel is registered unsecured.
            ChannelServices.RegisterChannel(new TcpChannel(int.Parse(port)), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(SQLObject), "SQLObject", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RmUtilsObject), "RmUtilsObject", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RmSqlObject), "RmSqlObject", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RCObject), "RCObject", WellKnownObjectMode.Singleton);
            TrackingServices.RegisterTrackingHandler(new TrackingHandler());
            Logger.Write("RMSQLAgent listening on port " + port);
            Console.WriteLine("RMSQLAgent listening on port " + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
