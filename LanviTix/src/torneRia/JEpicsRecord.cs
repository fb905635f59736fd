/*
 * Gives every record the scan cycle, plugin handling and start-up logic its typed subclasses
 * share. A record is first constructed, then IniRecord creates its plugins and opens its driver
 * channel, and StartRecord decides what triggers it. A record can be triggered by its own timer,
 * by its driver's OnFlush event, or by the server scan. Each trigger runs BigFlush: Flush reads a
 * value, the plugins run on the record, and Flush2 writes the value out. The base Flush and Flush2
 * do nothing, and VAL and PVAL here both map to the untyped ValB.
 */
using System;
using System.Linq;
using epics_server_remoting_class;
using LanviTix;
using System.Threading;
using System.Collections;

namespace torneRia
{
    public class JEpicsRecord : IJERecord
    {
        public event FlushRecordHandler OnMyFlush;

        protected EpicsServer_Remoting ParentRemoteServer;
        protected Hashtable myPlugIns = new Hashtable();

        protected string MyPvName;
        /// <summary>
        /// The typed subclasses declare their own ValA and ValB, and their overrides use those
        /// rather than these object fields.
        /// </summary>
        protected object ValA = new object();
        public object ValB = new object();

        protected JEpicsServer myParentServer;
        public bool IsInput;
        protected bool IsRunning;

        
        public IJEDriver myDriver;
        public Record_prop myRecordProp;

        /// <summary>
        /// The order matters: plugins see the value Flush just read, and whatever they leave in the
        /// record is what Flush2 writes out.
        /// </summary>
        virtual public void BigFlush()
        {

            Flush();
            callPlugin();
            Flush2();
        }


        virtual public void Flush()
        {
        }

        virtual public void callPlugin()
        {
            //run plugins.
            if (IsRunning != true)
                return;

            if (myRecordProp.PlugIns == null)
                return;
            // Plugins run in the order their names appear in the record property. A listed name
            // that iniPlugIns did not create is skipped.
            foreach (string plug in myRecordProp.PlugIns)
            {
                if (myPlugIns.Contains(plug))
                {
                    ((IJEPlugIn)myPlugIns[plug]).RunPlugIn(this);
                }
            }
        }


        virtual public void Flush2()
        {
        }


        /// <summary>
        /// Runs on a thread-pool thread each time FlushTimer fires; its state argument is not used.
        /// </summary>
        private void SelfFlush(object inPut)
        {
            if (OnMyFlush != null)
            {
                OnMyFlush();
            }
        }




        private System.Threading.Timer FlushTimer;
        private TimerCallback FlushDelegate;



        public JEpicsRecord(EpicsServer_Remoting myRServer, Record_prop my_RP)
        {
            MyPvName = my_RP.pvName;
            ParentRemoteServer = myRServer;
            IsRunning = false;
            IsInput = my_RP.isInput;

        }

        virtual public void iniDriver()
        {
        }

        /// <summary>
        /// Unlike the array subclass, this version does not set IsRunning, so a scalar record only
        /// starts running in StartRecord.
        /// </summary>
        virtual public bool IniRecord()
        {
            iniPlugIns();
            if (IniRecordDriver() == false)
                return false;
            return true;
        }

        /// <summary>
        /// myRecordProp and myParentServer are read here but set only by subclass constructors, so
        /// those must assign them before IniRecord is called.
        /// </summary>
        protected void iniPlugIns()
        {
            if (myRecordProp.PlugIns == null)
                return;
            foreach (string Plug in myRecordProp.PlugIns)
            {
                if (myParentServer.PlugIns.Contains(Plug) == false)
                {
                    continue;
                }
                else
                {
                    System.Reflection.Assembly tmpPlugInDll
                    = (System.Reflection.Assembly)myParentServer.PlugIns[Plug];
                    string PlugInType
                    = (string)myParentServer.PlugInType[Plug];
                    IJEPlugIn tmp
                    = (IJEPlugIn)tmpPlugInDll.CreateInstance(PlugInType);
                    // Each record gets its own instance of the plugin type. A name listed twice in
                    // the record property makes Hashtable.Add throw ArgumentException.
                    myPlugIns.Add(Plug, tmp);
                    tmp.IniPlugIn(myRecordProp.eXtension, this);
                }
            }
        }

        /// <summary>
        /// SCANINTERVAL selects the trigger. A value of -1 flushes on each OnFlush from the driver,
        /// or never if there is no driver. A value of 500 starts a private timer that flushes every
        /// 500 ms. A value of 0 leaves the record to the server scan, which only flushes records
        /// with SCANINTERVAL 0.
        /// </summary>
        virtual public bool StartRecord()
        {


            if (myRecordProp.SCANINTERVAL < 0)
            {
                if (myDriver != null)
                {
                    myDriver.OnFlush += BigFlush;
                }
                else
                {
                }
            }
            else
            {
                if (myRecordProp.SCANINTERVAL > 0)
                {
                    FlushDelegate = new TimerCallback(SelfFlush);
                    // System.Threading.Timer takes both the first delay and the period in
                    // milliseconds, so the first flush also comes one interval after start.
                    FlushTimer = new System.Threading.Timer(FlushDelegate, null, myRecordProp.SCANINTERVAL, myRecordProp.SCANINTERVAL);
                    OnMyFlush += BigFlush;
                }
                else
                {
                }
            }
            IsRunning = true;
            return IsRunning;
        }

        /// <summary>
        /// A channel the driver refuses, or any exception from the driver, gives false; no driver
        /// counts as success.
        /// </summary>
        protected bool IniRecordDriver()
        {
            if (myDriver != null)
            {
                try
                {
                    return myDriver.IniChannel(myRecordProp);
                }
                catch
                {
                    return false;
                }
            }
            else
                return true;
        }
        public bool Running
        {
            get
            {
                return IsRunning;
            }
        }

        public virtual IJEServer ParentServer
        {
            get { return myParentServer; }
        }

        public virtual Record_prop RecordProperty
        {
            get
            {
                return myRecordProp;
            }
        }
        public virtual string pvName
        {
            get { return MyPvName; }
        }
        /// <summary>
        /// In this base class VAL and PVAL read and write the same field, so there is no separate
        /// published copy.
        /// </summary>
        public virtual object VAL
        {
            get
            {
                return ValB;
            }
            set
            {
                ValB = value;
            }
        }
        public virtual object PVAL
        {
            get
            {
                return ValB;
            }
            set
            {
                ValB = value;
            }
        }

        /// <summary>
        /// Stops what StartRecord started: the record's timer and the driver's signal.
        /// </summary>
        public virtual void Dispose()
        {
            // Clearing IsRunning first makes Flush, Flush2 and callPlugin return at once for any
            // timer or driver callback already in flight.
            IsRunning = false;
            if (FlushTimer != null)
                FlushTimer.Dispose();
            if (myDriver != null)
                myDriver.OnFlush -= BigFlush;
        }
    }
}
