/*
 * Carries the settings and live fields of one engine record: driver location, plug-ins, direction,
 * data shape and type, device mapping, scaling, alarm and display limits, status and timestamp.
 * JEDevice fills one and passes it to JEpicsServer.AddRecord to create each record it serves.
 */
using System;

namespace LanviTix
{
        /// <summary>
        /// The Engine interface basic data
        /// </summary>
        [Serializable]
        public class Record_prop
        {
                /// <summary>
                /// For every record JEDevice creates, both driver fields hold the literal text
                /// "NULL".
                /// </summary>
                public string Drv_path;
                public string Drv_name;
                public string[] PlugIns;
                /// <summary>
                /// JEDevice marks its published description record as input and both of its command
                /// records as not input.
                /// </summary>
                public bool isInput;

                public Object eXtension;// use to store some extra information, shuch as device property mask,...

                /// <summary>
                /// JEDevice's indexer treats 0 as a scalar and any other value as an array when
                /// casting a value it writes.
                /// </summary>
                public int DataClass;// 0 Scalar, 1 vector, 2 matrix... 
                /// <summary>
                /// Compared with the CommonConst upper-case names; in JEDevice's setter, a name
                /// outside that list falls back to a double cast.
                /// </summary>
                public string DataType;//INT, DOUBLE...
                /// <summary>
                /// JEDevice sizes its description record at the serialized length plus 100 (e.g.
                /// 400 bytes gives 500) and its command text record at 128.
                /// </summary>
                public int ArrayLen;

                public string DeviceName;
                public string DeviceProperty;
                public string DeviceDtatType;

                public double multilple;
                public double offset;

                /// <summary>
                /// Each property from here on wraps its own private backing field without
                /// validation; STAT is the only one with a restricted setter.
                /// </summary>
                string _DESC;
                public string DESC
                {
                        get { return _DESC; }
                        set { _DESC = value; }
                }

                string _EGU;
                public string EGU
                {
                        get { return _EGU; }
                        set { _EGU = value; }
                }

                double _HIGH;
                public double HIGH
                {
                        get { return _HIGH; }
                        set { _HIGH = value; }
                }

                double _HIHI;
                public double HIHI
                {
                        get { return _HIHI; }
                        set { _HIHI = value; }
                }

                double _LOW;
                public double LOW
                {
                        get { return _LOW; }
                        set { _LOW = value; }
                }

                double _LOLO;
                public double LOLO
                {
                        get { return _LOLO; }
                        set { _LOLO = value; }
                }

                int _SCANINTERVAL;
                public int SCANINTERVAL
                {
                        get { return _SCANINTERVAL; }
                        set { _SCANINTERVAL = value; }
                }

                double _HighDisplayLimit;
                public double HighDisplayLimit
                {
                        get { return _HighDisplayLimit; }
                        set { _HighDisplayLimit = value; }
                }

                double _LowDisplayLimit;
                public double LowDisplayLimit
                {
                        get { return _LowDisplayLimit; }
                        set { _LowDisplayLimit = value; }
                }

                string _SEVR;
                public string SEVR
                {
                        get { return _SEVR; }
                        set { _SEVR = value; }
                }

                string _STAT;
                public string STAT
                {
                        get { return _STAT; }
                        // The setter is protected, so only this class or a subclass can change the
                        // status.
                        protected set { _STAT = value; }
                }

                DateTime _TIME;
                public DateTime TIME
                {
                        get { return _TIME; }
                        set { _TIME = value; }
                }

                /// <summary>
                /// val holds an untyped value, while pVal below holds only a double.
                /// </summary>
                object _val;
                public object val
                {
                        get
                        {
                                return _val;
                        }
                        set
                        {
                                _val = value;
                        }
                }

                double _pVal;
                public double pVal
                {
                        get
                        {
                                return _pVal;
                        }
                        set
                        {
                                _pVal = value;
                        }
                }

                /// <summary>
                /// JEDevice forms record names from a fixed prefix plus the device name; for
                /// example, device "D1" gets the command record "CMD:D1".
                /// </summary>
                string _pvName;
                public string pvName
                {
                        get { return _pvName; }
                        set { _pvName = value; }
                }
        }
}
