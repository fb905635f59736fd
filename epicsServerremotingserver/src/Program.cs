using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

namespace epicsServer_remoting_server
{
    /// <summary>
    /// Hosts the one EpicsServer_Remoting that every JEpicsServer and epicsServerremotingclient reach at
    /// ipc://TestChannel/EpicsServer_Remoting.rem; all records of the system live here.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // A lease of ten years keeps the singleton and its records past idle minutes (Mono takes
            // a zero lease as one that has run out).
            LifetimeServices.LeaseTime = TimeSpan.FromDays(3650);
            ChannelServices.RegisterChannel(new IpcChannel("TestChannel"), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(epics_server_remoting_class.EpicsServer_Remoting),
                "EpicsServer_Remoting.rem", WellKnownObjectMode.Singleton);

            Console.WriteLine("EpicsServer_Remoting runs at ipc://TestChannel/EpicsServer_Remoting.rem");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
