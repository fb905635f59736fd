/*
 * Console client that registers an IPC channel, maps the server class to a well-known ipc URL,
 * creates a five-element short array record under a user-entered name and fills it, then reads and
 * prints it after each input line until "0" is entered.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;


namespace epicsServer_remoting_client
{
    class Program
    {
        static void Main(string[] args)
        {

            IpcChannel channel;
	    channel = new IpcChannel();
            ChannelServices.RegisterChannel(channel);
            WellKnownClientTypeEntry RemotObj = new WellKnownClientTypeEntry(typeof(epics_server_remoting_class.EpicsServer_Remoting),
                "ipc://TestChannel/EpicsServer_Remoting.rem");
            // Must happen before the constructor call below, so that new returns a proxy to the
            // server object instead of a local instance.
            RemotingConfiguration.RegisterWellKnownClientType(RemotObj);

	    epics_server_remoting_class.EpicsServer_Remoting RO = new epics_server_remoting_class.EpicsServer_Remoting();
	    LanviTix.Record_prop recPar = new LanviTix.Record_prop();

	    Console.WriteLine("pv neam:");
            string pv_name =  Console.ReadLine();


	    recPar.DESC = "suker";
	    recPar.HIGH = 100;
	    recPar.HIHI = 150;

	    RO.addRecordArray<short>(pv_name, 5, true);
	    short[] fiksni = new short[5];
            for (int i = 0; i <= 4; i++)
            {
                // Fills values 5 through 9: i = 0 gives 5, i = 4 gives 9.
                fiksni[i] = (short)(i + 5);
            }
            RO.setRecordArray<short>(pv_name, fiksni, 0, 0, 5);

	    Console.WriteLine("server_run");
            string str_cont;

            short[] fiks2 = new short[5];
            do
            {
                str_cont = Console.ReadLine();
                fiks2 = RO.getRecordArray2<short>(pv_name, 6);
                for (int i = 0; i <= 4; i++)
                {
                    Console.WriteLine(fiks2[i].ToString());
                }

            } while (str_cont != "0");

 	    Console.ReadLine();
        }
    }
}
