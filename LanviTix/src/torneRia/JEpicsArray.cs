/*
 * Keeps one array-valued process variable in step between a driver and an array held on the
 * remoting server. Both the index-range calls and the whole-array PVAL read and write the server
 * copy. Each scan, Flush fills ValA and ValB from the driver or from that copy. Plugins then run
 * on the record, and Flush2 writes ValB back out. Which way data moves depends on IsInput, and
 * IniRecord must run before Flush and Flush2 do any work, because both return early while
 * IsRunning is false.
 */
using LanviTix;
using epics_server_remoting_class;
using string_short;


namespace torneRia
{
    /// <summary>
    /// define a array record class.
    /// </summary>
    /// <typeparam name="T">element in the array type</typeparam>
    public class JEpicsArray<T> : JEpicsRecord
    {
        /// <summary>
        /// ValA holds the array taken in the last Flush and ValB the working array that VAL reads
        /// and sets. Right after a Flush both refer to the same array object, so changing an
        /// element through one shows through the other.
        /// </summary>
        public T[] ValA;
        private T[] ValB;
        private int Lenth;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="myserver">server object.</param>
        /// <param name="my_RP">record property.</param>
        /// <param name="Driver">driver object.</param>
        /// <param name="jeServer">parent server object.</param>
        public JEpicsArray(EpicsServer_Remoting myserver, Record_prop my_RP, IJEDriver Driver, JEpicsServer jeServer)
            : base(myserver, my_RP)
        {            
            ParentRemoteServer = myserver;
            MyPvName = my_RP.pvName;

            
            myRecordProp = my_RP;
            myDriver = Driver;
            myParentServer = jeServer;
            Lenth = myRecordProp.ArrayLen;
            // The shared array of ArrayLen elements is created under the record's pvName here.
            // PVAL, GetArray and SetArray all address it by that name, so it has to exist before
            // any of them is used.
            ParentRemoteServer.addRecordArray<T>(my_RP.pvName, my_RP.ArrayLen, true, my_RP);
        }

        /// <summary>
        /// IsRunning becomes true only when the driver channel initialises, or when there is no
        /// driver. When it stays false, the server lists the record as failed and never starts it.
        /// ValA and ValB are seeded from the shared array either way.
        /// </summary>
        public override bool IniRecord()
        {
            iniPlugIns();
            if (IniRecordDriver())
            {
                IsRunning = true;
            }

            ValA = (T[])PVAL;
            ValB = (T[])PVAL;
            return IsRunning;
        }

        public T[] GetArray(int start, int end)
        {
           return  ParentRemoteServer.getRecordArray<T>(MyPvName, start, end);
        }

        /// <summary>
        /// The arguments go through unchanged: lenth elements of Val, starting at begin_src, are
        /// written to the shared array starting at begin_des.
        /// </summary>
        public void SetArray(T[] Val, int begin_src, int begin_des, int lenth)
        {
            ParentRemoteServer.setRecordArray<T>(MyPvName, Val,begin_src,begin_des,lenth);
        }
        public override object PVAL
        {
            get
            {
                return ParentRemoteServer.getRecordArray<T>(MyPvName);
            }
            set
            {
                // A whole-array write always starts at offset 0 in both arrays and copies
                // value.Length elements.
                ParentRemoteServer.setRecordArray<T>(MyPvName, (T[])value,0,0,((T[])value).Length);
            }
        }

        public override object VAL
        {
            get
            {
                return ValB;
            }
            set
            {
                ValB = (T[])value;
            }
        }

        /// <summary>
        /// The cast to sbyte[] means this only applies when T is sbyte; any other T throws
        /// InvalidCastException. For len 16 the range asked for is start 0, end 15.
        /// </summary>
        public byte[] GetByte(int len)
        {
            object tmp = GetArray(0, len - 1);
            byte[] tmparray = Str_Short.SByteToByte((sbyte[])tmp);
            return tmparray;
        }

        public string GetString(int len)
        {
            string aString;
            // A len of 0 reads the whole shared array through PVAL. Any other len reads the range
            // 0 to len - 1.
            if (len == 0)
            {
                object tmp = PVAL;
                aString = Str_Short.SByteToString((sbyte[])tmp);
                return aString;
            }
            else
            {
                object tmp = GetArray(0, len - 1);
                aString = Str_Short.SByteToString((sbyte[])tmp);
                return aString;
            }
        }

        /// <summary>
        /// An input record with a driver reads from the driver. Every other case reads the shared
        /// array, so an output record's working value starts from what is currently published.
        /// </summary>
        public override void Flush()
        {
            if (IsRunning == false)
                return;

            if (IsInput == true)
            {
                if (myDriver != null)
                {
                    ValA = (T[])myDriver.GetVal(myRecordProp);
                    ValB = ValA;
                }
                else
                {
                    ValA = (T[])PVAL;
                    ValB = ValA;
                }
            }
            else
            {
                ValA = (T[])PVAL;
                ValB = ValA;
            }
        }

        /// <summary>
        /// An input record publishes ValB to the shared array. An output record sends it to its
        /// driver, or, without a driver, writes it back to the shared array.
        /// </summary>
        public override void Flush2()
        {
            if (IsRunning == false)
                return;

            if (IsInput == true)
            {
                PVAL = ValB;                
            }
            else
            {
                if (myDriver != null)
                {
                    myDriver.SetVal(myRecordProp, ValB);
                }
                else
                {
                    PVAL = ValB;
                }
            }


        }

        public override void Dispose()
        {
            base.Dispose();
            // The base Dispose stops the timer and unhooks the driver event first, so no flush
            // still touches the shared array once it is removed.
            ParentRemoteServer.disposeRecordArray<T>(MyPvName);
        }
    }
}
