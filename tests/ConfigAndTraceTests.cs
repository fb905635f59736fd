using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using AlviLin;
using BridaLia;
using Xunit;

namespace Tests
{
    public class ConfigAndTraceTests
    {
        private const string Config = @"<?xml version=""1.0""?>
<Config-IOC>
  <message-based>
    <servername>ioc1</servername><isByte>true</isByte><messageLen>64</messageLen><ending>13</ending>
    <scaninterval>0.5</scaninterval><scanner>scan!</scanner><ReplyTo>1</ReplyTo><DefaultScanner>def</DefaultScanner>
    <Spliter>;</Spliter>
    <driver><a>COM1</a><b>9600</b><c>8</c><d>One</d><e>None</e></driver>
    <Device><name>dev1</name><type>motor</type></Device>
    <pvs>
      <pv><PvName>m1</PvName><isByte>false</isByte><Position>2</Position><offset>3</offset><shift>-1</shift><isBit>0</isBit><VAL>7</VAL><DeviceName>dev1</DeviceName><DeviceProperty>pos</DeviceProperty><DeviceDtatType>DOUBLE</DeviceDtatType></pv>
    </pvs>
  </message-based>
  <register-based>
    <IocName>lab</IocName><IocInterval>2.5</IocInterval>
    <drivers><drv><name>JEDPCounter</name></drv><drv><name>MdsDriver</name></drv></drivers>
    <Devices><Device><name>dev2</name><type>pump</type></Device></Devices>
    <pvs>
      <pv><PvName>r1</PvName><DESC><IsDefault>true</IsDefault><DefaultValue>Interval</DefaultValue></DESC>
        <EGU><IsDefault>true</IsDefault><DefaultValue>ms</DefaultValue></EGU><HIHI><IsDefault>true</IsDefault><DefaultValue>5000</DefaultValue></HIHI>
        <HIGH><IsDefault>false</IsDefault><DefaultValue>2000</DefaultValue></HIGH><LOW><IsDefault>false</IsDefault><DefaultValue>1</DefaultValue></LOW>
        <LOLO><IsDefault>false</IsDefault><DefaultValue>0</DefaultValue></LOLO><SCANINTERVAL><IsDefault>true</IsDefault><DefaultValue>100.0</DefaultValue></SCANINTERVAL>
        <Drv_path>cpu</Drv_path><Drv_name>JEDPCounter</Drv_name><isInput>true</isInput>
        <eXtension>HeartBeats;10;0;3;9</eXtension><DataClass>1</DataClass><DataType>DOUBLE</DataType><ArrayLen>4</ArrayLen>
        <multilple>2</multilple><offset>0.5</offset><HighDisplayLimit>100</HighDisplayLimit><LowDisplayLimit>-1</LowDisplayLimit>
        <DeviceName>dev2</DeviceName><DeviceProperty>speed</DeviceProperty><DeviceDtatType>O</DeviceDtatType><PlugIns>HeartBeats;JEP_Linear</PlugIns></pv>
      <pv><PvName>r2</PvName><DataType>INT</DataType></pv>
    </pvs>
  </register-based>
</Config-IOC>";

        private static string Write(string xml)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            return path;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SDDtoEpics Read(string path)
        {
            return new SDDtoEpics(path);
        }

        [Fact]
        public void ConfigurationReaderGivesTheSettingsRecordsDevicesAndDrivers()
        {
            string path = Write(Config);
            SDDtoEpics sdd = Read(path);
            Assert.Equal("ioc1", sdd.servername);
            Assert.True(sdd.isByte);
            Assert.Equal(64, sdd.messageLen);
            Assert.Equal(13, sdd.ending);
            Assert.Equal(0.5, sdd.scaninterval);
            Assert.Equal(1, sdd.ReplyTo);
            Assert.Equal(";", sdd.Spliter);
            Assert.Equal("lab", sdd.IocName);
            Assert.Equal(2.5, sdd.IocInterval);

            var records = sdd.getAllRecord();
            Assert.Equal(2, records.Length);
            var r = records[0];
            Assert.Equal(new object[] { "r1", "Interval", "ms", 5000.0, 2000.0, 1.0, 0.0, 100, "cpu", "JEDPCounter", true, "HeartBeats;10;0;3;9", 1, "DOUBLE", 4, 2.0, 0.5, 100.0, -1.0, "dev2", "speed", "O" },
                new object[] { r.pvName, r.DESC, r.EGU, r.HIHI, r.HIGH, r.LOW, r.LOLO, r.SCANINTERVAL, r.Drv_path, r.Drv_name, r.isInput, r.eXtension, r.DataClass, r.DataType, r.ArrayLen, r.multilple, r.offset, r.HighDisplayLimit, r.LowDisplayLimit, r.DeviceName, r.DeviceProperty, r.DeviceDtatType });
            Assert.Equal(new[] { "HeartBeats", "JEP_Linear" }, r.PlugIns);
            Assert.Equal("INT", records[1].DataType);
            Assert.Null(records[1].PlugIns);

            var m = Assert.Single(sdd.getAllMessageprop());
            Assert.Equal(new object[] { "m1", false, 2, 3, -1, (short)0, "7", "dev1", "pos", "DOUBLE" },
                new object[] { m.pvName, m.isByte, m.Position, m.offset, m.shift, m.isBit, m.VAL, m.DeviceName, m.DeviceProperty, m.DeviceDtatType });
            var devices = sdd.DevicesRegister();
            Assert.Equal(new object[] { "dev2", "pump" }, Assert.Single(devices).ToArray());
            Assert.Equal(new object[] { "JEDPCounter", "MdsDriver" }, sdd.DriversRegister().ToArray());
            Assert.Equal(new[] { "COM1", "9600", "8", "One", "None" }, sdd.DriverMessage());
            Assert.Equal(new[] { "dev1", "motor" }, sdd.DeviceMessage());
        }

        [Fact]
        public void ProcessLivesOnAfterTheReaderIsCollectedAndAMissingSettingThrows()
        {
            string path = Write(Config);
            // Made on a thread of its own, so that no stack still holds the reader.
            var thread = new System.Threading.Thread(() => { Read(path); File.Delete(path); });
            thread.Start();
            thread.Join();
            for (int i = 0; i < 3 && !File.Exists(path); i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            Assert.Contains("<servername>ioc1</servername>", File.ReadAllText(path));

            var doc = new XmlDocument();
            doc.LoadXml(Config);
            var node = doc.SelectSingleNode("/Config-IOC/register-based/IocName");
            node.ParentNode.RemoveChild(node);
            Assert.Throws<NullReferenceException>(() => Read(Write(doc.OuterXml)));
        }

        [Fact]
        public void TraceListenerWritesEachMessageWithItsPriorityAndEvent()
        {
            var text = new StringWriter();
            var listener = new GateWayTraceListener { Writer = text };
            listener.Write("Ihello");
            Assert.Equal(" Information: 1 : hello" + Environment.NewLine, text.ToString());

            text.GetStringBuilder().Clear();
            listener.Write("Dtext");
            Assert.Contains("Debug: text", text.ToString());
            Assert.DoesNotContain(" : ", text.ToString());
            text.GetStringBuilder().Clear();
            listener.Write("Xodd");
            Assert.DoesNotContain(" : ", text.ToString());
            Assert.Contains("Unkown: odd", text.ToString());

            text.GetStringBuilder().Clear();
            listener.Write("Eerr");
            Assert.Equal(" Error: 4 : err" + Environment.NewLine, text.ToString());
            text.GetStringBuilder().Clear();
            listener.Write("Wwarn");
            Assert.Equal(" Warning: 5 : warn" + Environment.NewLine, text.ToString());
        }
    }
}
