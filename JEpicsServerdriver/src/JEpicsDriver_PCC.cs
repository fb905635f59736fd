/*
 * Serves CPU load and available memory from Windows performance counters to a driver host,
 * choosing the counter by a record's driver path. IniHard creates both counters under the keys
 * "cpu" and "ram" and marks the driver running. GetVal reads from those counters. KillHard
 * disposes and removes them so IniHard can run again.
 */
using System;
using System.Collections;
using LanviTix;
using System.Diagnostics;


namespace JEpicsServer_driver
{

    public class JEpicsDriver_PCC : IJEDriver
    {
        private const string DName = "JEDPCounter";
        private Hashtable PCChannels;
        private bool IsRunning;
        public event FlushRecordHandler OnFlush;


        public bool StartDriver(Record_prop DesRecord)
        {
            return true;
        }

        public JEpicsDriver_PCC()
        {
            IsRunning = false;
            PCChannels = new Hashtable();
        }

        public object GetVal(Record_prop DriverProp)
        {
            object val;
            // Before IniHard, or after KillHard, every read returns -2 without touching the table.
            if (!IsRunning) return -2d;
            if (PCChannels.Contains(DriverProp.Drv_path))
            {
                // NextValue returns a float, which is widened to double and boxed.
                val = (double)((PerformanceCounter)PCChannels[DriverProp.Drv_path]).NextValue();
            }
            else
            {
                // Any path other than "cpu" or "ram" gives -1, so callers can tell an unknown
                // channel (-1) from a stopped driver (-2).
                val = -1d;
            }
            Console.WriteLine("inpute!! Value = " + val.ToString());
            return val;

        }

        public object SetVal(Record_prop DriverProp, object value)
        {
            // Only logs, and returns null. The cast throws InvalidCastException unless value is a
            // boxed double.
            Console.WriteLine(DriverProp.Drv_path + ":" + ((double)value).ToString());
            return null;
        }

        public bool IniHard(Record_prop DriverProp)
        {
            PerformanceCounter pc;
            // A second call while running returns false. This also keeps Hashtable.Add from
            // throwing on the existing keys.
            if (IsRunning) return false;
            pc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The keys are fixed; DriverProp is not read.
            PCChannels.Add("cpu", pc);
            pc = new PerformanceCounter("Memory", "Available MBytes");
            PCChannels.Add("ram", pc);

            IsRunning = true;
            Console.WriteLine("PCC initialized");
            return true;
        }

        public bool IniChannel(Record_prop DriverProp)
        {
            Console.WriteLine(DriverProp.Drv_path + "channel initialized");
            return true;
        }

        public void KillChannel(Record_prop DesRecord)
        {

        }

        public void KillHard(Record_prop DesRecord)
        {
            // Clearing the table lets a later IniHard add the keys again; the counters are released
            // first.
            foreach (DictionaryEntry pc in PCChannels)
                ((PerformanceCounter)pc.Value).Dispose();
            PCChannels.Clear();
            IsRunning = false;
        }
        public string DriverName
        {
            get
            {
                return DName;
            }
        }
    }
}
