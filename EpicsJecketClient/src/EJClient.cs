/*
 * Exchanges messages with a server through process variables whose names are the server name plus
 * a fixed suffix. A send waits while the busy PV is nonzero, then writes the client name, the
 * message and its length, and sets the request-in PV to 1. ClientSt moves from 0 to 1 to 2, and a
 * monitor on request-in returns it to 0 when the server resets that PV. A second monitor, on
 * request-out, reads replies on a thread-pool thread according to the acknowledgement level and
 * raises OnMessage_Arrive. StartClient must run before any send because it registers the channels,
 * sets ClientSt to 0 and attaches both monitors.
 */
namespace EpicsJecketClient
{
    using miroTro;
    using BridaLia;
    using System;
    using System.IO;
    using System.Threading;

    public class EJClient
    {
        /// <summary>
        /// Every WriteLog call in the class passes this value, so all of those lines are logged.
        /// </summary>
        private const bool IFLOG = true;
        private const int MSG_LEN = 0x400;
        /// <summary>
        /// A reply addressed to this name is accepted by levels 1 and 2 alongside replies addressed
        /// to this client's own name.
        /// </summary>
        private const string BROADCAST = "ALL";
        private JECLient MyClient;
        private string ServerName;
        private string ClientName;
        /// <summary>
        /// Written to the CLIENTNAME PV on every send, and its length sets how much of the reply
        /// name level 3 reads.
        /// </summary>
        private sbyte[] ClientNameSbyte;
        public bool ByteCMD;
        /// <summary>
        /// Selects the ArriveInvoke branch. Level 0 and unknown values ignore replies. Level 1
        /// delivers own and broadcast replies. Level 2 does the same and resets request-out for
        /// replies addressed to this client. Level 3 delivers every reply and resets request-out
        /// only for this client's.
        /// </summary>
        private int reply_Ack_Lev;
        /// <summary>
        /// -2 means not started or disposed, -1 failed or disconnected, 0 idle, 1 sending and 2
        /// waiting for acknowledgement. Both the caller's thread and the monitor threads update it.
        /// </summary>
        public int ClientSt;
        private int MSGLen;
        private byte[] MSGByte;
        private string MSGString;
        private double LastMsgOutReq;
        private byte[] MSGOUTByte;
        private string MSGOUTString;
        private string PV_MSG_IN_Req;
        private string PV_MSG_OUT_Req;
        private string PV_busy;
        private string PV_MSG_Len;
        private string PV_MSG_Len_OUT;
        private string PV_MSG_IN;
        private string PV_MSG_OUT;
        private string PV_ClientName;
        private string PV_ClientName_Out;
        /// <summary>
        /// Raised on a thread-pool thread from AckInvoke, always with a null argument.
        /// </summary>
        public event Message_ackHandler OnMessage_Ack;

        /// <summary>
        /// Raised on a thread-pool thread, so handlers must not assume they run on the caller's
        /// thread.
        /// </summary>
        public event Message_ArriveHandler OnMessage_Arrive;

        /// <summary>
        /// A disconnected request-in channel forces -1, and a reconnected channel lifts -1 back to
        /// 0. States 1 and 2 pass through unchanged. If the channel lookup throws, the stored state
        /// is returned as it is.
        /// </summary>
        public int ClientStatus
        {
            get
            {
                try
                {
                    if (this.MyClient[this.PV_MSG_IN_Req].Status != ChannelStatus.Connected)
                    {
                        this.WriteLog("getting status from server", IFLOG);
                        this.ClientSt = -1;
                    }
                    else if (this.ClientSt == -1)
                    {
                        this.ClientSt = 0;
                    }
                    return this.ClientSt;
                }
                catch
                {
                }
                return this.ClientSt;
            }
        }

        /// <summary>
        /// For example, servername "SRV" yields "SRV:BUSY", "SRV:MSG_IN" and so on. The state stays
        /// -2 until StartClient runs.
        /// </summary>
        public EJClient(string servername, string clientName, bool isByte, int ack_lev)
        {
            this.ServerName = servername;
            this.ClientName = clientName;
            this.ClientNameSbyte = string_short.Str_Short.StringToSByte(clientName);
            this.ClientSt = -2;
            this.ByteCMD = isByte;
            this.reply_Ack_Lev = ack_lev;
            this.PV_busy = servername + ":BUSY";
            this.PV_MSG_IN_Req = servername + ":MSG_IN_REQ";
            this.PV_MSG_OUT_Req = servername + ":MSG_OUT_REQ";
            this.PV_MSG_Len = servername + ":MSG_LEN";
            this.PV_MSG_Len_OUT = servername + ":MSG_LENOUT";
            this.PV_ClientName = servername + ":CLIENTNAME";
            this.PV_MSG_OUT = servername + ":MSG_OUT";
            this.PV_ClientName_Out = servername + ":CLIENTNAMEOUT";
            this.PV_MSG_IN = servername + ":MSG_IN";
            this.MyClient = new JECLient();
        }

        /// <summary>
        /// Runs on a thread-pool thread for every change of the request-in PV. Only the server's
        /// reset to 0 acknowledges a request, not this client's own Put(1). An idle client ignores
        /// it, and a waiting client (2) returns to idle before handlers run.
        /// </summary>
        private void AckInvoke(object newValue)
        {
            if (Convert.ToDouble(newValue) != 0.0)
            {
                return;
            }
            if (this.ClientSt == 0)
            {
                return;
            }
            if (this.ClientSt == 2)
            {
                this.ClientSt = 0;
            }
            if (this.OnMessage_Ack != null)
            {
                this.OnMessage_Ack(null);
            }
        }

        /// <summary>
        /// Only a request-out value of exactly 1.0 starts a read. The cast unboxes, so the monitor
        /// must deliver a boxed double.
        /// </summary>
        private void ArriveInvoke(object newValue)
        {
            if ((double) newValue == 1.0)
            {
                switch (this.reply_Ack_Lev)
                {
                    case 0:
                        break;

                    // This level never writes request-out back, so clearing it is left to another
                    // party.
                    case 1:
                    {
                        this.WriteLog("get client name", IFLOG);
                        string replyName = this.MyClient.GetString(this.PV_ClientName_Out);
                        if ((replyName == this.ClientName) || (replyName == BROADCAST))
                        {
                            object MSG = null;
                            this.WriteLog("getting msg len out", IFLOG);
                            // The length PV is read as a double and truncated to an int before it
                            // sizes the message read.
                            int len = (int) (double) this.MyClient[this.PV_MSG_Len_OUT].Get();
                            if (this.ByteCMD)
                            {
                                this.WriteLog("getting out msg", IFLOG);
                                MSG = this.MyClient.GetByte(this.PV_MSG_OUT, len);
                            }
                            else
                            {
                                this.WriteLog("getting out msg", IFLOG);
                                MSG = this.MyClient.GetString(this.PV_MSG_OUT, len);
                            }
                            if (this.OnMessage_Arrive != null)
                            {
                                this.OnMessage_Arrive(MSG);
                            }
                        }
                        break;
                    }
                    // The reset to 0 happens before the handler runs, and only when the reply
                    // names this client. Broadcast replies leave request-out untouched.
                    case 2:
                    {
                        string replyName = this.MyClient.GetString(this.PV_ClientName_Out);
                        if ((replyName == this.ClientName) || (replyName == BROADCAST))
                        {
                            object MSG = null;
                            this.WriteLog("getting msg len out", IFLOG);
                            int len = (int) (double) this.MyClient[this.PV_MSG_Len_OUT].Get();
                            if (this.ByteCMD)
                            {
                                this.WriteLog("getting out msg", IFLOG);
                                MSG = this.MyClient.GetByte(this.PV_MSG_OUT, len);
                            }
                            else
                            {
                                this.WriteLog("getting out msg", IFLOG);
                                MSG = this.MyClient.GetString(this.PV_MSG_OUT, len);
                            }
                            if (replyName != BROADCAST)
                            {
                                this.MyClient[this.PV_MSG_OUT_Req].Put(0);
                            }
                            if (this.OnMessage_Arrive != null)
                            {
                                this.OnMessage_Arrive(MSG);
                            }
                        }
                        break;
                    }
                    // The name is read with the byte length of this client's own name. The message
                    // reaches the handler whoever it is addressed to.
                    case 3:
                    {
                        object MSG = null;
                        string replyName = this.MyClient.GetString(this.PV_ClientName_Out, this.ClientNameSbyte.Length);
                        int len = (int) (double) this.MyClient[this.PV_MSG_Len_OUT].Get();
                        if (this.ByteCMD)
                        {
                            MSG = this.MyClient.GetByte(this.PV_MSG_OUT, len);
                        }
                        else
                        {
                            MSG = this.MyClient.GetString(this.PV_MSG_OUT, len);
                        }
                        if (this.OnMessage_Arrive != null)
                        {
                            this.OnMessage_Arrive(MSG);
                        }
                        // This reset runs after the handler returns, so the server sees the
                        // acknowledgement only once handling is done.
                        if (replyName == this.ClientName)
                        {
                            this.MyClient[this.PV_MSG_OUT_Req].Put(0);
                        }
                        break;
                    }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// With the state at -2, every send returns -1 until StartClient sets the state to 0 again.
        /// </summary>
        public void DisposeServer()
        {
            this.MyClient.DisposeAll();
            this.ClientSt = -2;
        }

        /// <summary>
        /// BeginInvoke hands AckInvoke to the thread pool, so the monitor callback returns at once
        /// and never blocks on event handlers.
        /// </summary>
        private void MonitorAck(EpicsChannel sender, object newValue)
        {
            new AckInvk(this.AckInvoke).BeginInvoke(newValue, null, null);
        }

        private void MonitorMessageArrive(EpicsChannel sender, object newValue)
        {
            new ArvInvk(this.ArriveInvoke).BeginInvoke(newValue, null, null);
        }

        /// <summary>
        /// Returns 0 once the request is posted, -1 when the client is not idle, -3 when the server
        /// stays busy and -2 when a channel operation throws. -2 leaves the state at -1, which only
        /// ClientStatus lifts back to 0 once the channel is connected.
        /// </summary>
        public int Msg_send(string message)
        {
            int len;
            int busyReads = 0;
            Random random = new Random();
            if (this.ClientSt != 0)
            {
                this.WriteLog("server busy ,exit sending", IFLOG);
                return -1;
            }
            this.ClientSt = 1;
            try
            {
                this.WriteLog("getting if busy", IFLOG);
                // Up to nine nonzero reads are allowed, each followed by a 30 to 499 ms sleep. On
                // the ninth, busyReads reaches 9 and the send gives up, after about 0.27 to 4.5 s
                // of sleeping.
                while (this.MyClient[this.PV_busy].Get<double>() != 0.0)
                {
                    this.WriteLog("getting if busy,OK", IFLOG);
                    Thread.Sleep(random.Next(30, 500));
                    if (++busyReads > 8)
                    {
                        this.WriteLog("server time out", IFLOG);
                        // A timeout returns to idle rather than -1, so the caller can retry at
                        // once.
                        this.ClientSt = 0;
                        return -3;
                    }
                }
                this.WriteLog("putting client name", IFLOG);
                // The request flag is written last, after name, message and length, so every field
                // is in place when request-in changes.
                this.MyClient[this.PV_ClientName].Put(this.ClientNameSbyte);
                this.WriteLog("putting message", IFLOG);
                // The count returned by SetString is what the length PV receives.
                len = this.MyClient.SetString(this.PV_MSG_IN, message);
                this.WriteLog("putting len", IFLOG);
                this.MyClient[this.PV_MSG_Len].Put(len);
                this.WriteLog("putting Req in", IFLOG);
                this.MyClient[this.PV_MSG_IN_Req].Put(1);
                // Stays at 2 until the acknowledgement monitor sees the server reset the request
                // PV to 0, and until then every further send returns -1.
                this.ClientSt = 2;
            }
            catch
            {
                this.ClientSt = -1;
                return -2;
            }
            return 0;
        }

        /// <summary>
        /// Follows the same protocol and return codes as the string overload, but the back-off is
        /// 10 to 99 ms over at most six busy reads. The early exits write nothing to the log.
        /// </summary>
        public int Msg_send(byte[] message)
        {
            int len;
            int busyReads = 0;
            Random random = new Random();
            if (this.ClientSt != 0)
            {
                return -1;
            }
            this.ClientSt = 1;
            try
            {
                this.WriteLog("getting busy", IFLOG);
                while (this.MyClient[this.PV_busy].Get<double>() != 0.0)
                {
                    this.WriteLog("getting ok", IFLOG);
                    Thread.Sleep(random.Next(10, 100));
                    if (++busyReads > 5)
                    {
                        this.ClientSt = 0;
                        return -3;
                    }
                }
                this.WriteLog("putting name", IFLOG);
                this.MyClient[this.PV_ClientName].Put(this.ClientNameSbyte);
                this.WriteLog("putting msg", IFLOG);
                len = this.MyClient.SetByte(this.PV_MSG_IN, message);
                this.WriteLog("putting msg len", IFLOG);
                this.MyClient[this.PV_MSG_Len].Put(len);
                this.WriteLog("putting in req", IFLOG);
                this.MyClient[this.PV_MSG_IN_Req].Put(1);
                // Stays at 2 until the server resets request-in, as in the string overload.
                this.ClientSt = 2;
            }
            catch
            {
                this.ClientSt = -1;
                return -2;
            }
            return 0;
        }

        /// <summary>
        /// The last four channels, for client names and message bodies, are added as sbyte arrays.
        /// The state becomes 0 before the monitors are attached, so an acknowledgement from the
        /// first send already finds the client past idle checks.
        /// </summary>
        public void StartClient()
        {
            this.MyClient.AddChannel(this.PV_busy);
            this.MyClient.AddChannel(this.PV_MSG_IN_Req);
            this.MyClient.AddChannel(this.PV_MSG_OUT_Req);
            this.MyClient.AddChannel(this.PV_MSG_Len);
            this.MyClient.AddChannel(this.PV_MSG_Len_OUT);
            this.MyClient.AddChannel<sbyte>(this.PV_ClientName);
            this.MyClient.AddChannel<sbyte>(this.PV_MSG_OUT);
            this.MyClient.AddChannel<sbyte>(this.PV_ClientName_Out);
            this.MyClient.AddChannel<sbyte>(this.PV_MSG_IN);
            this.ClientSt = 0;
            this.MyClient[this.PV_MSG_OUT_Req].MonitorChanged += new EpicsDelegate(this.MonitorMessageArrive);
            this.MyClient[this.PV_MSG_IN_Req].MonitorChanged += new EpicsDelegate(this.MonitorAck);
        }

        /// <summary>
        /// Appends one line to log.txt in the application's base directory, only when IfLog is
        /// true.
        /// </summary>
        private void WriteLog(string log, bool IfLog)
        {
            if (IfLog)
            {
                // Opens and closes the file on every call in append mode. A line that collides
                // with another writer on the file lock is dropped, so logging never fails a send
                // or a reply.
                try
                {
                    StreamWriter writer = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "log.txt", true);
                    writer.WriteLine(log);
                    writer.Close();
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Matches AckInvoke's signature so it can be started with BeginInvoke.
        /// </summary>
        private delegate void AckInvk(object newvalue);

        /// <summary>
        /// Matches ArriveInvoke's signature so it can be started with BeginInvoke.
        /// </summary>
        private delegate void ArvInvk(object newvalue);

        /// <summary>
        /// MSG is whatever GetByte or GetString returned, chosen by ByteCMD.
        /// </summary>
        public delegate void Message_ArriveHandler(object MSG);

        /// <summary>
        /// State is always null when AckInvoke raises this event.
        /// </summary>
        public delegate void Message_ackHandler(object state);
    }
}
