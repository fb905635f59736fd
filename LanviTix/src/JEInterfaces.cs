/*
 * Declares the server, record, driver and plug-in contracts of the record engine. A server looks
 * records up by PV name. Each record exposes its Record_prop, a VAL/PVAL value pair and a flush
 * event, and links back to its server. Drivers and plug-ins are handed a Record_prop or a record
 * to act on.
 */
using System;

namespace LanviTix
{
    public interface IJEServer
    {

        IJERecord this[string pvName] { get; }
        event FlushRecordHandler OnMyFlush;

        System.Collections.Hashtable DeviceTable
        {
            get;
            set;
        }
    }
    
    public delegate void FlushRecordHandler();

    public interface IJERecord
    {
        string pvName { get; }
        Object VAL { get; set; }
        Object PVAL { get; set; }

        event FlushRecordHandler OnMyFlush;
        /// <summary>
        /// JEDevice reads DataClass and DataType from here to choose the cast applied before it
        /// assigns PVAL.
        /// </summary>
        Record_prop RecordProperty { get; }

        void BigFlush();

        IJEServer ParentServer { get; }
    }

    public interface IJEDriver
    {
        String DriverName { get;}

        object GetVal(Record_prop DesRecord);
        object SetVal(Record_prop DesRecord, Object value);
        bool IniHard(Record_prop IniPara);
        bool IniChannel(Record_prop DesRecord);
        bool StartDriver(Record_prop DesRecord);
        void KillChannel(Record_prop DesRecord);
        void KillHard(Record_prop DesRecord);

        event FlushRecordHandler OnFlush;
    }

    public interface IJEPlugIn
    {
        String PlugInName { get; }

        void IniPlugIn(Object iniObject, IJERecord record);
        bool RunPlugIn(IJERecord myRecord);
        void KillPlugIn();
    }

    [Serializable]
    public class RecordDriverProp
    {
        public String Drv_path;
        public String Drv_name;
    }
}
