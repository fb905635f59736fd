/*
 * Stores and reads values through MdsDriver on a tree at localhost. Each output record saves at a
 * node and shot, and a paired input record reads the same place back. The shot is given either as
 * a number or as the name of a PV whose value is the shot. The last test shows that the driver
 * refuses GetVal and SetVal until IniHard.
 */
using System;
using System.IO;
using LanviTix;
using MdsplusDriver;
using torneRia;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class MdsDriverTests
    {
        // A tree of this run's own, so nothing saved by an earlier run is read back.
        private static readonly string Tree = "t" + Guid.NewGuid().ToString("N");

        private static Record_prop Rec(string pv, string node, string shot, bool input, int len = 0)
        {
            // Rec("T022:OUT", "NODE", "7", false) gives "MdsDriver;localhost;", then the tree
            // name, then ";NODE;7": driver, host, tree, node and shot.
            return new Record_prop { pvName = pv, Drv_name = "MdsDriver", Drv_path = "MdsDriver;localhost;" + Tree + ";" + node + ";" + shot,
                isInput = input, DataType = "DOUBLE", DataClass = len > 0 ? 1 : 0, ArrayLen = len };
        }

        private static JEpicsServer Server(params Record_prop[] records)
        {
            return Programs.ServerWithDriver("T022", "mds", records);
        }

        [Fact]
        public void OutputRecordIsSavedAndInputRecordReadsItBack()
        {
            var server = Server(Rec("T022:OUT", "NODE", "7", false), Rec("T022:IN", "NODE", "7", true),
                Rec("T022:SOUT", "SIG", "7", false, 3), Rec("T022:SIN", "SIG", "7", true, 3));
            server["T022:OUT"].PVAL = 2.5;
            // The output is flushed first so there is a stored value for the input's flush to
            // read.
            server.getRecord("T022:OUT").BigFlush();
            server.getRecord("T022:IN").BigFlush();
            Assert.Equal(2.5, server["T022:IN"].PVAL);

            server["T022:SOUT"].PVAL = new double[] { 1, 2, 3 };
            server.getRecord("T022:SOUT").BigFlush();
            server.getRecord("T022:SIN").BigFlush();
            Assert.Equal(new double[] { 1, 2, 3 }, server["T022:SIN"].PVAL);
            server.KillAllDrv();
        }

        [Fact]
        public void ShotComesFromANumberOrAPvAndAnUnreadablePvSavesNothing()
        {
            // T022:SHOT on the NULL driver holds 42, and BYPV names it as its shot, so BYPV's 4.0
            // is read back by AT42 at shot 42.
            var server = Server(new Record_prop { pvName = "T022:SHOT", Drv_name = "NULL", DataType = "DOUBLE" },
                Rec("T022:BYPV", "N1", "T022:SHOT", false), Rec("T022:AT42", "N1", "42", true),
                Rec("T022:NOSHOT", "N2", "T022:NOBODY", false), Rec("T022:AT0", "N2", "0", true));
            server["T022:SHOT"].PVAL = 42.0;
            server["T022:BYPV"].PVAL = 4.0;
            server.getRecord("T022:BYPV").BigFlush();
            server.getRecord("T022:AT42").BigFlush();
            Assert.Equal(4.0, server["T022:AT42"].PVAL);

            server["T022:NOSHOT"].PVAL = 9.0;
            // NOSHOT's shot PV is held by no server, so its flush throws and N2 gets nothing; AT0,
            // reading N2 at shot 0, is then expected to throw InvalidOperationException.
            Assert.ThrowsAny<Exception>(() => server.getRecord("T022:NOSHOT").BigFlush());
            Assert.Throws<InvalidOperationException>(() => server.getRecord("T022:AT0").BigFlush());
            server.KillAllDrv();
        }

        [Fact]
        public void DriverRefusesWorkBeforeIniHardAndASecondIniHard()
        {
            var driver = new MdsDriver();
            var rp = Rec("", "N3", "1", false);
            Assert.Equal("MdsDriver is not running", Assert.Throws<SystemException>(() => driver.GetVal(rp)).Message);
            Assert.Equal("MdsDriver is not running", Assert.Throws<SystemException>(() => driver.SetVal(rp, 1.0)).Message);
            Assert.True(driver.IniHard(null));
            // IniHard succeeds once; a second call returns false.
            Assert.False(driver.IniHard(null));
        }
    }
}
