using System;
using System.Diagnostics;
using System.Threading;
using LanviTix;
using miroTro;
using torneRia;
using Xunit;

namespace Tests
{
    /// <summary>The device support a library caller hands in; it notes each command it is given.</summary>
    public class NotingDeviceSupport : IDeviceSupport
    {
        public string DeviceTypeName { get { return "noting"; } }

        public void RunCmd(string Cmd, JEDevice Device)
        {
            // Noted in the form device name, colon, command, which is the text the command test
            // waits for.
            AppDomain.CurrentDomain.SetData("lastCmd", Device.DeviceName + ":" + Cmd);
        }
    }

    [Collection("host")]
    public class JEDeviceTests
    {
        private static JEpicsServer server;
        private static JEDevice device;

        /// <summary>The device T6DEV published with the records that a JEpicsServer holds.</summary>
        private static JEDevice Published()
        {
            // Every test in the class shares this one server and published device, so T6DEV is
            // built and published only once.
            if (device != null)
                return device;
            server = new JEpicsServer("T019", -1);
            server.AddRecord(new Record_prop { pvName = "T019:IN", Drv_name = "NULL", DataType = "DOUBLE", isInput = true });
            server.AddRecord(new Record_prop { pvName = "T019:OUT", Drv_name = "NULL", DataType = "INT" });
            server.AddRecord(new Record_prop { pvName = "T019:ARR", Drv_name = "NULL", DataType = "SBYTE", DataClass = 1, ArrayLen = 4 });
            server.StartServer();
            // The type name "noting" must match NotingDeviceSupport.DeviceTypeName so that
            // LoadDeviceSupport picks that support.
            device = new JEDevice("T6DEV", "noting", true, server);
            device.addDeviceProperty("in", "T019:IN", "DOUBLE;Input");
            device.addDeviceProperty("out", "T019:OUT", "INT;Output");
            device.addDeviceProperty("arr", "T019:ARR", "SByteArray;Output");
            device.PublishDevice();
            device.LoadDeviceSupport(typeof(NotingDeviceSupport).Assembly.Location);
            return device;
        }

        [Fact]
        public void ServerSideDeviceReadsAndWritesItsRecords()
        {
            var d = Published();
            server["T019:IN"].PVAL = 1.5;
            Assert.Equal(1.5, d["in"]);
            d["out"] = 7;
            Assert.Equal(7, server["T019:OUT"].PVAL);
            // The property is an input, so a write from the device does not reach its record: the
            // record keeps 1.5.
            d["in"] = 9.0;
            Assert.Equal(1.5, server["T019:IN"].PVAL);
        }

        [Fact]
        public void RetrievedDeviceTellsItsPropertiesAndWorksItsRecordsAndCommands()
        {
            Published();
            var proxy = JEDeviceProxy.RetrieveDevice("T6DEV");
            Assert.Equal(new[] { "arr", "in", "out" }, Sorted(proxy.GetAllProperty()));
            Assert.Equal("T019:OUT", proxy.GetPvName("out"));
            Assert.Equal("SByteArray", proxy.GetDataType("arr"));
            Assert.Equal("Input", proxy.GetDirection("in"));

            var d = JEDevice.RetrieveDevice("T6DEV");
            Assert.Equal("INT", d.GetDataType("out"));
            d.setClient();
            server["T019:IN"].PVAL = 2.5;
            // Compared as text, so the check holds whatever numeric type the read hands back.
            Assert.Equal("2.5", d["in"].ToString());
            d["out"] = 5;
            Assert.Equal(5, server["T019:OUT"].PVAL);
            d["arr"] = new sbyte[] { 1, 2 };
            // A shorter array fills the front of the record and the rest stays zero up to ArrayLen
            // 4.
            Assert.Equal(new sbyte[] { 1, 2, 0, 0 }, server["T019:ARR"].PVAL);
            Assert.Equal(new sbyte[] { 1, 2, 0, 0 }, d["arr"]);

            d.RunCmd("go home");
            // The command may run after RunCmd returns, so the test waits up to five seconds for
            // the note.
            Assert.True(SpinWait.SpinUntil(() => "T6DEV:go home".Equals(AppDomain.CurrentDomain.GetData("lastCmd")), 5000));
            var c = new JECLient();
            c.AddChannel("DEVICECMDFLAG:T6DEV");
            // The command flag is back at 0 once the command has run.
            Assert.Equal(0, c.RecordVAL["DEVICECMDFLAG:T6DEV"]);
        }

        private static string[] Sorted(string[] names)
        {
            // Property order is not fixed, so names are sorted first; ordinal order puts capitals
            // first, as in "OutTest", "cpu", "ram".
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        [Fact]
        public void RetrievingADeviceNobodyPublishedThrows()
        {
            Assert.Equal("Can not Connect to the Device !!", Assert.Throws<SystemException>(() => JEDevice.RetrieveDevice("T6NOBODY")).Message);
        }

        [Fact]
        public void DeviceJacketSendsThroughTheEJServer()
        {
            var d = new JEDevice("T6JACKET", "none", false, null);
            // Without an EJ server set, sending gives -2.
            Assert.Equal(-2, d.Msg_send("nowhere"));
            d.setEjserver(Device.Name, false);
            d.StartEjClient("jacket", 1);
            // Gives the client time to connect before anything is sent.
            Thread.Sleep(300);
            Device.Clear();
            Assert.Equal(0, d.Msg_send("ping"));
            // The server prints what it gets followed by its length: "ping" and 4, and the bytes
            // 65, 66 as "AB" and 2.
            Assert.True(Device.Printed("ping4"));
            Assert.True(SpinWait.SpinUntil(() => d.myEjClient.ClientStatus == 0, 5000));
            Assert.Equal(0, d.Msg_send(new byte[] { 65, 66 }));
            Assert.True(Device.Printed("AB2"));
            d.DisposeEJ();
        }

        [Fact]
        public void JetestServesItsRecordsAndDevicesToAnotherProcess()
        {
            // Jetest2 is built beside the tests, in its own project's bin folder.
            string dir = Programs.Dir.Replace("/tests/bin/", "/Jetest2/bin/");
            Process p = Programs.Start("Jetest2.exe", dir);
            // Reading the output keeps a full pipe from stalling the child process.
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            try
            {
                var c = new JECLient();
                c.AddChannel("TEST:CPU2");
                object first = null;
                // The first wait lasts until the channel can be read at all, and the second until
                // its value changes, which shows Jetest2 keeps updating it.
                Assert.True(SpinWait.SpinUntil(() => { try { first = c.RecordVAL["TEST:CPU2"]; return true; } catch { return false; } }, 10000));
                Assert.True(SpinWait.SpinUntil(() => !first.Equals(c.RecordVAL["TEST:CPU2"]), 10000));
                JEDevice d = null;
                Assert.True(SpinWait.SpinUntil(() => { try { d = JEDevice.RetrieveDevice("TEST4"); return true; } catch { return false; } }, 10000));
                Assert.Equal(new[] { "OutTest", "cpu", "ram" }, Sorted(d.GetAllProperty()));
                Assert.Equal("TEST:CPU2", d.GetPvName("cpu"));
            }
            finally
            {
                // Killed in finally, so the child never outlives a failed assertion.
                p.Kill();
            }
        }
    }
}
