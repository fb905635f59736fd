/*
 * Sets up a server that loads drivers from a drv folder beside the executable, then registers four
 * records built from property objects: two double inputs, one double output and one sbyte array.
 * Each record's pvName is also bound to a named property on one of two devices. The server starts
 * only after every record is added, and the devices are published after that. The process then
 * idles forever.
 */
using System;
using torneRia;
using System.Threading;
using LanviTix;

namespace Jetest2
{
    class Program
    {
        static void Main(string[] args)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory+@"drv\";
            JEpicsServer server = new JEpicsServer("TEST:PCCOUNT", -1);
            server.LoadDrivers(path);

            // A fresh Record_prop is created before each record, so values set for one record do
            // not carry into the next.
            Record_prop rec_prop = new Record_prop();

            JEDevice device = new JEDevice("TEST4", "notype", true, null);
            JEDevice device2 = new JEDevice("TEST44", "notype", true, null);

            rec_prop.HIGH = 50;
            rec_prop.HIHI = 70;

            rec_prop.Drv_name = "JEDPCounter";
            rec_prop.pvName = "TEST:CPU2";
            rec_prop.Drv_path = "cpu";
            rec_prop.DataClass = 0;
            rec_prop.isInput = true;
            rec_prop.SCANINTERVAL = 2000;

            server.AddRecord<double>(rec_prop);
            // Reads pvName from the record just registered, so this call has to follow the
            // assignments above.
            device.addDeviceProperty("cpu", rec_prop.pvName, "double;input");




            //second record prop

            rec_prop = new Record_prop();
            rec_prop.LOLO = 300;
            rec_prop.LOW = 500;
            rec_prop.HIGH = 5000;
            rec_prop.HIHI = 7000;

            rec_prop.Drv_name = "JEDPCounter";
            rec_prop.Drv_path = "ram";
            rec_prop.pvName = "TEST:RAM2";
            rec_prop.isInput = true;
            rec_prop.SCANINTERVAL = 4000;
            rec_prop.DataClass = 0;

            server.AddRecord<double>(rec_prop);

            device.addDeviceProperty("ram", rec_prop.pvName, "double;input");

            //Output record
            rec_prop = new Record_prop();
            rec_prop.LOLO = 300;
            rec_prop.LOW = 500;
            rec_prop.HIGH = 5000;
            rec_prop.HIHI = 7000;

            rec_prop.Drv_name = "nothing";
            rec_prop.Drv_path = "nothing";
            rec_prop.pvName = "TEST:Output2";
            rec_prop.isInput = false;
            rec_prop.SCANINTERVAL = 4000;
            rec_prop.DataClass = 0;

            server.AddRecord<double>(rec_prop);

            device.addDeviceProperty("OutTest", rec_prop.pvName, "Double;Output");

            //array record
            rec_prop = new Record_prop();
            rec_prop.Drv_name = "nothing";
            rec_prop.Drv_path = "nothing";
            rec_prop.pvName = "TEST:ARRAY";
            rec_prop.isInput = true;
            // DataClass 1 with ArrayLen 10 and an sbyte type argument sets this record apart from
            // the scalar double records, which use DataClass 0.
            rec_prop.DataClass = 1;
            rec_prop.ArrayLen = 10;
            server.AddRecord<sbyte>(rec_prop);
            // The array property goes on device2, not device, so each device publishes its own
            // set.
            device2.addDeviceProperty("array", rec_prop.pvName, "SByteArray;Output");




            server.StartServer();
            device2.PublishDevice();
            device.PublishDevice();


            // The endless sleep loop keeps Main from returning, which keeps the process running.
            while (true)
            {
                Thread.Sleep(1000);
            }


        }
    }
}
