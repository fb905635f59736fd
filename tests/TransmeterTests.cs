/*
 * Tests Transmeter, which watches a flag PV and acts when the flag's value matches a mask. It then
 * fills a template's PV_ fields with record values and sends the message through a server or an
 * EJClient. The records live on one server, T021, built together with a JECLient by the first call
 * to Records and shared by every test after it, so tests put back the values they change. Start
 * makes a Transmeter from a TranmeterProp and calls IniTransmeter, and what gets sent is checked
 * with Device.Clear and Device.Printed. makeMessage is also called directly to check text and byte
 * messages.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using EpicsJecketClient;
using LanviTix;
using LibAutoTransmeter;
using miroTro;
using torneRia;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class TransmeterTests
    {
        /// <summary>
        /// Set on the first Records call and kept for the whole run; records != null marks the
        /// set-up as done.
        /// </summary>
        private static JEpicsServer records;
        private static JECLient client;

        /// <summary>The records the templates name, on a server of the test's own.</summary>
        private static JECLient Records()
        {
            if (records != null)
                return client;
            records = new JEpicsServer("T021", -1);
            // Each entry is a name, a data type and a length; a positive length, as for S, W and
            // BW, makes an array record.
            foreach (var r in new[] { ("T021:FLAG", "DOUBLE", 0), ("T021:DIS", "DOUBLE", 0), ("T021:B", "DOUBLE", 0),
                ("T021:D", "DOUBLE", 0), ("T021:I16", "DOUBLE", 0), ("T021:I", "DOUBLE", 0), ("T021:I64", "DOUBLE", 0),
                ("T021:S", "SBYTE", 16), ("T021:W", "DOUBLE", 8), ("T021:BW", "SBYTE", 8) })
                records.AddRecord(new Record_prop { pvName = r.Item1, DataType = r.Item2, Drv_name = "NULL", DataClass = r.Item3 > 0 ? 1 : 0, ArrayLen = r.Item3 });
            records.StartServer();
            client = new JECLient();
            foreach (string pv in new[] { "T021:FLAG", "T021:DIS", "T021:B", "T021:D", "T021:I16", "T021:I", "T021:I64", "T021:W", "T021:BW" })
                client.AddChannel(pv);
            client.AddChannel<sbyte>("T021:S");
            // The message tests below expect to find these values in their output.
            client.RecordVAL["T021:B"] = -2.0;
            client.RecordVAL["T021:D"] = 2.5;
            client.RecordVAL["T021:I16"] = 300.0;
            client.RecordVAL["T021:I"] = 70000.0;
            client.RecordVAL["T021:I64"] = 5000000000.0;
            client.SetString("T021:S", "abc");
            client.RecordVAL["T021:W"] = new double[] { 2, 1.5, 3, 9 };
            client.RecordVAL["T021:BW"] = new sbyte[] { 3, 0, 9, 8, 7, 5 };
            return client;
        }

        private static Transmeter Start(TranmeterProp prop, bool withServer)
        {
            Records();
            var t = new Transmeter(prop);
            // Either the server from Device is used directly, or a new EJClient named "trans" is
            // connected to Device.Name.
            if (withServer)
                t.myEJServer = Device.Server;
            else
            {
                t.myEJClient = new EJClient(Device.Name, "trans", false, 0);
                t.myEJClient.StartClient();
            }
            t.IniTransmeter();
            return t;
        }

        private static TranmeterProp Prop(string flagType, params string[] values)
        {
            // "^never$" matches no flag value, so a Transmeter sends nothing until a test sets its
            // own mask or commands.
            var prop = new TranmeterProp { Name = "T021", PvFlag = "T021:FLAG", mask = "^never$" };
            prop.Values.Add("T021:FLAG", flagType);
            // The remaining arguments come as pairs of PV name and type; an odd count would index
            // past the end.
            for (int i = 0; i < values.Length; i += 2)
                prop.Values.Add(values[i], values[i + 1]);
            return prop;
        }

        [Fact]
        public void SavedPropertiesLoadBackTheirValues()
        {
            var prop = Prop("DOUBLE", "T021:B", "BYTE", "T021:W", "JWave;F2");
            string file = Path.GetTempFileName();
            prop.saveMe(file);
            var loaded = TranmeterProp.loadMe(file);
            // FLAG, B and W make three entries, each with its type kept.
            Assert.Equal(3, loaded.Values.Count);
            Assert.Equal("JWave;F2", loaded.Values["T021:W"]);
            Assert.Equal("BYTE", loaded.Values["T021:B"]);
        }

        [Fact]
        public void FlagChangeSendsTheTemplateThroughTheServerUnlessDisabled()
        {
            var c = Records();
            c.RecordVAL["T021:FLAG"] = 0.0;
            var prop = Prop("DOUBLE", "T021:D", "DOUBLE", "T021:DIS", "DOUBLE");
            // A flag of 5 matches "^5$", and PV_T021:D is filled with D's 2.5.
            prop.mask = "^5$";
            prop.myTemplate = "GO;PV_T021:D";
            prop.PvDisable = "T021:DIS";
            Start(prop, true);
            Device.Clear();
            c.RecordVAL["T021:FLAG"] = 5.0;
            Assert.True(Device.Printed("GO;2.56"));

            c.RecordVAL["T021:FLAG"] = 0.0;
            // Setting DIS to 1 disables sending, so a flag of 5 must print nothing within 1500 ms.
            c.RecordVAL["T021:DIS"] = 1.0;
            Thread.Sleep(500);
            Device.Clear();
            c.RecordVAL["T021:FLAG"] = 5.0;
            Assert.False(Device.Printed("GO", 1500));
            // Re-enables sending and lowers the flag for the tests that share these records.
            c.RecordVAL["T021:DIS"] = 0.0;
            c.RecordVAL["T021:FLAG"] = 0.0;
        }

        [Fact]
        public void RevisionTwoSendsEachMatchingCommandThroughTheClient()
        {
            var c = Records();
            c.RecordVAL["T021:FLAG"] = 0.0;
            var prop = Prop("DOUBLE", "T021:D", "DOUBLE");
            // With revision 2 the commands list is used: a flag of 7 matches only "seven", and it
            // goes out through the EJClient that Start(prop, false) sets up.
            prop.revision = 2;
            prop.commands = new ArrayList
            {
                new TransCommand { mask = "^7$", template = "SEVEN;PV_T021:D", name = "seven" },
                new TransCommand { mask = "8", template = "EIGHT", name = "eight", noRegex = true },
            };
            Start(prop, false);
            Device.Clear();
            c.RecordVAL["T021:FLAG"] = 7.0;
            Assert.True(Device.Printed("SEVEN;2.59"));
            Assert.False(Device.Printed("EIGHT", 300));
            c.RecordVAL["T021:FLAG"] = 0.0;
        }

        [Fact]
        public void WithoutMonitorTheFlagIsPolledAndAMessageThatFailsStopsNoPolling()
        {
            var c = Records();
            c.RecordVAL["T021:FLAG"] = 0.0;
            var prop = Prop("DOUBLE");
            // With noMonitor the flag is polled, and the long waits give each poll time to see the
            // change.
            prop.noMonitor = true;
            prop.revision = 2;
            // A command left with its default mask "*", which is no regular expression, fails on
            // every flag change.
            prop.commands = new ArrayList { new TransCommand { mask = "^3$", template = "POLLED", name = "polled" }, new TransCommand() };
            Start(prop, true);
            // Two rounds show that polling goes on after the failing command.
            for (int i = 0; i < 2; i++)
            {
                Thread.Sleep(2500);
                Device.Clear();
                c.RecordVAL["T021:FLAG"] = 3.0;
                Assert.True(Device.Printed("POLLED6", 5000));
                c.RecordVAL["T021:FLAG"] = 0.0;
            }
        }

        [Fact]
        public void TextMessageFillsEachKindOfValue()
        {
            var t = Start(Prop("DOUBLE", "T021:B", "BYTE", "T021:S", "STRING", "T021:W", "JWave;F2", "T021:D", "DOUBLE"), true);
            // B's -2 as BYTE prints as "FE" and S gives "abc". W with format F2 gives "1.50;3.00",
            // and D gives "2.5".
            Assert.Equal("X;FE;abc;1.50;3.00;2.5", t.makeMessage("X;PV_T021:B;PV_T021:S;PV_T021:W;PV_T021:D"));
        }

        [Fact]
        public void ByteMessageFillsEachKindOfValueAndRefusesABadWaveLength()
        {
            var prop = Prop("DOUBLE", "T021:B", "BYTE", "T021:I16", "INT16", "T021:I", "INT", "T021:I64", "INT64", "T021:BW", "JWave");
            prop.isByte = true;
            var t = Start(prop, true);
            // "0A" in the template becomes the byte 0x0A, and B's -2 becomes 0xFE.
            var expected = new System.Collections.Generic.List<byte> { 0x0A, 0xFE };
            // The integers follow in BitConverter's byte order: 2 bytes for 300, 4 for 70000 and 8
            // for 5000000000. BW then adds 9, 8 and 7.
            expected.AddRange(BitConverter.GetBytes((short)300));
            expected.AddRange(BitConverter.GetBytes(70000));
            expected.AddRange(BitConverter.GetBytes(5000000000L));
            expected.AddRange(new byte[] { 9, 8, 7 });
            Assert.Equal(expected.ToArray(), t.makeMessage("0A;PV_T021:B;PV_T021:I16;PV_T021:I;PV_T021:I64;PV_T021:BW"));

            client.RecordVAL["T021:BW"] = new sbyte[] { 9, 0, 1, 2 };
            try
            {
                // With the wave changed to 9, 0, 1, 2, the wave length is refused and makeMessage
                // returns null.
                Assert.Null(t.makeMessage("PV_T021:BW"));
            }
            finally
            {
                // Puts BW back for the other tests, even if the assertion fails.
                client.RecordVAL["T021:BW"] = new sbyte[] { 3, 0, 9, 8, 7, 5 };
            }
        }
    }
}
