/*
 * Exposes an EpicsServer's records to remote callers: because the class derives from
 * MarshalByRefObject, calls made through a proxy act on this one instance and its shared tables.
 * Records are obtained from myServer and kept by pvName, scalar ones in RecordList and array ones
 * in RecordArrayList. A record must be added before it is read, written, given properties or
 * disposed, and later calls must use the T it was added with, since each access casts the stored
 * object back to that type.
 */
using System;
using System.Collections;
using BridaLia;
using LanviTix;

namespace epics_server_remoting_class
{
    public class EpicsServer_Remoting : MarshalByRefObject
    {
        public EpicsServer myServer;
        public Hashtable RecordList;
        public Hashtable RecordArrayList;

        public EpicsServer_Remoting()
            : base()
        {
            myServer = new EpicsServer();
            
            // Remote callers add and dispose records at the same time: the writes take turns.
            RecordList = Hashtable.Synchronized(new Hashtable());
            RecordArrayList = Hashtable.Synchronized(new Hashtable());
        }
        #region Public functions
        public void addRecord<T>(string pvName, bool force)
        {
            
            // If the record is already there, remove it first
            if ((force == true) && RecordList.Contains(pvName))
            {
                disposeRecord(pvName);
            }
            EpicsRecord<T> ur = myServer.GetEpicsRecord<T>(pvName);
            // Hashtable.Add throws ArgumentException if pvName is still present, which happens
            // when force is false and the name was added before.
            RecordList.Add(pvName, ur);

        }
        public void addRecord<T>(string pvName, bool force, Record_prop my_RP)
        {
            addRecord<T>(pvName, force);
            // A null my_RP leaves the new record's properties as myServer created them.
            if (my_RP != null)
            {
                setRecordProperty<T>(pvName, my_RP);

            }
        }
        /// <summary>
        /// Each assignment looks the record up again by pvName; the record must already be in
        /// RecordList with this same T.
        /// </summary>
        public void setRecordProperty<T>(string pvName, Record_prop my_RP)
        {
                ((EpicsRecord<T>)RecordList[pvName]).DESC = my_RP.DESC;
                ((EpicsRecord<T>)RecordList[pvName]).EGU = my_RP.EGU;
                ((EpicsRecord<T>)RecordList[pvName]).HIGH = my_RP.HIGH;
                ((EpicsRecord<T>)RecordList[pvName]).HIHI = my_RP.HIHI;
                ((EpicsRecord<T>)RecordList[pvName]).LOLO = my_RP.LOLO;
                ((EpicsRecord<T>)RecordList[pvName]).LOW = my_RP.LOW;
                ((EpicsRecord<T>)RecordList[pvName]).SCANINTERVAL = my_RP.SCANINTERVAL;
                ((EpicsRecord<T>)RecordList[pvName]).HighDisplayLimit = my_RP.HighDisplayLimit;
                ((EpicsRecord<T>)RecordList[pvName]).LowDisplayLimit = my_RP.LowDisplayLimit;

        }

        public void setRecord<T>(string pvName, T val)
        {
            ((EpicsRecord<T>)RecordList[pvName]).VAL = val;

        }

        public T getRecord<T>(string pvName)
        {
            return ((EpicsRecord<T>)RecordList[pvName]).VAL;

        }    
        public void disposeRecord<T>(string pvName)
        {
            ((EpicsRecord<T>)RecordList[pvName]).Dispose();
            // Dispose runs before Remove, while the record is still reachable through the table.
            RecordList.Remove(pvName);

        }

        public void disposeRecord(string pvName)
        {
            ((EpicsRecord)RecordList[pvName]).Dispose();
            RecordList.Remove(pvName);

        }

        public void addRecordArray<T>(string pvName, int length, bool force)
        {
            // If the record is already there, remove it first
            if ((force == true) && RecordArrayList.Contains(pvName))
            {
                disposeRecordArray<T>(pvName);
            }
            EpicsArrayRecord<T> uar = myServer.GetEpicsArrayRecord<T>(pvName, length);
            RecordArrayList.Add(pvName, uar);

        }
        public void addRecordArray<T>(string pvName, int length, bool force, Record_prop my_RP)
        {
            addRecordArray<T>(pvName, length, force);

            // my_RP goes straight to setRecordArrayProperty, which reads its fields with no null
            // test.
            setRecordArrayProperty<T>(pvName, my_RP);

        }
        /// <summary>
        /// Copies the description, unit, alarm and scan fields; the display limits that the scalar
        /// version copies are not set here.
        /// </summary>
        public void setRecordArrayProperty<T>(string pvName, Record_prop my_RP)
        {
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).DESC = my_RP.DESC;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).EGU = my_RP.EGU;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).HIGH = my_RP.HIGH;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).HIHI = my_RP.HIHI;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).LOLO = my_RP.LOLO;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).LOW = my_RP.LOW;
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).SCANINTERVAL = my_RP.SCANINTERVAL;

        }
   
        /// <summary>
        /// Returns a new array copied element by element, so the caller gets a plain T[] rather
        /// than the record's own VAL.
        /// </summary>
        public T[] getRecordArray<T>(string pvName)
        {
            EpicsArrayRecord<T> uar = (EpicsArrayRecord<T>)RecordArrayList[pvName];

            int i;
            int len_s = uar.VAL.Count;
            T[] _VAL = new T[len_s];
            for (i = 0; i < len_s; i++)
            {
                _VAL[i] = uar.VAL[i];

            }
            return _VAL;
        }
        public T[] getRecordArray<T>(string pvName, int start,int end)
        {
            EpicsArrayRecord<T> uar = (EpicsArrayRecord<T>)RecordArrayList[pvName];

            int i;
            // end is inclusive: start 2 and end 5 give len_s 4, copying VAL[2] through VAL[5].
            int len_s = end - start + 1;
            T[] _VAL = new T[len_s];
            for (i = 0; i < len_s; i++)
            {
                _VAL[i] = uar.VAL[start + i];

            }
            return _VAL;
        }
        /// <summary>
        /// The result always has VAL.Count slots; copying stops after the first element equal to
        /// ending, which is kept, and later slots stay default(T).
        /// </summary>
        public T[] getRecordArray2<T>(string pvName,T ending)
        {
            EpicsArrayRecord<T> uar = (EpicsArrayRecord<T>)RecordArrayList[pvName];

            int i;
            int len_s = uar.VAL.Count;
            T[] _VAL = new T[len_s];
            for (i = 0; i < len_s; i++)
            {
                _VAL[i] = uar.VAL[i];
                // With VAL {5, 9, 3, 8} of int and ending 9, the result is {5, 9, 0, 0}.
                if ( _VAL[i].Equals(ending))
                {
                    break;
                }
            }
            return _VAL;
        }
        /// <summary>
        /// Writes lenth elements from Val starting at begin_src into VAL starting at begin_des; the
        /// record's length is fixed when it is added.
        /// </summary>
        public void setRecordArray<T>(string pvName, T[] Val, int begin_src, int begin_des, int lenth)
        {
            int i = 0;
            // With begin_src 1, begin_des 10 and lenth 3, Val[1], Val[2] and Val[3] land in
            // VAL[10], VAL[11] and VAL[12].
            for (i = 0; i < lenth; i++)
            {
                ((EpicsArrayRecord<T>)RecordArrayList[pvName]).VAL[begin_des + i] = Val[begin_src + i];

            }
        }

        public void disposeRecordArray<T>(string pvName)
        {
            ((EpicsArrayRecord<T>)RecordArrayList[pvName]).Dispose();
            RecordArrayList.Remove(pvName);

        }
        #endregion //Public functions

    }

}
