/*
 * Hosts a set of records backed by one remoting object and runs their lifecycle. The constructor
 * registers an IPC client type for that object, and records are then added by name and data type.
 * Drivers and plugins are loaded from .dll files in given folders. StartServer initialises
 * drivers, then records, then starts drivers and records, and it can also start a timer that
 * flushes the records scanned by the server. AddRecord and BenchFlush lock the record list against
 * each other, because the scan runs on a timer thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;
using epics_server_remoting_class;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using LanviTix;
using System.IO;
using System.Reflection;


namespace torneRia
{
    /// <summary>
    /// remoting class of jaldelio GarlaZa.
    /// </summary>
    public class JEpicsServer : IJEServer
    {
        /// <summary>
        /// begin remoting serv0er.
        /// </summary>
        /// <param name="ServerName">server name</param>
        /// <param name="ScanInterval">scan interval (in millisecond.)</param>
        public JEpicsServer(string ServerName, int ScanInterval)
        {
            try
            {
                // 创建 IPC 通道。
                IpcChannel ipc_channel = new IpcChannel();
                // Any exception from registering the channel or the client type is swallowed, so
                // construction always continues to create the remote object below.
                ChannelServices.RegisterChannel(ipc_channel);

                // 对象配置。
                System.Runtime.Remoting.WellKnownClientTypeEntry
                    remote_entry = new WellKnownClientTypeEntry(
                        typeof(EpicsServer_Remoting),
                        "ipc://TestChannel/EpicsServer_Remoting.rem");

                // 对象注册。
                RemotingConfiguration.RegisterWellKnownClientType(remote_entry);
            }
            catch
            {                 
            }
            // After RegisterWellKnownClientType, creating EpicsServer_Remoting with new gives a
            // proxy to the object at the registered IPC URL. Every record shares this one object.
            myRemoteserver = new EpicsServer_Remoting();
            JERecordList = new Hashtable();
            Drivers = new Hashtable();

            PlugIns = new Hashtable();
            PlugInType = new Hashtable();
            FailedRecords = new ArrayList();

            SvrScanInterval = ScanInterval;
            SvrName = ServerName;
            IsRunning = false;
            IsScanning = false;
            // The static field holds the server constructed most recently.
            myInstance = this;
        }


        /// <summary>
        /// The finalizer disposes every record still in the list.
        /// </summary>
        ~JEpicsServer()
        {
            DisposeAllRecord();
        }


      /// <summary>
      /// set scan interval of this server (if you want.)
      /// </summary>
      /// <param name="Interval">scan interval (in millisecond).</param>
        public  void setScanInterval(int Interval)
        {
            SvrScanInterval = Interval;
        }
        /// <summary>
        /// add record (you can change the date type of the data using unicode.)
        /// </summary>
        /// <typeparam name="T">any unicode type wanted.</typeparam>
        /// <param name="MyProp">record property</param>
        public void AddRecord<T>(Record_prop MyProp)
        {
            // The server scan reads the list on its timer thread.
            lock (JERecordList)
            {
                // Re-adding a pvName disposes the old record, which stops its flushing and removes
                // its shared value, before the new record registers its value under the same name.
                if (JERecordList.Contains(MyProp.pvName))
                {
                    ((JEpicsRecord)(JERecordList[(MyProp.pvName)])).Dispose();
                    JERecordList.Remove(MyProp.pvName);
                }

                // A DataClass of 0 makes a scalar record. Any other DataClass makes an array
                // record.
                if (MyProp.DataClass == 0)
                {
                    // A Drv_name with no loaded driver gives a record with a null driver, and that
                    // record then moves data only through the shared value.
                    if (Drivers.Contains(MyProp.Drv_name))
                    {
                        JEpicsRecord<T> tmp = new JEpicsRecord<T>(myRemoteserver, MyProp, (IJEDriver)(Drivers[MyProp.Drv_name]), this);
                        JERecordList.Add(MyProp.pvName, tmp);
                    }
                    else
                    {
                        JEpicsRecord<T> tmp = new JEpicsRecord<T>(myRemoteserver, MyProp, null, this);
                        JERecordList.Add(MyProp.pvName, tmp);
                    }
                }
                else
                {
                    if (Drivers.Contains(MyProp.Drv_name))
                    {
                        JEpicsArray<T> tmp = new JEpicsArray<T>(myRemoteserver, MyProp, (IJEDriver)(Drivers[MyProp.Drv_name]), this);
                        JERecordList.Add(MyProp.pvName, tmp);
                    }
                    else
                    {
                        JEpicsArray<T> tmp = new JEpicsArray<T>(myRemoteserver, MyProp, null, this);
                        JERecordList.Add(MyProp.pvName, tmp);
                    }
                }
            }
        }

        /// <summary>
        /// add record with specified data type.
        /// String is not supported now.
        /// if you want to use a String, use byte array, and using String_Short to convert a 	
        /// byte array to string.
        /// </summary>
        /// <param name="MyProp">record properity.</param>
        public void AddRecord(Record_prop MyProp)
        {
            // An unknown DataType falls back to double.
            switch (MyProp.DataType)
            {
                case CommonConst.DT_DOUBLE:
                    AddRecord<double>(MyProp);
                    break;
                case CommonConst.DT_INT:
                    AddRecord<int>(MyProp);
                    break;
                case CommonConst.DT_SBYTE:
                    AddRecord<sbyte>(MyProp);
                    break;
                case CommonConst.DT_INT16:
                    AddRecord<Int16>(MyProp);
                    break;
                case CommonConst.DT_INT64:
                    AddRecord<Int64>(MyProp);
                    break;
                default:
                    AddRecord<double>(MyProp);
                    break;
            }
        }
        /// <summary>
        /// load all .dll files in the specified dir as a plugin.
        /// </summary>
        /// <param name="PluginPath">plugin directory.</param>
        /// <returns>number of  plugins founded.</returns>
        public  int LoadPlugIns(string PluginPath)
        {
            int Count = 0;
            // Only files directly in the folder are listed. The extension test is an exact ordinal
            // match, so ".DLL" files are skipped.
            string[] file = System.IO.Directory.GetFiles(PluginPath);
            foreach (string dll in file)
            {
                string Extends = System.IO.Path.GetExtension(dll);
                if (Extends != ".dll")
                {
                    continue;
                }
                Assembly dllAssembly = Assembly.LoadFile(dll);
                Type[] types = dllAssembly.GetTypes();

                foreach (Type type in types)
                {
                    if (IsPlugIn(type))
                    {
                        // This instance is only used to read PlugInName. Each record that names
                        // the plugin later creates its own instance from the stored assembly and
                        // type name.
                        IJEPlugIn tmp = (IJEPlugIn)dllAssembly.CreateInstance(type.FullName);
                        // Two plugin types with the same PlugInName make Hashtable.Add throw
                        // ArgumentException.
                        PlugIns.Add(tmp.PlugInName, dllAssembly);
                        PlugInType.Add(tmp.PlugInName, type.FullName);
                        Console.WriteLine("PlugIn: " + tmp.PlugInName);
                        // Count adds one for each plugin type found, so one .dll holding two
                        // plugin types counts as 2.
                        Count++;
                    }
                }

            }

            return Count;
        }


        protected static bool IsPlugIn(Type TPlugIn)
        {
            // The interface is matched by its full name string rather than by Type identity.
            Type[] interfaces = TPlugIn.GetInterfaces();
            foreach (Type typ in interfaces)
            {
                if (typ.FullName == "LanviTix.IJEPlugIn")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Load all .dll files in specified directory as jaldelio driver.
        /// </summary>
        /// <param name="DriverPath">directory</param>
        /// <returns>number of driver founded</returns>
        public int LoadDrivers(string DriverPath)
        {
            int Count = 0;
            string[] file = System.IO.Directory.GetFiles(DriverPath);
            foreach (string dll in file)
            {
                string Extends = System.IO.Path.GetExtension(dll);
                if (Extends != ".dll")
                {
                    continue;
                }
                Assembly dllAssembly = Assembly.LoadFile(dll);
                Type[] types = dllAssembly.GetTypes();

                foreach (Type type in types)
                {
                    if (IsDriver(type))
                    {
                        // Unlike plugins, a driver is kept as a single instance, which every
                        // record naming it shares.
                        IJEDriver tmp = (IJEDriver)dllAssembly.CreateInstance(type.FullName);
                        // A repeated DriverName makes Hashtable.Add throw ArgumentException.
                        Drivers.Add(tmp.DriverName, tmp);
                        Console.WriteLine("Driver: "+tmp.DriverName);
                        Count++;
                    }
                }

            }

            return Count;
        }
        protected static bool IsDriver(Type TDrv)
        {
            Type[] interfaces = TDrv.GetInterfaces();
            foreach (Type typ in interfaces)
            {
                if (typ.FullName == "LanviTix.IJEDriver")
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Each loaded driver gets IniHard with a null argument.
        /// </summary>
        protected void IniAllDrv()
        {
            if (Drivers.Count == 0)
                return;
            foreach (DictionaryEntry drv in Drivers)
            {
                ((IJEDriver)(drv.Value)).IniHard(null);
            }

        }
        protected void StartAllDrv()
        {
            if (Drivers.Count == 0)
                return;
            foreach (DictionaryEntry drv in Drivers)
            {
                ((IJEDriver)(drv.Value)).StartDriver(null);
            }
        }

        protected void IniAllRecord()
        {
            if (IsRunning == true)
                return;
            if (JERecordList.Count == 0)
                return;
            // IniRecord calls the driver's IniChannel. IniAllDrv runs before this in StartServer,
            // so each driver has had IniHard by then. The failed record's pvName key goes into
            // FailedRecords.
            foreach (DictionaryEntry record in JERecordList)
            {
                // A record whose driver channel did not initialise is not started.
                if (((JEpicsRecord)(record.Value)).IniRecord() == false)
                    FailedRecords.Add(record.Key);
            }
        }

        protected void StartAllRecord()
        {
            if (IsRunning ==true )
                return;
            if (JERecordList.Count == 0)
                return;
            foreach (DictionaryEntry record in JERecordList)
            {
                // Records listed in FailedRecords get no timer and no driver subscription.
                if (FailedRecords.Contains(record.Key))
                    continue;
                ((JEpicsRecord)(record.Value)).StartRecord();
            }
        }

      /// <summary>
      /// init and start all records, plugins and drivers.
      /// </summary>
      /// <returns>if successfully inited.</returns>

        public bool StartServer()
        {
            // Drivers start only after every record channel is initialised, and records start only
            // after their drivers have been started.
            IniAllDrv();

            IniAllRecord();
            StartAllDrv();
            StartAllRecord();

            // The server timer is created only for a ScanInterval above 0. With ScanInterval 0,
            // records whose own SCANINTERVAL is 0 are never flushed.
            if (ScanInterval > 0)
            {
                FlushDelegate = new TimerCallback(SelfFlush);
                FlushTimer = new System.Threading.Timer(FlushDelegate, null, ScanInterval, ScanInterval);
                OnMyFlush += BenchFlush;
            }

            IsRunning = true;

            // The result is true only when every record initialised. The server still runs when
            // some records failed.
            return FailedRecords.Count == 0;
        }

        public void KillAllDrv()
        {
            if (Drivers.Count == 0)
                return;
            foreach (DictionaryEntry drv in Drivers)
            {
                ((IJEDriver)(drv.Value)).KillHard(null);
            }
        }



        public void DisposeRecord<T>(string pvName)
        {
            if (JERecordList.Contains(pvName))
            {
                ((JEpicsRecord<T>)JERecordList[(pvName)]).Dispose();
            }
        }

        public void DisposeAllRecord()
        {
            foreach (DictionaryEntry record in JERecordList)
            {
                ((JEpicsRecord)(record.Value)).Dispose();
            }
        }

        public IJERecord this[string pvName]
        {
            get
            {
                if (JERecordList.Contains(pvName))
                {
                    return (IJERecord)JERecordList[pvName];
                }
                else
                {
                    // An unknown pvName gives null rather than an exception.
                    return null;
                }
            }
        }

        public JEpicsRecord getRecord(string pvName)
        {
            if (JERecordList.Contains(pvName))
            {
                return ((JEpicsRecord)JERecordList[pvName]);
            }
            else
            {
                return null;
            }
        }
      /// <summary>
      /// flush all record.
      /// </summary>
        public  void BenchFlush()
        {
            // AddRecord takes the list in turn, so it never changes under this scan.
            lock (JERecordList)
            {
                foreach (DictionaryEntry record in JERecordList)
                {
                    // Only running records with SCANINTERVAL 0 are flushed here. The others are
                    // flushed by their own timer or by their driver's event.
                    if (((JEpicsRecord)(record.Value)).Running == true
                        && (((JEpicsRecord)(record.Value)).myRecordProp.SCANINTERVAL == 0))
                    {
                        ((JEpicsRecord)(record.Value)).BigFlush();
                    }            
                }
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; it raises OnMyFlush, to which StartServer
        /// attaches BenchFlush.
        /// </summary>
        private void SelfFlush(object inPut)
        {
            if (OnMyFlush != null)
            {
               
                OnMyFlush();
            }
        }

        private Hashtable deviceTable;
        protected EpicsServer_Remoting myRemoteserver;

        public static JEpicsServer myInstance = null;

        public event FlushRecordHandler OnMyFlush;


        /// <summary>
        /// Maps plugin name to its loaded Assembly; PlugInType maps the same name to the full type
        /// name to create.
        /// </summary>
        public Hashtable PlugIns;
        public Hashtable PlugInType;
        /// <summary>
        /// Maps DriverName to the one shared driver instance.
        /// </summary>
        protected Hashtable Drivers;

        protected int SvrScanInterval;
        protected string SvrName;
        protected bool IsRunning;
        protected bool IsScanning;
        /// <summary>
        /// Maps pvName to its record, which is either a scalar record or an array record.
        /// </summary>
        protected Hashtable JERecordList;
        /// <summary>
        /// Names of the records whose IniRecord failed at StartServer.
        /// </summary>
        protected ArrayList FailedRecords;
        
        private System.Threading.Timer FlushTimer;
        private TimerCallback FlushDelegate;

        #region public properties

        public bool Running
        {
            get { return IsRunning; }
        }
        public bool Scanning
        {
            get { return IsScanning; }
        }
        public int ScanInterval
        {
            get { return SvrScanInterval; }
        }
        public string Name
        {
            get { return SvrName; }
        }
        public Hashtable DeviceTable
        {
            get => deviceTable;
            set => deviceTable = value;
        }

        #endregion
    }
}
