/*
 * Bridges a set of records and a device driver. The constructor creates nine control and message
 * records on a JEpicsServer of its own, and StartServer starts that server and watches its own
 * MSG_IN_REQ through a JECLient. When a client sets MSG_IN_REQ to 1, MessageIn reads the client
 * name and the message, sends the message through EJDriver and resets the request. DeviceAnswer
 * then does one of two things with the answer: if it answers the timed ScanCmd, it parses it into
 * the records added by addScanVarible; otherwise it writes it, with a reply name, to the OUT
 * records. ReplyName and ScanPending are shared between these paths and are read and changed only
 * under lock(this).
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Threading;
using EJServer_driver;
using LanviTix;
using miroTro;
using string_short;
using torneRia;

namespace EpicsJecket
{
    /// <summary>
    /// Server side of the EJ request/reply exchange. Its records "&lt;name&gt;:BUSY, MSG_IN_REQ, ..."
    /// live on its own JEpicsServer; a client's message goes to the EJDriver device, and the
    /// device's answer goes back to the clients, or fills the scan records when it answers ScanCmd.
    /// </summary>
    public class EJServer
    {
        /// <summary>
        /// Picks the name written to CLIENTNAMEOUT with an answer: UDP_all gives "ALL", ANY_CLIENTS
        /// gives the requesting client's name (or ServerName for SendFromServer).
        /// </summary>
        public enum Reply_to
        {
            ANY_CLIENTS,
            UDP_all
        }

        /// <summary>
        /// 1024 elements: the size of every sbyte array record, and the cap on what Padded copies
        /// and on MSG_LENOUT.
        /// </summary>
        private const int MSG_LEN = 0x400;
        private const string BROADCAST = "ALL";
        /// <summary>
        /// In milliseconds; the first scan send comes one interval after StartScan.
        /// </summary>
        private const int SCAN_INTERVAL = 1000;

        public string ScanCmd;

        private string ServerName;
        private bool IsByte;
        private Reply_to ReplyTo;
        private JEpicsServer MyServer;
        private JECLient MyClient;
        private EJDriver MyDriver;
        private ArrayList ScanList = new ArrayList();
        private Timer ScanTimer;
        /// <summary>
        /// Set by each scan tick and cleared by every other send and by the answer it catches, so
        /// only the latest send decides where the next answer goes.
        /// </summary>
        private bool ScanPending;
        /// <summary>
        /// Null until the first send; DeviceAnswer then falls back to ServerName.
        /// </summary>
        private string ReplyName;

        private string PV_busy, PV_MSG_IN_Req, PV_MSG_OUT_Req, PV_MSG_Len, PV_MSG_Len_OUT;
        private string PV_ClientName, PV_ClientName_Out, PV_MSG_IN, PV_MSG_OUT;

        public EJServer(string name, bool isByte, int len, byte end, Reply_to replyTo)
        {
            ServerName = name;
            IsByte = isByte;
            ReplyTo = replyTo;
            PV_busy = AddRecord(name + ":BUSY", 0);
            PV_MSG_IN_Req = AddRecord(name + ":MSG_IN_REQ", 0);
            PV_MSG_OUT_Req = AddRecord(name + ":MSG_OUT_REQ", 0);
            PV_MSG_Len = AddRecord(name + ":MSG_LEN", 0);
            PV_MSG_Len_OUT = AddRecord(name + ":MSG_LENOUT", 0);
            PV_ClientName = AddRecord(name + ":CLIENTNAME", MSG_LEN);
            PV_ClientName_Out = AddRecord(name + ":CLIENTNAMEOUT", MSG_LEN);
            PV_MSG_IN = AddRecord(name + ":MSG_IN", MSG_LEN);
            PV_MSG_OUT = AddRecord(name + ":MSG_OUT", MSG_LEN);
            MyDriver = new EJDriver(isByte, len, end, null);
        }

        /// <summary>
        /// A number record (len 0) or an sbyte array record of len elements on this server.
        /// </summary>
        private string AddRecord(string pvName, int len)
        {
            // Created by the first AddRecord call; the constructor's first record therefore brings
            // the server into being.
            if (MyServer == null)
                MyServer = new JEpicsServer(ServerName, -1);
            Record_prop rp = new Record_prop();
            rp.pvName = pvName;
            rp.Drv_name = "NULL";
            rp.Drv_path = "NULL";
            // A positive len makes an array record of sbyte; 0 makes a scalar double. For example,
            // MSG_LEN gives DataClass 1, ArrayLen 1024.
            rp.DataClass = len > 0 ? 1 : 0;
            rp.ArrayLen = len;
            rp.DataType = len > 0 ? CommonConst.DT_SBYTE : CommonConst.DT_DOUBLE;
            MyServer.AddRecord(rp);
            return pvName;
        }

        /// <summary>
        /// Adds the number record pvName, filled from field position of each scan answer plus
        /// offset; a shift of 0 or more takes that bit of it, -1 the whole value.
        /// </summary>
        public void addScanVarible(string pvName, int position, int offset, int shift)
        {
            // Example: with position 2, offset 0 and shift 3, the text answer "5;7;12" gives field
            // "12", so 12, then (12 >> 3) & 1 = 1.
            AddRecord(pvName, 0);
            ScanList.Add(new MessageProp(pvName, position, offset, IsByte, (short)(shift >= 0 ? 1 : 0), shift));
        }

        public void StartServer()
        {
            MyServer.StartServer();
            MyClient = new JECLient();
            MyClient.AddChannel(PV_MSG_IN_Req);
            MyClient.AddChannel(PV_MSG_Len);
            MyClient.AddChannel<sbyte>(PV_ClientName);
            MyClient.AddChannel<sbyte>(PV_MSG_IN);
            MyDriver.IinDriver(DeviceAnswer);
            // Subscribed last, so MessageIn never runs before the driver has its answer handler.
            MyClient[PV_MSG_IN_Req].MonitorChanged += MessageIn;
        }

        /// <summary>
        /// Sends ScanCmd to the device every second; the next answer fills the scan records.
        /// </summary>
        public void StartScan()
        {
            // The callback takes the same lock as the other senders, so setting ScanPending and
            // sending ScanCmd cannot interleave with a client message.
            ScanTimer = new Timer(delegate
            {
                lock (this)
                {
                    ScanPending = true;
                    MyDriver.Send_msg(ScanCmd);
                }
            }, null, SCAN_INTERVAL, SCAN_INTERVAL);
        }

        public void SendFromServer(string message, Reply_to replyTo)
        {
            lock (this)
            {
                ReplyName = replyTo == Reply_to.UDP_all ? BROADCAST : ServerName;
                ScanPending = false;
                MyDriver.Send_msg(message);
            }
        }

        public void SendFromServer(byte[] message, Reply_to replyTo)
        {
            lock (this)
            {
                ReplyName = replyTo == Reply_to.UDP_all ? BROADCAST : ServerName;
                ScanPending = false;
                MyDriver.Send_msg(message);
            }
        }

        private void MessageIn(BridaLia.EpicsChannel sender, object newValue)
        {
            // Only a 1 starts a send; the 0 this method writes back at the end raises another
            // change, which returns here.
            if (Convert.ToDouble(newValue) != 1.0)
                return;
            lock (this)
            {
                // BUSY is 1 for the whole forward; the request is reset before BUSY drops, so a
                // client sees both back at 0 only when the message has gone.
                Put(PV_busy, 1.0);
                string client = MyClient.GetString(PV_ClientName);
                // MSG_LEN tells how many of MSG_IN's 1024 elements make up the message.
                int len = Convert.ToInt32(MyClient.RecordVAL[PV_MSG_Len]);
                ReplyName = ReplyTo == Reply_to.UDP_all ? BROADCAST : client;
                ScanPending = false;
                if (IsByte)
                    MyDriver.Send_msg(MyClient.GetByte(PV_MSG_IN, len));
                else
                    MyDriver.Send_msg(MyClient.GetString(PV_MSG_IN, len));
                Put(PV_MSG_IN_Req, 0.0);
                Put(PV_busy, 0.0);
            }
        }

        private void DeviceAnswer(byte[] answer)
        {
            lock (this)
            {
                // An answer to the scan command only updates the scan records; clients see nothing
                // of it.
                if (ScanPending)
                {
                    ScanPending = false;
                    FillScan(answer);
                    return;
                }
                // OUT_REQ goes to 0 first and to 1 last, so a watcher gets a fresh 0-to-1 step
                // only after name, message and length are in place, even if it was already 1.
                Put(PV_MSG_OUT_Req, 0.0);
                Put(PV_ClientName_Out, Padded(Str_Short.StringToSByte(ReplyName ?? ServerName)));
                Put(PV_MSG_OUT, Padded(Str_Short.ByteToSByte(answer)));
                // Matches the truncation in Padded: a 1500-byte answer is copied as 1024 elements
                // and MSG_LENOUT reads 1024.
                Put(PV_MSG_Len_OUT, (double)Math.Min(answer.Length, MSG_LEN));
                Put(PV_MSG_OUT_Req, 1.0);
            }
        }

        private void FillScan(byte[] answer)
        {
            // Text answers are split on ';' for double parsing; byte answers are indexed raw by
            // position. For example, "1.5;20" with position 1 and offset 0.5 gives 20.5.
            string[] fields = Encoding.ASCII.GetString(answer).Split(';');
            foreach (MessageProp mp in ScanList)
            {
                // The try is per variable, so a missing field or bad number logs and skips only
                // that record and leaves its last value.
                try
                {
                    double val = (mp.isByte ? answer[mp.Position] : double.Parse(fields[mp.Position], CultureInfo.InvariantCulture)) + mp.offset;
                    if (mp.shift >= 0)
                        val = ((long)val >> mp.shift) & 1;
                    mp.VAL = val;
                    Put(mp.pvName, val);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(mp.pvName + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// The whole array, so nothing of a longer earlier value is left behind.
        /// </summary>
        private static sbyte[] Padded(sbyte[] value)
        {
            // Starts from 1024 zeros, so writing "OK" after "ERROR" leaves no "ROR" behind.
            sbyte[] full = new sbyte[MSG_LEN];
            Array.Copy(value, full, Math.Min(value.Length, MSG_LEN));
            return full;
        }

        private void Put(string pvName, object value)
        {
            MyServer[pvName].PVAL = value;
        }
    }
}
