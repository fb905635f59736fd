using System;
using System.Text;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using EpicsJecketClient;
using BridaLia;
using miroTro;
using torneRia;
using string_short;


namespace LanviTix
{
        /// <summary>
        /// Serializable so that PublishDevice can store the whole device in an sbyte record. After
        /// RetrieveDevice, the NonSerialized fields are null until setClient, IniCmd and
        /// LoadDeviceSupport rebuild them.
        /// </summary>
        [Serializable]
        public class JEDevice
        {
                /// <summary>
                /// A JEpicsServer on the server side and a JECLient after setClient; every access
                /// casts it, so the wrong kind throws InvalidCastException.
                /// </summary>
                [NonSerialized]
                private object Parent;

                /// <summary>
                /// Command PVs are the prefix plus the device name, e.g. device "M1" gets
                /// "DEVICECMDFLAG:M1" and "CMD:M1".
                /// </summary>
                public const string PREFIX_CMDFLAG_PV = "DEVICECMDFLAG:";
                public const string PREFIX_CMD_PV = "CMD:";
                /// <summary>
                /// The published device record is this prefix plus the name; RetrieveDevice builds
                /// the same key.
                /// </summary>
                private const string PREFIX = "PV:JEDEVICENAME:";
                private const string JESERVERFIX = "DEVICEJESERVER:";

                [NonSerialized]
                public EpicsJecketClient.EJClient myEjClient;

                public delegate void CmdComesHandler(object val);

                [NonSerialized]
                private CmdComesHandler myCmdComes;

                [NonSerialized]
                private IDeviceSupport myDeviceSuport;

                [NonSerialized]
                private JECLient JEClientCmd;

                /// <summary>
                /// PvList maps a property name to its PV name, and PropertyType maps it to a
                /// "type;direction" string. Both are serialized, and they are all a retrieved copy
                /// knows.
                /// </summary>
                private Hashtable PvList;
                private Hashtable PropertyType;
                /// <summary>
                /// Not NonSerialized, so a retrieved copy still reports true until setClient clears
                /// it.
                /// </summary>
                private bool isServer;
                private string MyName;
                private string DevType;
                private string DevicePV;
                public bool HasEpicsJacket;
                private string EJServerName;
                private string EJClientName;

                private bool isbyte;
                private int ackLev;

                public string DeviceName
                {
                        get { return MyName; }
                }

                public bool isOnServer
                {
                        get { return isServer; }
                }

                public string DeviceType
                {
                        get { return DevType; }
                }

                /// <summary>
                /// Constructor, call it when device is servered as a EPICS device
                /// </summary>
                /// <param name="name">device name</param>
                /// <param name="Device_type">device type</param>
                /// <param name="OnServer">should be 'true'</param>
                /// <param name="ServerOrClient">well, if you wan create a device in another JER server, give the server object, and call it this way, or give a 'null', and OnServer should be true</param>
                public JEDevice(string name, string Device_type, bool OnServer, object ServerOrClient)
                {
                        MyName = name;
                        DevicePV = PREFIX + name;
                        DevType = Device_type;
                        isServer = OnServer;
                        PvList = new Hashtable();
                        PropertyType = new Hashtable();

                        // A private server named "DEVICEJESERVER:" plus the name is started only
                        // when no parent is given and OnServer is true; otherwise Parent is
                        // whatever was passed, possibly null.
                        if ((ServerOrClient == null) & OnServer)
                        {
                                Parent = new JEpicsServer(JESERVERFIX + name, -1);
                                ((JEpicsServer)Parent).StartServer();
                        }
                        else
                        {
                                Parent = ServerOrClient;
                        }
                        HasEpicsJacket = false;
                }

                /// <summary>
                /// add the property to the device, such as add 'Ip' with pvname 'DevicePvName' whose data type is 'String'
                /// </summary>
                /// <param name="Name">property name, such as : Ip</param>
                /// <param name="pvName">pvname of the property, eg: DeviceName:Ip  </param>
                /// <param name="DataType">DataType, eg: String, Int, Double, JWave </param>
                public void addDeviceProperty(string Name, string pvName, string DataType)
                {
                        // Does nothing on a client copy.
                        if (!isOnServer)
                                return;

                        // Hashtable.Add throws ArgumentException for a duplicate name. DataType
                        // must read "type;direction", e.g. "DOUBLE;Output", because GetDataType
                        // and GetDirection split it on ';'.
                        PvList.Add(Name, pvName);
                        PropertyType.Add(Name, DataType);
                }

                /// <summary>
                /// call it after you have added all the properties to your device
                /// </summary>
                public void PublishDevice()
                {
                        // Add all properties first; properties added later are not in the
                        // published bytes.
                        if (!isOnServer)
                                return;

                        MemoryStream ms = new MemoryStream();
                        BinaryFormatter bf = new BinaryFormatter();
                        // Writes PvList, PropertyType and the other serializable fields;
                        // NonSerialized fields are left out.
                        bf.Serialize(ms, this);
                        Byte[] bb = ms.ToArray();

                        // The record element type is sbyte, so the bytes are converted first.
                        sbyte[] MyObj = Str_Short.ByteToSByte(bb);

                        Record_prop RP = new Record_prop();
                        // The record is sized 100 elements past the payload, e.g. 2000 serialized
                        // bytes give ArrayLen 2100.
                        RP.ArrayLen = MyObj.Length + 100;
                        RP.pvName = DevicePV;
                        // A driverless SBYTE vector marked as input.
                        RP.DataClass = 1;
                        RP.DataType = CommonConst.DT_SBYTE;
                        RP.Drv_name = "NULL";
                        RP.Drv_path = "NULL";
                        RP.isInput = true;


                        ((JEpicsServer)Parent).AddRecord<sbyte>(RP);

                        // Assumes the server created this record as a JEpicsArray<sbyte>.
                        JEpicsArray<sbyte> tem = (JEpicsArray<sbyte>)((JEpicsServer)Parent).getRecord(DevicePV);
                        tem.PVAL = MyObj;

                        ms.Close();

                        // The command records and the flag monitor are set up only after the
                        // device record is filled.
                        IniCmd();

                }

                /// <summary>
                /// dispose a device
                /// </summary>
                public void DisposeDevice()
                {
                        // Nothing is served before PublishDevice.
                        if (JEClientCmd == null)
                                return;
                        // The device record and the command records are arrays or of another
                        // type, so each is disposed as the record it is.
                        ((JEpicsServer)Parent).getRecord(DevicePV).Dispose();
                        ((JEpicsServer)Parent).getRecord(PREFIX_CMD_PV + MyName).Dispose();
                        JEClientCmd.DisposeAll();
                        ((JEpicsServer)Parent).getRecord(PREFIX_CMDFLAG_PV + MyName).Dispose();
                }

                /// <summary>
                /// retrieve a device, the device should be servered already. thre return object should be cast to JEDevice 
                /// </summary>
                /// <param name="Name">DeviceName</param>
                /// <returns>device object</returns>
                public static JEDevice RetrieveDevice(string Name)
                {
                        // A short-lived client reads the published bytes and is disposed before
                        // the device is returned.
                        JECLient tClient = new JECLient();
                        try
                        {
                                string KeyName = PREFIX + Name;
                                tClient.AddChannel(KeyName);
                                Byte[] b = tClient.GetByte(KeyName);
                                MemoryStream ms = new MemoryStream(b);
                                BinaryFormatter bf = new BinaryFormatter();
                                // The binder admits only JEDevice and Hashtable, so any other type
                                // in the stream throws SerializationException here.
                                bf.Binder = new DeviceSerializationBinder();
                                Object MyROP = bf.Deserialize(ms);
                                tClient.DisposeAll();
                                // The copy has no parent, clients or device support; call
                                // setClient before using the properties.
                                return (JEDevice)MyROP;
                        }
                        catch
                        {
                                tClient.DisposeAll();
                                // Every failure (connection, decoding or binder rejection) becomes
                                // this same SystemException, and the inner exception is not
                                // attached.
                                throw (new SystemException("Can not Connect to the Device !!"));
                        }
                }

                /// <summary>
                /// get all the device property
                /// </summary>
                /// <returns>a string array of the device property</returns>
                public string[] GetAllProperty()
                {
                        // Order follows Hashtable enumeration, not the order the properties were
                        // added.
                        ArrayList tem = new ArrayList();
                        foreach (String S in PvList.Keys)
                        {
                                tem.Add(S);
                        }
                        return (string[])tem.ToArray(typeof(string));
                }

                /// <summary>
                /// Get Pvname of a property
                /// </summary>
                /// <param name="DevicePropteryName">Property Name</param>
                /// <returns>Pvname</returns>
                public string GetPvName(string DevicePropteryName)
                {
                        // Returns null for an unknown property name.
                        return (string)PvList[DevicePropteryName];
                }

                /// <summary>
                /// Get datatype of a device property
                /// </summary>
                /// <param name="DevicePropteryName">property name</param>
                public string GetDataType(string DevicePropteryName)
                {
                        // "INT;Input" gives "INT". An unknown name yields null input, which
                        // Regex.Split rejects with ArgumentNullException.
                        String[] ss = Regex.Split((string)PropertyType[DevicePropteryName], ";", RegexOptions.IgnoreCase);
                        return ss[0];
                }

                /// <summary>
                /// Get direction of a device property
                /// </summary>
                /// <param name="DevicePropteryName">property name</param>
                public string GetDirection(string DevicePropteryName)
                {
                        // Needs a ';' in the type string; "INT" alone has no second element and
                        // throws IndexOutOfRangeException.
                        String[] ss = Regex.Split((string)PropertyType[DevicePropteryName], ";", RegexOptions.IgnoreCase);
                        return ss[1];
                }

                /// <summary>
                /// set the device as a JEpics client after you have retrieved the device
                /// </summary>
                public void setClient()
                {
                        // Drops any server parent; from here on, the device talks only through a
                        // new JECLient.
                        isServer = false;
                        Parent = new JECLient();

                        string[] Property = GetAllProperty();
                        try
                        {
                                foreach (string tem in Property)
                                {
                                        // Byte-array properties use untyped channels, and every
                                        // other property uses a timed string channel.
                                        if ((GetDataType(tem) == CommonConst.DT_BYTEARRAY) || (GetDataType(tem) == CommonConst.DT_SBYTEARRAY))
                                        {
                                                ((JECLient)Parent).AddChannel(GetPvName(tem));
                                        }
                                        else
                                        {
                                                ((JECLient)Parent).AddChannel<ExtTimeType<String>>(GetPvName(tem));
                                        }
                                }
                        }
                        catch
                        {
                                // Channels opened before a failure remain on the client.
                                throw (new SystemException("Can not Connect to the Device !!"));
                        }

                        // On the client side, IniCmd reuses this same client for the command
                        // channels.
                        IniCmd();
                }

                #region ACCESS_APART

                /// <summary>
                /// get or set the property value
                /// </summary>
                /// <param name="DeviceProperty">Property Name</param>
                public object this[string DeviceProperty]
                {
                        get
                        {
                                // Server side reads PVAL from the record directly. Client side
                                // reads by PV name, with STRING properties going through
                                // GetString.
                                if (isServer)
                                {
                                        JEpicsServer tser = ((JEpicsServer)Parent);
                                        IJERecord tem = tser[(string)PvList[DeviceProperty]];
                                        return tem.PVAL;
                                }
                                else
                                {
                                        JECLient tcli = (JECLient)Parent;
                                        if (GetDataType(DeviceProperty) == CommonConst.DT_STRING)
                                        {
                                                return tcli.GetString((string)PvList[DeviceProperty]);
                                        }
                                        else
                                        {
                                                return tcli.RecordVAL[(string)PvList[DeviceProperty]];
                                        }
                                }

                        }
                        set
                        {
                                // Writes to any property whose direction is not Output are dropped
                                // without error, on both sides.
                                if (GetDirection(DeviceProperty) != CommonConst.DR_OUTPUT)
                                        return;

                                if (isServer)
                                {
                                        JEpicsServer tser = (JEpicsServer)Parent;
                                        String TemPvName = (string)PvList[DeviceProperty];

                                        // The value must already have the exact boxed type. For
                                        // example, (double)value on a boxed int throws
                                        // InvalidCastException. Unknown tags fall back to double.
                                        if (tser[TemPvName].RecordProperty.DataClass == 0)
                                        {
                                                switch (tser[TemPvName].RecordProperty.DataType)
                                                {
                                                        case CommonConst.DT_DOUBLE:
                                                                tser[TemPvName].PVAL = (double)value;
                                                                break;
                                                        case CommonConst.DT_INT:
                                                                tser[TemPvName].PVAL = (int)value;
                                                                break;
                                                        case CommonConst.DT_SBYTE:
                                                                tser[TemPvName].PVAL = (sbyte)value;
                                                                break;
                                                        case CommonConst.DT_INT16:
                                                                tser[TemPvName].PVAL = (Int16)value;
                                                                break;
                                                        case CommonConst.DT_INT64:
                                                                tser[TemPvName].PVAL = (Int64)value;
                                                                break;

                                                        default:
                                                                tser[TemPvName].PVAL = (double)value;
                                                                break;
                                                }
                                        }
                                        else
                                        {
                                                // Array records need the matching array type;
                                                // unknown tags expect double[].
                                                switch (tser[TemPvName].RecordProperty.DataType)
                                                {
                                                        case CommonConst.DT_DOUBLE:
                                                                tser[TemPvName].PVAL = (double[])value;
                                                                break;
                                                        case CommonConst.DT_INT:
                                                                tser[TemPvName].PVAL = (int[])value;
                                                                break;
                                                        case CommonConst.DT_SBYTE:
                                                                tser[TemPvName].PVAL = (sbyte[])value;
                                                                break;
                                                        case CommonConst.DT_INT16:
                                                                tser[TemPvName].PVAL = (Int16[])value;
                                                                break;
                                                        case CommonConst.DT_INT64:
                                                                tser[TemPvName].PVAL = (Int64[])value;
                                                                break;

                                                        default:
                                                                tser[TemPvName].PVAL = (double[])value;
                                                                break;
                                                }
                                        }
                                }
                                else
                                {
                                        JECLient tcli = (JECLient)Parent;
                                        // STRING values are cast to string; other values go to
                                        // RecordVAL unchanged.
                                        if (GetDataType(DeviceProperty) == CommonConst.DT_STRING)
                                        {
                                                tcli.SetString((string)PvList[DeviceProperty], (string)(value));
                                        }
                                        else
                                        {
                                                tcli.RecordVAL[(string)PvList[DeviceProperty]] = value;
                                        }
                                }
                        }
                }

                /// <summary>
                /// Valid only after setClient; on a server-side device, the cast throws.
                /// </summary>
                public EpicsChannel getChannel(string DeviceProperty)
                {
                        JECLient tcli = (JECLient)Parent;
                        return tcli[(string)PvList[DeviceProperty]];
                }
        #endregion

                #region DEVICE_CMD_SECTION

                /// <summary>
                /// Initialize the command section when you are create a device or retrieved an existing device
                /// </summary>
                internal void IniCmd()
                {
                        // Server side adds an INT flag record and a SBYTE command-text record,
                        // then watches the flag through its own client.
                        if (isServer)
                        {
                                JEClientCmd = new JECLient();
                                JEpicsServer tser = ((JEpicsServer)Parent);
                                Record_prop tem = new Record_prop();
                                tem.pvName = PREFIX_CMDFLAG_PV + MyName;
                                tem.DataClass = 0;
                                tem.Drv_name = "NULL";
                                tem.Drv_path = "NULL";
                                tem.DataType = CommonConst.DT_INT;
                                tem.isInput = false;
                                tser.AddRecord(tem);

                                Record_prop tem1 = new Record_prop();
                                // The command text record holds 128 elements.
                                tem1.ArrayLen = 128;
                                tem1.pvName = PREFIX_CMD_PV + MyName;
                                tem1.DataClass = 1;
                                tem1.Drv_name = "NULL";
                                tem1.Drv_path = "NULL";
                                tem1.DataType = CommonConst.DT_SBYTE;
                                tem1.isInput = false;
                                tser.AddRecord(tem1);

                                JEClientCmd.AddChannel<ExtTimeType<string>>(PREFIX_CMDFLAG_PV + MyName);
                                JEClientCmd.AddChannel(PREFIX_CMD_PV + MyName);

                                // MonitorMask.All delivers every flag change to CmdArrived,
                                // including the reset to 0.
                                JEClientCmd[PREFIX_CMDFLAG_PV + MyName].MonitorMask = MonitorMask.All;
                                myCmdComes = new CmdComesHandler(DeviceDoCmd);
                                ((EpicsChannel<ExtTimeType<string>>)JEClientCmd[PREFIX_CMDFLAG_PV + MyName]).MonitorChanged += new EpicsDelegate<ExtTimeType<string>>(CmdArrived);
                        }
                        else
                        {
                                // setClient must already have set Parent to a JECLient.
                                JEClientCmd = (JECLient)Parent;
                                JEClientCmd.AddChannel<ExtTimeType<string>>(PREFIX_CMDFLAG_PV + MyName);
                                JEClientCmd.AddChannel(PREFIX_CMD_PV + MyName);
                        }
                }

                /// <summary>
                /// for device client, call this function to run a command for the device
                /// </summary>
                /// <param name="StrCmd">the command</param>
                public void RunCmd(string StrCmd)
                {
                        // Does nothing before IniCmd has run.
                        if (JEClientCmd == null)
                        {
                                return;
                        }

                        // The text is written before the flag, so the device reads the new command
                        // once the flag becomes 1.
                        JEClientCmd.SetString(PREFIX_CMD_PV + MyName, StrCmd);
                        JEClientCmd.RecordVAL[PREFIX_CMDFLAG_PV + MyName] = 1;

                }

                /// <summary>
                /// called when the command flag changes; handles the command asynchronously
                /// </summary>
                /// <param name="sender">the command flag channel</param>
                /// <param name="newValue">the new flag value</param>
                public void CmdArrived(EpicsChannel sender, object newValue)
                {
                        Console.WriteLine("CMD Flag Changed");
                        // Runs the handler on a thread-pool thread so the monitor callback returns
                        // at once. No EndInvoke is called, so handler exceptions do not surface
                        // here.
                        myCmdComes.BeginInvoke(newValue, null, null);
                }

                /// <summary>
                /// this is a simple example if you want do something when receive a command
                /// </summary>
                /// <param name="newValue"></param>
                private void DeviceDoCmd(object newValue)
                {

                        // The flag channel was opened as ExtTimeType<string>, so the value arrives
                        // in that form.
                        ExtTimeType<string> TemCmd = (ExtTimeType<string>)newValue;

                        string Cmdflag = TemCmd.Value.ToString();

                        // The flag is reset before the command runs. That reset fires the monitor
                        // again, and the "0" value is ignored by the check below.
                        JEClientCmd.RecordVAL[PREFIX_CMDFLAG_PV + MyName] = 0;

                        // Only the flag value "1" triggers a command.
                        if (Cmdflag == "1")
                        {
                                string myCmd = JEClientCmd.GetString(PREFIX_CMD_PV + MyName);

                                // LoadDeviceSupport must have run on this instance.
                                myDeviceSuport.RunCmd(myCmd, this);
                        }
                }

        #endregion

                #region EPICS_JACKET

                /// <summary>
                /// to set a device as a client of an EPICS JECKET
                /// </summary>
                /// <param name="ServerName">EJ server name</param>
                public void setEjserver(string ServerName, bool ISbyte)
                {
                        // Only stores the settings; StartEjClient creates the client.
                        EJServerName = ServerName;
                        isbyte = ISbyte;
                        HasEpicsJacket = true;
                }

                /// <summary>
                /// to start a EJ client, the client is based on a device,and you must first 'setEjserver'. At the same time, the client will send a ack back to the server
                /// </summary>
                /// <param name="clientName">EJ client Name</param>
                /// <param name="ackLevel">ack level of EPICS jacket</param>
                public void StartEjClient(string clientName, int ackLevel)
                {
                        // Does nothing unless setEjserver ran first.
                        if (!HasEpicsJacket)
                                return;

                        EJClientName = clientName;
                        ackLev = ackLevel;
                        myEjClient = new EpicsJecketClient.EJClient(EJServerName, EJClientName, isbyte, ackLev);
                        myEjClient.StartClient();

                }

                /// <summary>
                /// close/dispose the EPICS jacket client which was started by 'StartEjClient'
                /// </summary>
                public void DisposeEJ()
                {
                        // myEjClient is set only by StartEjClient.
                        myEjClient.DisposeServer();

                }

                /// <summary>
                /// as a EJ client, send a fixed length byte stream to the EJ server , 
                /// and the length and EndChar is in the Xml U configured
                /// </summary>
                /// <param name="MSG">message send to said to the EJ server</param>
                /// <returns> message length</returns>
                public int Msg_send(Byte[] MSG)
                {
                        // -2 means no EJ server was set; any other result comes from the client.
                        if (!HasEpicsJacket)
                                return -2;

                        return myEjClient.Msg_send(MSG);
                }

                /// <summary>
                /// as a EJ client, send a fix length string stream to the EJ server
                /// and the length and EndChar is in the Xml U configured
                /// </summary>
                /// <param name="MSG">message send to said to the EJ server</param>
                /// <returns>message length</returns>
                public int Msg_send(string MSG)
                {
                        if (!HasEpicsJacket)
                                return -2;

                        return myEjClient.Msg_send(MSG);
                }

                #endregion

                #region Device_Support

                /// <summary>
                /// loads the device support
                /// </summary>
                /// <param name="path">path of the device support</param>
                public void LoadDeviceSupport(string path)
                {
                        // Assembly.LoadFile expects an absolute path. Types are scanned in order,
                        // and the last matching type wins.
                        Assembly lastAsm = Assembly.LoadFile(path);
                        Type[] aTypes = lastAsm.GetTypes();
                        foreach (Type TDrv in aTypes)
                        {
                                if (IsDeviceSupport(TDrv))
                                {
                                        // CreateInstance requires a public parameterless
                                        // constructor.
                                        myDeviceSuport = (IDeviceSupport)lastAsm.CreateInstance(TDrv.FullName);
                                }
                        }
                }

                /// <summary>
                /// checks whether a type implements the IDeviceSupport interface
                /// </summary>
                /// <param name="TDrv">the type to check</param>
                private bool IsDeviceSupport(Type TDrv)
                {
                        Type[] m_Itf = TDrv.GetInterfaces();
                        foreach (Type t in m_Itf)
                        {
                                // Matches by full name only; the cast in LoadDeviceSupport still
                                // needs the same loaded interface type.
                                if (t.FullName == "LanviTix.IDeviceSupport")
                                {
                                        return true;
                                }
                        }
                        return false;
                }

                #endregion

        }

        /// <summary>
        /// Limits deserialization of published device bytes to JEDevice and Hashtable.
        /// </summary>
        internal sealed class DeviceSerializationBinder : SerializationBinder
        {
                public override Type BindToType(string assemblyName, string typeName)
                {
                        if (typeName == typeof(JEDevice).FullName)
                                return typeof(JEDevice);
                        if (typeName == typeof(Hashtable).FullName)
                                return typeof(Hashtable);

                        throw new SerializationException("Unexpected type in device data: " + typeName);
                }
        }

        /// <summary>
        /// Wraps a retrieved JEDevice and forwards calls to it.
        /// </summary>
        public class JEDeviceProxy
        {
                public JEDevice myDevice;

                public static void LoadStronglyTypedProxy(string _path)
                {
                }
                /// <summary>
                /// Method wait for implement. 
                /// Get a device type-safe object. The type of the object corresponds to the type of the device. 
                /// </summary>
                public static bool IsStronglyTypedProxyLoaded(string _typeName)// Here the _typeName = myDevice.DeviceType;
                {
                        return false;
                }
                /// <summary>
                /// Get a device type-safe object. The type of the object corresponds to the type of the device. 
                /// </summary>
                public static JEDeviceProxy GetStrongylTypedProxy(JEDevice _device)//Here we not give any implement;
                {
                        return null;
                }

                internal JEDeviceProxy(JEDevice _device)
                {
                        myDevice = _device;
                }
                /// <summary>
                /// Get device object from JQueue by poviding device name. 
                /// </summary>
                public static JEDeviceProxy RetrieveDevice(string Name)// Get device object from JQueue by poviding device name. 
                {
                        // Throws SystemException when the device cannot be read.
                        JEDevice _device = JEDevice.RetrieveDevice(Name);
                        if (IsStronglyTypedProxyLoaded(_device.DeviceType))
                        {
                                return GetStrongylTypedProxy(_device);
                        }
                        else
                        {
                                return new JEDeviceProxy(_device);
                        }
                }

                /// <summary>
                /// Get all the properties that belongs to a device.
                /// </summary>
                public string[] GetAllProperty()
                {
                        return myDevice.GetAllProperty();
                }

                /// <summary>
                /// Get a Pvname of a device property. 
                /// </summary>
                public string GetPvName(string DevicePropteryName)
                {
                        return myDevice.GetPvName(DevicePropteryName);
                }

                /// <summary>
                /// Get a DataType of a device property.
                /// </summary>
                public string GetDataType(string DevicePropteryName)
                {
                        return myDevice.GetDataType(DevicePropteryName);
                }


                /// <summary>
                /// Get direction of a device property.
                /// </summary>
                public string GetDirection(string DevicePropteryName)
                {
                        return myDevice.GetDirection(DevicePropteryName);
                }

                /// <summary>
                /// Made the device become a client.
                /// </summary>
                /// <returns> No returns </returns>
                public void setClient()
                {
                        myDevice.setClient();
                        myDevice.IniCmd();
                }

                /// <summary>
                /// get and set    Device property.
                /// </summary>
                public object this[string deviceProperty]
                {
                        get
                        {
                                return myDevice[deviceProperty];
                        }
                        set
                        {
                                myDevice[deviceProperty] = value;
                        }
                }

                /// <summary>
                /// Get a EpicsChannel by a Device property. 
                /// </summary>
                public EpicsChannel getChannel(string DeviceProperty)
                {

                        return myDevice.getChannel(DeviceProperty);
                }
        }
}
