/*
 * Exercises how JEpicsServer starts records and flushes them: by a record's own scan timer, by the
 * server's scan period, or by a driver's OnFlush signal. It also checks how records whose channel
 * fails, or that were disposed, drop out of flushing. The private FlushingDriver puts a driver
 * under the test's control: Flush raises OnFlush, GetVal always answers 8.0, and SetVal and the
 * init calls are logged so the values and call order the server uses can be asserted. The last two
 * tests check which generic record AddRecord builds and how the JEDPCounter driver's class
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JEpicsServer_driver;
using LanviTix;
using torneRia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Test classes in one xUnit collection run one at a time, so these tests never overlap with
    /// those of the other "host" classes.
    /// </summary>
    [Collection("host")]
    public class JEpicsServerTests
    {
        /// <summary>A driver of the test's own that raises OnFlush and keeps what it is sent.</summary>
        private class FlushingDriver : IJEDriver
        {
            public readonly List<object> Sent = new List<object>();
            public readonly List<string> Calls = new List<string>();
            public string DriverName { get { return "TestFlush"; } }
            public event FlushRecordHandler OnFlush;
            /// <summary>
            /// The event is raised without a null check, so Flush needs a subscriber first; with
            /// none it throws NullReferenceException.
            /// </summary>
            public void Flush() { OnFlush(); }
            /// <summary>
            /// Every input record on this driver reads 8.0, the value the tests look for after a
            /// driver signal.
            /// </summary>
            public object GetVal(Record_prop DesRecord) { return 8.0; }
            public object SetVal(Record_prop DesRecord, object value) { Sent.Add(value); return null; }
            public bool IniHard(Record_prop IniPara) { Calls.Add("IniHard"); return true; }
            public bool IniChannel(Record_prop DesRecord)
            {
                Calls.Add("IniChannel");
                // The path "bad" makes channel setup throw, which the second test uses to leave
                // one record stopped.
                if (DesRecord.Drv_path == "bad")
                    throw new InvalidOperationException("no such channel");
                return true;
            }
            public bool StartDriver(Record_prop DesRecord) { Calls.Add("StartDriver"); return true; }
            public void KillChannel(Record_prop DesRecord) { }
            public void KillHard(Record_prop DesRecord) { }
        }

        /// <summary>
        /// Exposes the server's Drivers table so a FlushingDriver can be registered under
        /// "TestFlush", the Drv_name the records below use; the server name is fixed at "T018".
        /// </summary>
        private class Server : JEpicsServer
        {
            public Server(int scan) : base("T018", scan)
            {
            }

            public void Add(IJEDriver driver)
            {
                Drivers.Add(driver.DriverName, driver);
            }
        }

        private static Record_prop Rec(string pv, string driver, string path, bool input, int scan, string type = "DOUBLE", int len = 0)
        {
            // A positive len turns the record into an array: Rec(..., "INT16", 4) gives DataClass
            // 1 and ArrayLen 4, while len 0 gives a scalar with DataClass 0.
            return new Record_prop { pvName = pv, Drv_name = driver, Drv_path = path, isInput = input, SCANINTERVAL = scan, DataType = type, DataClass = len > 0 ? 1 : 0, ArrayLen = len };
        }

        private static bool Becomes(JEpicsServer server, string pv, object value)
        {
            // Polls for up to 3000 ms; value.Equals compares boxed values, so a double such as
            // -1.0 only matches a PVAL that is also a double.
            return SpinWait.SpinUntil(() => value.Equals(server[pv].PVAL), 3000);
        }

        [Fact]
        public void RecordsFlushOnTheirTimerTheServerScanOrTheDriverSignal()
        {
            var server = new Server(100);
            // Exactly one driver is expected from the pcc folder, and it serves the JEDPCounter
            // records below.
            Assert.Equal(1, server.LoadDrivers(Path.Combine(Programs.Dir, "drivers", "pcc")));
            var driver = new FlushingDriver();
            server.Add(driver);
            // The scan interval picks the flush source: 150 gives the record its own timer, 0
            // follows the server's scan of 100, and -1 waits for a driver signal.
            server.AddRecord(Rec("T018:TIMER", "JEDPCounter", "none", true, 150));
            server.AddRecord(Rec("T018:SCAN", "JEDPCounter", "none", true, 0));
            server.AddRecord(Rec("T018:PCCSIG", "JEDPCounter", "none", true, -1));
            server.AddRecord(Rec("T018:SIG", "TestFlush", "x", true, -1));
            server.AddRecord(Rec("T018:OUT", "TestFlush", "x", false, -1));
            server.AddRecord(Rec("T018:KEEP", "NULL", "x", false, 0));
            Assert.True(server.StartServer());
            // The server is expected to call IniHard once, then IniChannel once for each of the
            // two TestFlush records (SIG and OUT), then StartDriver.
            Assert.Equal(new[] { "IniHard", "IniChannel", "IniChannel", "StartDriver" }, driver.Calls);

            // JEDPCounter answers -1.0 for the path "none", the same value the last test sees for
            // "disk".
            Assert.True(Becomes(server, "T018:TIMER", -1.0));
            Assert.True(Becomes(server, "T018:SCAN", -1.0));
            // PCCSIG waits for a signal the JEDPCounter driver never sends here, so it keeps its
            // initial 0.0, as SIG does until driver.Flush.
            Assert.Equal(0.0, server["T018:PCCSIG"].PVAL);
            Assert.Equal(0.0, server["T018:SIG"].PVAL);

            server["T018:OUT"].PVAL = 3.5;
            server["T018:KEEP"].PVAL = 4.5;
            // The assertions straight after expect the signal's flush to finish before Flush
            // returns: SIG reads 8.0 and OUT's 3.5 has gone through SetVal.
            driver.Flush();
            Assert.Equal(8.0, server["T018:SIG"].PVAL);
            Assert.Contains(3.5, driver.Sent);
            // Several server scans pass, and the NULL driver must leave the 4.5 written to an
            // output record as it was.
            Thread.Sleep(300);
            Assert.Equal(4.5, server["T018:KEEP"].PVAL);
        }

        [Fact]
        public void ARecordWhoseChannelFailsStaysStoppedAndADisposedRecordIsFlushedNoMore()
        {
            // A scan of -1 gives the server no scan of its own, so only driver.Flush moves these
            // records.
            var server = new Server(-1);
            var driver = new FlushingDriver();
            server.Add(driver);
            server.AddRecord(Rec("T018:BAD", "TestFlush", "bad", true, -1));
            server.AddRecord(Rec("T018:GOOD", "TestFlush", "x", true, -1));
            server.AddRecord(Rec("T018:GONE", "TestFlush", "x", true, -1));
            // StartServer reports false because BAD's IniChannel throws, yet GOOD is still
            // started.
            Assert.False(server.StartServer());
            Assert.False(server.getRecord("T018:BAD").Running);
            Assert.True(server.getRecord("T018:GOOD").Running);

            // Mono's remoting can not tell disposeRecord<T> from disposeRecord, so the shared value
            // stays; the record stops all the same.
            try { server.getRecord("T018:GONE").Dispose(); } catch (System.Reflection.AmbiguousMatchException) { }
            // Only GOOD is flushed: BAD never started and GONE was disposed, so both keep 0.0.
            driver.Flush();
            Assert.Equal(8.0, server["T018:GOOD"].PVAL);
            Assert.Equal(0.0, server["T018:BAD"].PVAL);
            Assert.Equal(0.0, server["T018:GONE"].PVAL);
        }

        [Fact]
        public void AddRecordMakesTheRecordKindItsPropertiesName()
        {
            var server = new JEpicsServer("T018B", -1);
            // DataType picks the value type: "INT" gives int, "INT64" long, and an unlisted name
            // such as "FLOAT" falls back to double; a positive length makes a JEpicsArray instead.
            server.AddRecord(Rec("T018:INT", "NULL", "", false, 0, "INT"));
            server.AddRecord(Rec("T018:I64", "NULL", "", false, 0, "INT64"));
            server.AddRecord(Rec("T018:OTHER", "NULL", "", false, 0, "FLOAT"));
            server.AddRecord(Rec("T018:ARR", "NULL", "", false, 0, "INT16", 4));
            // The generic overload takes its type from the type argument, not from Rec's default
            // "DOUBLE".
            server.AddRecord<sbyte>(Rec("T018:SB", "NULL", "", false, 0));
            Assert.IsType<JEpicsRecord<int>>(server.getRecord("T018:INT"));
            Assert.IsType<JEpicsRecord<long>>(server.getRecord("T018:I64"));
            Assert.IsType<JEpicsRecord<double>>(server.getRecord("T018:OTHER"));
            Assert.IsType<JEpicsArray<short>>(server.getRecord("T018:ARR"));
            Assert.IsType<JEpicsRecord<sbyte>>(server.getRecord("T018:SB"));
            // A new array record holds zeros of its element type and length.
            Assert.Equal(new short[4], server["T018:ARR"].PVAL);
        }

        [Fact]
        public void PerformanceCounterDriverReadsItsChannels()
        {
            var driver = new JEpicsDriver_PCC();
            var cpu = new Record_prop { Drv_path = "cpu" };
            // Before IniHard a read gives -2.0; after it, "cpu" and "ram" give doubles and an
            // unknown path such as "disk" gives -1.0.
            Assert.Equal(-2.0, driver.GetVal(cpu));
            Assert.True(driver.IniHard(null));
            // A second IniHard is refused.
            Assert.False(driver.IniHard(null));
            Assert.IsType<double>(driver.GetVal(cpu));
            Assert.IsType<double>(driver.GetVal(new Record_prop { Drv_path = "ram" }));
            Assert.Equal(-1.0, driver.GetVal(new Record_prop { Drv_path = "disk" }));
        }
    }
}
