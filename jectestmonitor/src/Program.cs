/*
 * Watches two channels from the console: a callback prints each change reported for the request
 * channel, and each press of Enter prints that channel's current value and the client-name record
 * read two ways.
 */
using System;
namespace jec_test_monitor
{
    class Program
    {
        static void Main(string[] args)
        {
            // This separate client and its channel serve only the direct array read inside the
            // loop.
            BridaLia.EpicsClient ec = new BridaLia.EpicsClient();
            BridaLia.EpicsChannel c1 = ec.CreateChannel("test:CLIENTNAMEOUT");

            miroTro.JECLient c = new miroTro.JECLient();
            c.AddChannel("test:MSG_OUT_REQ");
            c.AddChannel<sbyte>("test:CLIENTNAMEOUT");
            c["test:MSG_OUT_REQ"].MonitorMask = BridaLia.MonitorMask.Value | BridaLia.MonitorMask.Log | BridaLia.MonitorMask.Alarm;
            c["test:MSG_OUT_REQ"].MonitorChanged += new BridaLia.EpicsDelegate(monitor);

            while (true)
            {
                Console.WriteLine(c["test:MSG_OUT_REQ"].Get().ToString());
                
                // Reads up to 12 elements of the sbyte channel and returns them as text, while the
                // next line reads the same record directly through BridaLia.
                Console.WriteLine(c.GetString("test:CLIENTNAMEOUT", 12));
                Console.WriteLine(String.Join(",", c1.Get<sbyte[]>(12)));
               
                // Blocking here makes the loop poll once per Enter; the loop never exits.
                Console.ReadLine();                
            }
        }
        /// <summary>
        /// The "@@" suffix sets callback output apart from polled lines.
        /// </summary>
        static void monitor(BridaLia.EpicsChannel sender, object newValue)
        {
            Console.WriteLine(newValue.ToString()+"@@");
        }  
       
    }
}
