/*
 * Runs a state machine loaded from an XML file as a record plug-in. IniPlugIn loads and starts the
 * machine and opens one channel per input, RunPlugIn advances it by one step per call and writes
 * the state into the record, and KillPlugIn disposes the channels. Inputs reach the machine in one
 * of two ways: through monitor callbacks, or, in no-monitor mode, by polling every channel at the
 * start of each run. IniPlugIn must run before the other methods, since it creates the machine and
 * client they use.
 */
using System;
using System.Text.RegularExpressions;
using LanviTix;
using BridaLia;
using miroTro;

namespace JeSequencer
{
    public class JsmPlugIn : IJEPlugIn
    {
        StateMachine Sm;
        JECLient myClient;
        Boolean noMonitorMode;
        Boolean isFirstRun;
        public string PlugInName
        {
            get { return "JsmPlugIn"; }
        }
        public void IniPlugIn(Object iniObject, IJERecord record)
        {
            myClient = new JECLient();

            string myIniString = (string)iniObject;
            // The init string is split on semicolons. The segment after "JsmPlugIn" names the
            // machine file, and the one after that may be "NoMonitor". For example,
            // "A;JsmPlugIn;door.xml;NoMonitor" loads door.xml from the Jsm folder under the base
            // directory, with no monitors.
            string[] mySeg = System.Text.RegularExpressions.Regex.Split(myIniString, ";", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // If no segment is "JsmPlugIn", IndexOf gives -1 and the first segment is taken as the
            // file name.
            int fileSegOfIni = Array.IndexOf(mySeg, "JsmPlugIn") + 1;
            string jsmFileName = mySeg[fileSegOfIni];
            string fileNameAndPath = AppDomain.CurrentDomain.BaseDirectory + @"Jsm//" + jsmFileName;
            Sm = StateMachine.OpenFromFile(fileNameAndPath);
            if (mySeg[fileSegOfIni+1] == "NoMonitor")
            {
                noMonitorMode = true;
                Console.WriteLine("No Monitor Mode.");
            }
            else
            {
                noMonitorMode = false;
            }
            foreach (Object key in Sm.InputlistKey)
            {
                // LIVETIME is written by UpdateState itself, so it gets no channel.
                if (key.ToString() != StateMachine.LIVETIME)
                {
                    myClient.AddChannel<ExtTimeType<string>>(key.ToString());
                    if (!noMonitorMode)
                    {
                        // With monitors, each change writes the new value into the input table and
                        // recomputes the next state, which the following RunPlugIn then moves to.
                        myClient[key.ToString()].MonitorMask = MonitorMask.ALL;
                        ((EpicsChannel<ExtTimeType<string>>)myClient[key.ToString()]).MonitorChanged += ChageInput;
                    }
                }
            }
            // Makes the first RunPlugIn copy the start state into PVAL instead of reading PVAL
            // back.
            isFirstRun = true;
            Sm.Start();
            Console.WriteLine("Jsm init: Current State: " + Sm.CurrentState.ToString());
        }
        public bool RunPlugIn(IJERecord myRecord)
        {
            // The inputs change on the monitor thread too: both take the machine in turn.
            lock (Sm)
            {
                // After the first run, a PVAL that names an existing state overrides the machine's
                // state, and the next state is recomputed from it. A PVAL that names no state is
                // ignored.
                if (!isFirstRun)
                {
                    if (Sm.CurrentState != (int)myRecord.PVAL) //如果在别的地方改变了这个值，那么就把Sm的CurrentState也改了。
                        if (Sm.MyStates.containState((int)myRecord.PVAL)) //有这个状态
                        {
                            Sm.CurrentState = (int)myRecord.PVAL;
                            Sm.inputChanged();
                        }
                }
                else
                {
                    myRecord.PVAL = Sm.CurrentState;
                }
                if (noMonitorMode)
                {
                    changeInputWithoutMonitor();
                }
                Sm.UpdateState();
                myRecord.VAL = Sm.CurrentState;
                isFirstRun = false;
                return true;
            }
        }
        public void KillPlugIn()
        {
            myClient.DisposeAll();
        }
        private void ChageInput(EpicsChannel sender, Object newValue)
        {
            ExtTimeType<string> newValue_p = (ExtTimeType<string>)newValue;
            lock (Sm)
            {
                Sm.InputList[sender.ChannelName] = newValue_p.Value.ToString();
                Sm.inputChanged();
            }
        }
        private void changeInputWithoutMonitor()
        {
            foreach (Object key in Sm.InputlistKey)
            {
                if (key.ToString() != StateMachine.LIVETIME)
                {
                    try
                    {
                        // A channel whose read throws keeps its previous input value.
                        Sm.InputList[key.ToString()] = myClient.RecordVAL[key.ToString()].ToString();
                    }
                    catch
                    {

                    }
                }
            }
            Sm.inputChanged();
        }
    }
}
