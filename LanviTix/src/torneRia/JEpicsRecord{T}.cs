/*
 * Keeps one scalar process variable of type T in step between a driver and a single value on the
 * remoting server. The constructor registers that value. Flush then reads it from the driver or
 * the server, plugins run through BigFlush, and Flush2 writes it back. Which direction is used
 * depends on IsInput.
 */
using System;
using epics_server_remoting_class;
using LanviTix;

namespace torneRia
{
    public class JEpicsRecord<T> : JEpicsRecord
    {
        public T ValA;
        private T ValB;

        public JEpicsRecord(EpicsServer_Remoting myRServer, Record_prop my_RP, IJEDriver Driver, JEpicsServer jeServer)
            :base(myRServer,my_RP)
        {            

            myRecordProp = my_RP;
            // The scalar is registered on the remote server under pvName, and PVAL's reads and
            // writes go to it by that name.
            ParentRemoteServer.addRecord<T>(my_RP.pvName, true, my_RP);

            myDriver = Driver;
            myParentServer = jeServer;

        }


        /// <summary>
        /// set record to other type of value.
        /// </summary>
        /// <param name="myEJrecord"></param>
        /// <returns></returns>
        public static object DefaultR2P(JEpicsRecord myEJrecord)
        {
            // The cast throws InvalidCastException unless the record is a JEpicsRecord of exactly
            // this T. The result is the boxed value from the last Flush.
            return ((JEpicsRecord<T>)myEJrecord).ValA;
        }
        /// <summary>
        /// set record to other type of value.
        /// just for testing.
        /// </summary>
        /// <param name="myEJrecord"></param>
        /// <returns></returns>
        public static object DefaultGetHard(JEpicsRecord myEJrecord)
        {
            object tmp = ((JEpicsRecord<T>)myEJrecord).ValA;
            // The value from the last Flush is widened to double and increased by one, so 4 gives
            // 5.0.
            return Convert.ToDouble(tmp) + 1;
        }
        public override object VAL
        {
            get
            {
                return ValB;
            }
            set
            {
                // Unboxing needs the exact type, so setting a boxed int on a JEpicsRecord<double>
                // throws InvalidCastException.
                ValB = (T)value;
            }
        }

        public override object PVAL
        {
            get
            {
                return ParentRemoteServer.getRecord<T>(MyPvName);
            }

            set
            {
                ParentRemoteServer.setRecord<T>(MyPvName, (T)value);
            }
        }




        /// <summary>
        /// An input record with a driver reads from the driver; every other case reads the
        /// published value. Afterwards ValA and ValB hold the same value.
        /// </summary>
        public override void Flush()
        {
            if (IsRunning == false)
                return;

            if (IsInput == true)
            {
                if (myDriver != null)
                {
                    ValA = (T)myDriver.GetVal(myRecordProp);
                    ValB = ValA;
                }
                else
                {
                    ValA = (T)PVAL;
                    ValB = ValA;
                }
            }
            else
            {
                ValA = (T)PVAL;
                ValB = ValA;
            }
        }

        /// <summary>
        /// An input record publishes ValB. An output record sends ValB to its driver, or publishes
        /// it when there is no driver.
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



        /// <summary>
        /// Stops flushing before removing the shared value.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ParentRemoteServer.disposeRecord<T>(MyPvName);
        }
    }
}
