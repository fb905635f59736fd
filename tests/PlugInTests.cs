/*
 * Runs the plug-ins loaded from the plugins folder on records that use the NULL driver, so any
 * change to a value comes from a plug-in. The plug-ins tested are JEP_Linear scaling, HeartBeats
 * stepping, SaveLoader restoring, the JePy Python plug-in and the JsmPlugIn sequencer. Each record
 * names its plug-ins in PlugIns and passes their settings in its eXtension string. The Flush
 * helper runs one BigFlush and reads the value back, so a plug-in's effect can be asserted at
 * once. The JePy and sequencer tests first write the script, alias or state-machine files the
 * plug-in reads under Programs.Dir.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JEPy;
using JeSequencer;
using LanviTix;
using torneRia;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class PlugInTests
    {
        /// <summary>
        /// Numbers the servers T007P0, T007P1 and so on, so each server in a run has its own name.
        /// </summary>
        private static int servers;

        /// <summary>
        /// A server with the plug-ins of the plugins folder, loaded as the record server loads
        /// them, and output records without a driver that run the plug-ins named.
        /// </summary>
        private static JEpicsServer Server(params Record_prop[] records)
        {
            var server = new JEpicsServer("T007P" + servers++, -1);
            // Exactly five plug-ins are expected from the folder.
            Assert.Equal(5, server.LoadPlugIns(Path.Combine(Programs.Dir, "plugins")));
            foreach (var r in records)
            {
                r.Drv_name = "NULL";
                // Callers may set DataType beforehand, as for "INT" and "FLOAT"; only an unset
                // type becomes "DOUBLE".
                r.DataType = r.DataType ?? "DOUBLE";
                server.AddRecord(r);
            }
            // The result of StartServer is not checked here.
            server.StartServer();
            return server;
        }

        private static Record_prop Rec(string pv, string ext, params string[] plugIns)
        {
            return new Record_prop { pvName = pv, eXtension = ext, PlugIns = plugIns };
        }

        private static object Flush(JEpicsServer server, string pv)
        {
            server.getRecord(pv).BigFlush();
            return server[pv].PVAL;
        }

        [Fact]
        public void LinearScalesTheValueAndRoundsAllButDoubles()
        {
            var d = Rec("T008:D", "JEP_Linear", "JEP_Linear");
            d.multilple = 2;
            d.offset = 0.5;
            var f = Rec("T008:F", "JEP_Linear", "JEP_Linear");
            f.multilple = 2;
            f.DataType = "FLOAT";
            var i = Rec("T008:I", "JEP_Linear", "JEP_Linear");
            i.DataType = "INT";
            var server = Server(d, f, i);
            server["T008:D"].PVAL = 1.25;
            // 1.25 × 2 + 0.5 = 3.0.
            Assert.Equal(3.0, Flush(server, "T008:D"));
            server["T008:F"].PVAL = 1.25;
            // The FLOAT record has no offset set, so 1.25 × 2 = 2.5, and the test expects 2.0
            // back.
            Assert.Equal(2.0, Flush(server, "T008:F"));
            // The INT record, whose value was never set, is expected to throw InvalidCastException
            // on flush.
            Assert.Throws<InvalidCastException>(() => Flush(server, "T008:I"));
        }

        [Fact]
        public void HeartBeatsBouncesBetweenItsBounds()
        {
            var server = Server(Rec("T013:HB", "JEP_Linear;HeartBeats;10;0;3;9", "HeartBeats"));
            // Three flushes in a row are expected to give 12, 9 and 6, each one 3 below the last.
            Assert.Equal(12.0, Flush(server, "T013:HB"));
            Assert.Equal(9.0, Flush(server, "T013:HB"));
            Assert.Equal(6.0, Flush(server, "T013:HB"));
        }

        [Theory]
        [InlineData("False", false)]
        [InlineData("True", false)]
        [InlineData("False", true)]
        [InlineData("True", true)]
        public void SaveLoaderRestoresTheSavedValueOnItsFirstRun(string isXml, bool array)
        {
            Directory.CreateDirectory(Path.Combine(Programs.Dir, "SaveLoader"));
            // A bool prints as "True" or "False", so the names run from "t015FalseFalse.sav" to
            // "t015TrueTrue.sav", one file per case.
            string file = "t015" + isXml + array + ".sav";
            // Deleting the file first means the first server starts with nothing saved.
            File.Delete(Path.Combine(Programs.Dir, "SaveLoader", file));
            object saved = array ? (object)new double[] { 1.5, 2.5 } : 4.5;
            object other = array ? (object)new double[] { 0, 0 } : 0.0;
            // This is a factory because Server changes the Record_prop it is given, so each server
            // needs its own instance.
            Func<Record_prop> rec = () =>
            {
                var r = Rec("T015:V" + isXml + array, "SaveLoader;" + file + ";" + isXml, "SaveLoader");
                r.DataClass = array ? 1 : 0;
                // ArrayLen is set in every case; DataClass alone decides whether the record is an
                // array.
                r.ArrayLen = 2;
                return r;
            };

            var first = Server(rec());
            string pv = "T015:V" + isXml + array;
            first[pv].PVAL = saved;
            Assert.Equal(saved, Flush(first, pv));
            // A second flush on the same server keeps the saved value.
            Assert.Equal(saved, Flush(first, pv));

            // A second server with the same record, set to zeros, gets the saved value back on its
            // first flush.
            var later = Server(rec());
            later[pv].PVAL = other;
            Assert.Equal(saved, Flush(later, pv));
        }

        private static void WriteJePy(string init, string run, params PVAlias[] aliases)
        {
            string dir = Path.Combine(Programs.Dir, "JePy");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "init.py"), init);
            File.WriteAllText(Path.Combine(dir, "run.py"), run);
            var all = new PVAliases();
            foreach (var a in aliases)
                all.allPvs.Add(a);
            all.Save(Path.Combine(dir, "alias.xml"));
            // Saving and then loading alias.xml must give back the same number of aliases.
            Assert.Equal(aliases.Length, PVAliases.Load(Path.Combine(dir, "alias.xml")).allPvs.Count);
        }

        private static PVAlias Alias(string pv, string alias, bool output = true, bool remote = false, bool device = false)
        {
            return new PVAlias { PvName = pv, Alias = alias, isOutput = output, isRmote = remote, isDevice = device };
        }

        [Fact]
        public void JePyRunsItsScriptOnTheAliasesAndWritesTheOutputsBack()
        {
            var remote = new JEpicsServer("T014R", -1);
            remote.AddRecord(new Record_prop { pvName = "T014:REM", Drv_name = "NULL", DataType = "DOUBLE" });
            remote.StartServer();
            remote["T014:REM"].PVAL = 1.0;
            // Traced: init sets k = 100, so r = 1 + 100 = 101 and x = int(101) × 2 = 202. Then
            // arr[0] goes from 0 to 1, rem on the remote server goes from 1 to 6, and d = 21 × 2 =
            // 42 from the device table.
            WriteJePy("k = 100", "r = r + k\nx = int(r) * 2\narr[0] = arr[0] + 1\nrem = rem + 5\nd = dev * 2",
                Alias("T014:R", "r"), Alias("T014:X", "x"), Alias("T014:ARR", "arr"), Alias("T014:REM", "rem", remote: true),
                Alias("dev", "dev", output: false, device: true), Alias("T014:D", "d"));
            var x = Rec("T014:X", "");
            x.DataType = "INT";
            var arr = Rec("T014:ARR", "");
            arr.DataClass = 1;
            arr.ArrayLen = 2;
            var server = Server(Rec("T014:R", "JePyPlugIn;False;init.py;run.py;alias.xml", "JePyPlugIn"), x, arr, Rec("T014:D", ""));
            // The "dev" alias is a device input, not an output, so its 21.0 comes from
            // DeviceTable.
            server.DeviceTable = new Hashtable { { "dev", 21.0 } };
            server["T014:R"].PVAL = 1.0;
            server.getRecord("T014:ARR").BigFlush();

            Assert.Equal(101.0, Flush(server, "T014:R"));
            Assert.Equal(202, server["T014:X"].PVAL);
            Assert.Equal(new double[] { 1, 0 }, server["T014:ARR"].PVAL);
            Assert.Equal(6.0, remote["T014:REM"].PVAL);
            Assert.Equal(42.0, server["T014:D"].PVAL);
        }

        [Fact]
        public void JePyComplexModeSkipsANullInitAndAFailedFillWritesNothing()
        {
            // In complex mode the init is given as "null", so the raise never runs. The script
            // then fails on nobody, which no server holds, so c (6.0, the length of "T014:C") is
            // not written and both records keep their values.
            WriteJePy("raise Exception('init ran')", "c = float(len(c_C.pvName))\nn = nobody",
                Alias("T014:C", "c"), Alias("T014:N", "n"), Alias("T014:NOBODY", "nobody", remote: true));
            var server = Server(Rec("T014:C", "JePyPlugIn;True;null;run.py;alias.xml", "JePyPlugIn"), Rec("T014:N", ""));
            server["T014:C"].PVAL = 1.0;
            server["T014:N"].PVAL = 3.0;
            Assert.Equal(1.0, Flush(server, "T014:C"));
            Assert.Equal(3.0, server["T014:N"].PVAL);

            WriteJePy("", "c = float(len(c_C.pvName))", Alias("T014:C2", "c"));
            server = Server(Rec("T014:C2", "JePyPlugIn;True;init.py;run.py;alias.xml", "JePyPlugIn"));
            // "T014:C2" has seven characters, so with an empty init the script gives 7.0.
            Assert.Equal(7.0, Flush(server, "T014:C2"));
        }

        private static void SaveMachine(string file)
        {
            var sm = new StateMachine();
            sm.InputList.Add("T016:IN", "0");
            var idle = new State(0, 0, "idle");
            // Idle goes to run once the input squared is over 25; run goes to rest once LIVETIME
            // reaches 1.
            idle.AddCondition("T016:IN ** 2 > 25", 1, "start");
            var run = new State(1, 1, "run");
            run.AddCondition("LIVETIME >= 1", 2, "tired");
            sm.MyStates.addState(idle);
            sm.MyStates.addState(run);
            sm.MyStates.addState(new State(2, 2, "rest"));
            Directory.CreateDirectory(Path.Combine(Programs.Dir, "Jsm"));
            sm.SaveToFile(Path.Combine(Programs.Dir, "Jsm", file));
            // Reloading from the file must give back three states and the first condition's text.
            var back = StateMachine.OpenFromFile(Path.Combine(Programs.Dir, "Jsm", file));
            Assert.Equal(3, back.MyStates.States_S.Count);
            Assert.Equal("T016:IN ** 2 > 25", ((Condition)((State)back.MyStates.States_S[0]).Condi_S[0]).ConditonExpr);
        }

        [Theory]
        [InlineData("Monitor")]
        [InlineData("NoMonitor")]
        public void SequencerMovesItsStateOnTheInputs(string mode)
        {
            SaveMachine("sm.xml");
            var input = Rec("T016:IN", "");
            var state = Rec("T016:ST" + mode, "HeartBeats;10;0;3;9;JsmPlugIn;sm.xml;" + mode, "JsmPlugIn");
            state.DataType = "INT";
            var server = Server(input, state);
            string pv = "T016:ST" + mode;
            // The machine starts in the idle state, 0.
            Assert.Equal(0, Flush(server, pv));
            Thread.Sleep(300);
            // A value goes into the condition as a number, not as text: -7 ** 2 would be -49.
            server["T016:IN"].PVAL = -7.0;
            Thread.Sleep(300);
            Assert.Equal(1, Flush(server, pv));
            if (mode == "NoMonitor")
            {
                // Without monitoring, the next flush still gives 1, and a later one gives 2 once
                // run's LIVETIME condition holds.
                Assert.Equal(1, Flush(server, pv));
                Assert.Equal(2, Flush(server, pv));
            }
            server[pv].PVAL = 9;
            // A value written to the state record is not kept; the flush puts back the machine's
            // own state.
            Assert.NotEqual(9, Flush(server, pv));
            server[pv].PVAL = 0;
            // 1 squared is not over 25, so after being set back to 0 the machine stays idle.
            server["T016:IN"].PVAL = 1.0;
            Thread.Sleep(300);
            Assert.Equal(0, Flush(server, pv));
        }

        [Fact]
        public void PythonDemoPrintsFourThenWaitsForAKey()
        {
            // In a terminal, as a user starts it: with its input redirected, Mono's ReadKey does not wait.
            Process p = Programs.Start("jepytext1.exe", terminal: true);
            // The demo is expected to print 4 first.
            Assert.Equal("4", p.StandardOutput.ReadLine().Trim());
            // It is still running after half a second while it waits on a key, and one character
            // lets it exit.
            Assert.False(p.WaitForExit(500));
            p.StandardInput.Write("x");
            p.StandardInput.Flush();
            Assert.True(p.WaitForExit(5000));
        }
    }
}
