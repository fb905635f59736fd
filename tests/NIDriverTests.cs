/*
 * Drives the JED_NI6008 driver through servers and directly. The tests cover analog inputs, finite
 * and continuous sampling, a digital output read back on the matching input line, a bad setting,
 * and reads after KillHard. WithHardProp rewrites HardProp.xml for a single test and always
 * restores the shipped text, so each test starts from the same settings.
 */
using System;
using System.IO;
using LanviTix;
using torneRia;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class NIDriverTests
    {
        /// <summary>
        /// This is the settings file IniHard reads, as the Bogus test shows by breaking IniHard
        /// through an edit of it.
        /// </summary>
        private static readonly string HardProp = Path.Combine(Programs.Dir, "HardProp.xml");

        private static Record_prop Rec(string pv, string path, bool input, string type = "DOUBLE", int len = 0)
        {
            // Drv_path starts with the channel kind, such as "AIVoltage", "DO" or "DI", followed
            // by the channel and any further settings, all separated by ';'.
            return new Record_prop { pvName = pv, Drv_name = "JED_NI6008", Drv_path = path, isInput = input, DataType = type, DataClass = len > 0 ? 1 : 0, ArrayLen = len };
        }

        private static JEpicsServer Server(params Record_prop[] records)
        {
            return Programs.ServerWithDriver("T010", "ni", records);
        }

        private static object Flush(JEpicsServer server, string pv)
        {
            server.getRecord(pv).BigFlush();
            return server[pv].PVAL;
        }

        /// <summary>Runs with HardProp.xml changed by edit, then puts the shipped one back.</summary>
        private static void WithHardProp(Func<string, string> edit, Action run)
        {
            string shipped = File.ReadAllText(HardProp);
            File.WriteAllText(HardProp, edit(shipped));
            // Restoring in finally means a failed assertion inside run still puts the shipped text
            // back for later tests.
            try { run(); }
            finally { File.WriteAllText(HardProp, shipped); }
        }

        [Fact]
        public void ContinuousAIChannelsReadTheirOwnValues()
        {
            var server = Server(Rec("T010:AI0", "AIVoltage;Dev1/ai0", true), Rec("T010:AI1", "AIVoltage;Dev1/ai1;Rse;-10;0;Volts", true));
            // The test expects ai0 to read 5.0 and ai1, which carries extra settings in its path,
            // to read -5.0.
            Assert.Equal(5.0, Flush(server, "T010:AI0"));
            Assert.Equal(-5.0, Flush(server, "T010:AI1"));
            // The drivers are stopped before the next server builds its own.
            server.KillAllDrv();

            // Finite DI timing leaves the AI continuous.
            WithHardProp(x => x.Replace("<DIHardProp>TimingP:OnDemand;", "<DIHardProp>TimingP:FiniteSamples;;1000;Rising;5;"), () =>
            {
                var withDI = Server(Rec("T010:AI0D", "AIVoltage;Dev1/ai0", true));
                Assert.Equal(5.0, Flush(withDI, "T010:AI0D"));
                withDI.KillAllDrv();
            });
        }

        [Fact]
        public void FiniteAIReadsAnArrayAtStart()
        {
            // Every "ContinuousSamples" becomes "FiniteSamples", so a 10-element array record is
            // expected to hold ten readings of 5.0 when flushed.
            WithHardProp(x => x.Replace("ContinuousSamples", "FiniteSamples"), () =>
            {
                var server = Server(Rec("T010:FIN", "AIVoltage;Dev1/ai0", true, "DOUBLE", 10));
                Assert.Equal(new double[] { 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 }, Flush(server, "T010:FIN"));
                server.KillAllDrv();
            });
        }

        [Fact]
        public void DILineReadsWhatTheDOLineWrote()
        {
            var server = Server(Rec("T010:DO2", "DO;2", false, "INT"), Rec("T010:DI2", "DI;2", true, "INT"));
            server["T010:DO2"].PVAL = 1;
            Flush(server, "T010:DO2");
            Assert.Equal(1, Flush(server, "T010:DI2"));
            server["T010:DO2"].PVAL = 0;
            Flush(server, "T010:DO2");
            Assert.Equal(0, Flush(server, "T010:DI2"));

            var driver = new JE_NI_driver.JEdriver_NI6008();
            // On a fresh driver, an "AO" kind or the unknown "XX" kind is refused with a boxed
            // false rather than an exception.
            Assert.Equal(false, driver.SetVal(Rec("", "AO;0", false), 1));
            Assert.Equal(false, driver.SetVal(Rec("", "XX;0", false), 1));
            server.KillAllDrv();
        }

        [Fact]
        public void UnknownHardPropValueMakesIniHardReturnFalse()
        {
            // Swapping ";Rse;" for ";Bogus;" is expected to make IniHard answer false, not throw.
            WithHardProp(x => x.Replace(";Rse;", ";Bogus;"), () =>
                Assert.False(new JE_NI_driver.JEdriver_NI6008().IniHard(null)));
        }

        [Fact]
        public void AfterKillHardReadsGiveTheCachedValueTenTimesThenThrow()
        {
            var driver = new JE_NI_driver.JEdriver_NI6008();
            var ai = Rec("", "AIVoltage;Dev1/ai0", true);
            Assert.True(driver.IniHard(null));
            Assert.True(driver.StartDriver(null));
            Assert.Equal(5.0, driver.GetVal(ai));
            // After KillHard the last value stays cached, and ten reads still give 5.0.
            driver.KillHard(null);
            for (int i = 0; i < 10; i++)
                Assert.Equal(5.0, driver.GetVal(ai));

            // A second IniHard makes the tasks anew before it stops at the channel already known;
            // the good read that follows resets the count.
            Assert.ThrowsAny<ArgumentException>(() => driver.IniHard(null));
            Assert.Equal(5.0, driver.GetVal(ai));
            driver.KillHard(null);
            for (int i = 0; i < 10; i++)
                Assert.Equal(5.0, driver.GetVal(ai));
            // The eleventh read after the second KillHard throws.
            Assert.ThrowsAny<Exception>(() => driver.GetVal(ai));
        }
    }
}
