/*
 * Checks the remoting client side. One test drives the epicsServerremotingclient program over
 * standard input. The others use JECLient to read, write and monitor records of JEpicsServer
 * instances that the tests start in this process, and to try a PV that no server holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanviTix;
using miroTro;
using torneRia;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class RemotingTests
    {
        [Fact]
        public void ClientProgramSetsAndReadsAnArrayUpToTheEnding()
        {
            var p = Programs.Start("epicsServerremotingclient.exe");
            // The client gets the PV name, an empty line, 0 and another empty line. It is expected
            // to print the prompt, "server_run" and then 5, 6, 0, 0, 0, and to exit within 30 s.
            p.StandardInput.WriteLine("T005:ARR");
            p.StandardInput.WriteLine("");
            p.StandardInput.WriteLine("0");
            p.StandardInput.WriteLine("");
            Assert.True(p.WaitForExit(30000));
            string[] lines = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "pv neam:", "server_run", "5", "6", "0", "0", "0" }, lines.Take(7));
        }

        private static JEpicsServer ServerWith(params (string name, string type, int len)[] records)
        {
            var server = new JEpicsServer("T007", -1);
            foreach (var r in records)
                server.AddRecord(new Record_prop { pvName = r.name, DataType = r.type, Drv_name = "NULL", DataClass = r.len > 0 ? 1 : 0, ArrayLen = r.len });
            server.StartServer();
            return server;
        }

        [Fact]
        public void JeClientReadsAndWritesRecordsOfAServer()
        {
            ServerWith(("T007:D", "DOUBLE", 0), ("T007:I", "INT", 0), ("T007:S", "SBYTE", 16));
            var c = new JECLient();
            c.AddChannel("T007:D");
            c.AddChannel("T007:I");
            // The generic channel treats T007:S as an sbyte array, which the string and byte calls
            // below need.
            c.AddChannel<sbyte>("T007:S");

            c.RecordVAL["T007:D"] = 2.5;
            c.RecordVAL["T007:I"] = 7;
            Assert.Equal(2.5, c.RecordVAL["T007:D"]);
            Assert.Equal(7, c.RecordVAL["T007:I"]);

            // SetString returns the 5 characters it wrote. GetString with 3 cuts to "hel", and
            // with 7 includes two '\0' from the unwritten zeros. GetByte with 2 gives 104 and 101,
            // the bytes of 'h' and 'e'.
            Assert.Equal(5, c.SetString("T007:S", "hello"));
            Assert.Equal("hello", c.GetString("T007:S"));
            Assert.Equal("hel", c.GetString("T007:S", 3));
            Assert.Equal("hello\0\0", c.GetString("T007:S", 7));
            Assert.Equal(new byte[] { 104, 101 }, c.GetByte("T007:S", 2));
        }

        [Fact]
        public void MonitorSeesAOneFollowedAtOnceByAZero()
        {
            var server = ServerWith(("T007:FLAG", "INT", 0));
            var c = new JECLient();
            c.AddChannel("T007:FLAG");
            var seen = new List<object>();
            c["T007:FLAG"].MonitorChanged += (s, v) => { lock (seen) seen.Add(v); };
            // The first callback brings the current 0, and waiting for it keeps it apart from the
            // writes below, so the test expects 0, 1, 0 without losing the brief 1.
            SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 1; }, 5000);
            server["T007:FLAG"].PVAL = 1;
            server["T007:FLAG"].PVAL = 0;
            SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 3; }, 5000);
            Assert.Equal(new object[] { 0, 1, 0 }, seen);
        }

        [Fact]
        public void ReadingAPvThatNoServerHoldsThrows()
        {
            var c = new JECLient();
            c.AddChannel("T007:NOBODY");
            // Reading a PV that no server holds throws SystemException.
            Assert.Throws<SystemException>(() => c.RecordVAL["T007:NOBODY"]);
        }
    }
}
