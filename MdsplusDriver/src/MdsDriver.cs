/*
 * Reads and writes record values through the MdsSaveLoad library. Host, tree, node and shot come
 * from the four semicolon-separated fields that follow the driver's own name in the record's
 * driver path. GetVal and SetVal both throw until IniHard has set the running flag, and KillHard
 * clears that flag again, so IniHard must come first. Every load or save resolves its shot field
 * through getShot.
 */
using System;
using MdsSaveLoad;
using System.Text.RegularExpressions;
using LanviTix;
using miroTro;

namespace MdsplusDriver
{
    public class MdsDriver:IJEDriver
    {
        public event FlushRecordHandler OnFlush;
        /// <summary>
        /// StartDriver returns true without touching the running flag; only IniHard sets it.
        /// </summary>
        public bool StartDriver(Record_prop DesRecord) { return true; }
        private const String DName = "MdsDriver";
        /// <summary>
        /// Set by IniHard and cleared by KillHard; it gates both GetVal and SetVal.
        /// </summary>
        private bool IsRunning = false;

       
        public object GetVal(Record_prop DriverProp)
        {
            if (!IsRunning)
                throw new SystemException("MdsDriver is not running");

            string path = DriverProp.Drv_path;//host;tree;node;shot;
            string[] substring = Regex.Split(path, @";", RegexOptions.IgnoreCase);
            // IndexOf returns -1 when the driver name is absent, so idx becomes 0 and the first
            // four fields are read instead. Fewer than four fields after it throw
            // IndexOutOfRangeException. Example: "x;MdsDriver;h;t;n;5" gives idx 2, so host h,
            // tree t, node n, shot 5.
            int idx = Array.IndexOf(substring, DName) + 1;
            String hostname = substring[idx];
            Console.WriteLine("host: " + hostname);
            string tree = substring[idx + 1];
            Console.WriteLine("tree: " + tree);
            string node = substring[idx + 2];
            Console.WriteLine("node: " + node);
            string strshot = substring[idx + 3];
            Console.WriteLine("shot: " + strshot);
            
            int shot = getShot(strshot);

            // The arguments go in the order tree, node, host, shot, not in the order of the path's
            // fields.
            return MdsSaveLoad.MdsSaveLoad.MdsLoadU(tree, node, hostname, shot);
        }

        /// <summary>
        /// Resolves the shot field: a numeric string is used directly, otherwise it is treated as a
        /// live channel name whose current value is read. A channel that can not be read, or does
        /// not hold a whole number, throws, so nothing is loaded from or saved to a wrong shot.
        /// </summary>
        private int getShot(string strShot)
        {
            try
            {
                return Convert.ToInt32(strShot);
            }
            catch
            {
                JECLient client = new JECLient();
                try
                {
                    client.AddChannel(strShot);
                    return Convert.ToInt32(client.RecordVAL[strShot].ToString());
                }
                finally
                {
                    // The client is disposed whether the channel read returns or throws.
                    client.DisposeAll();
                }
            }
        }

        public object SetVal(Record_prop DriverProp, object value)
        {
            if (!IsRunning)
            {
                throw new SystemException("MdsDriver is not running");
            }
            string path = DriverProp.Drv_path;//host;tree;node;shot;
            string[] substring = Regex.Split(path, @";", RegexOptions.IgnoreCase);

            int idx = Array.IndexOf(substring, DName) + 1;
            String hostname = substring[idx];
            string tree = substring[idx + 1];
            string node = substring[idx + 2];
            string strshot = substring[idx + 3];
            
            
            // DataClass 0 saves a scalar. The value is first converted to double, and if anything
            // in that call throws, including getShot, the save is retried with the value as a
            // 64-bit integer. Any other DataClass is treated as a signal and must be a double
            // array, or the cast throws.
            if (DriverProp.DataClass == 0)
            {
                try
                {
                    MdsSaveLoad.MdsSaveLoad.MdsSave(Convert.ToDouble(value), tree, node, hostname, getShot(strshot));
                }
                catch
                {
                    MdsSaveLoad.MdsSaveLoad.MdsSave(Convert.ToInt64(value), tree, node, hostname, getShot(strshot));
                }
            }
            else//signals
            {
                double[] val_dou_sig = (double[])value;

                MdsSaveLoad.MdsSaveLoad.MdsSave(val_dou_sig, tree, node, hostname, getShot(strshot));

            }
            return null;
        }

        public bool IniHard(Record_prop DriverProp)
        {
            // A second IniHard without an earlier KillHard returns false and changes nothing.
            if (IsRunning)
                return false;
            IsRunning = true;
            Console.WriteLine("MdsDrier initialized");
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
            IsRunning = false;
        }

        public string DriverName
        {
            get { return DName; }
        }
    }
}
