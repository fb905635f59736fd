/*
 * Sends a message built from channel readings whenever a watched flag value changes. TranmeterProp
 * holds the settings and saves them to XML; its Values table, which maps channel names to type
 * descriptors, is flattened into the parallel values/props lists before saving and rebuilt from
 * them after loading. Transmeter.IniTransmeter registers every Values key on a new JECLient and
 * then either subscribes to the flag channel's monitor or starts a background polling thread. Each
 * detected change goes through DoFlagChanged, which checks the disable channel and the mask or
 * masks; doTransmiter then fills a template as bytes or text and sends it through myEJServer, or
 * through myEJClient when no server is set. myEJServer, myEJClient and myJEServer are public
 * fields that this code reads but never creates.
 */
using System;
using System.Collections;
using System.Xml.Serialization;            // for save and load Transmeter Prop
using System.IO;                          // for save and load Transmeter Prop
using System.Text.RegularExpressions;    // for Regex.Split
using System.Threading;                  // for checkFlag

using EpicsJecket;                  // For data transmitting server
using EpicsJecketClient;           // For data transmitting client
using miroTro;          // For client(JType)
using torneRia;         // For Server(JType)

using ezLog; //For logging to file

namespace LibAutoTransmeter
{
    /// <summary>
    /// One rule used when revision is 2: if the flag value passes mask, template is built and sent;
    /// several rules may fire for the same value.
    /// </summary>
    [System.Serializable]
    public class TransCommand
    {
        /// <summary>
        /// checkMask compares this with the flag value's string form, as a regex pattern unless
        /// noRegex is true, otherwise by exact string equality.
        /// </summary>
        public string mask;
        /// <summary>
        /// Template text split by Transmeter.Spliter and handed to doTransmiter when the mask
        /// matches.
        /// </summary>
        public string template;
        /// <summary>
        /// Appears only in console and log text.
        /// </summary>
        public string name;
        public bool noRegex;

        /// <summary>
        /// With noRegex false, checkMask passes mask to Regex.IsMatch as a pattern.
        /// </summary>
        public TransCommand()
        {
            mask = "*";
            template = "";
            name = "null";
            noRegex = false;
        }
    }

    /// <summary>
    /// XmlInclude lets XmlSerializer write and read TransCommand objects stored in the untyped
    /// commands ArrayList.
    /// </summary>
    [System.Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(TransCommand))]
    public class TranmeterProp
    {
        // Members

        public string Name;                     // Name of transmeter
        /// <summary>
        /// The flag channel is read through myJEClient, and IniTransmeter adds channels only for
        /// the keys of Values.
        /// </summary>
        public string PvFlag;             // Flag for transmeter             rev
        /// <summary>
        /// Holds the keys of Values as strings for XML, and props holds the matching descriptor at
        /// the same index; the two lists are only refreshed by doBeforeXml and only read by
        /// recoverFromXml.
        /// </summary>
        public ArrayList values;     // Message parts                    rev for save

        /// <summary>
        /// Property discription list, appended to each Msg parts
        /// eg: BYTE:%d
        /// </summary>
        public ArrayList props;  //        rev for save
        
        /// <summary>
        /// The text "null" turns the check off; otherwise checkDebug reads this channel and any
        /// nonzero value stops sending.
        /// </summary>
        public string PvDisable;            // if PV_Disable != 0 then Disable transmeter     
        byte[] byteMessage;            // Byte style message, readied for send    no save
        public bool isHost;                  // Direction                             no save
        /// <summary>
        /// Used only when revision is 1; revision 2 takes its templates from commands.
        /// </summary>
        public string myTemplate;             // message Template
        /// <summary>
        /// Picks makeByteMsg and the byte[] send path when true, and makeStrMsg2 and the string
        /// send path when false; it applies to revision 2 commands as well.
        /// </summary>
        public bool isByte;                  // Message Style ..... who use this?
        /// <summary>
        /// Mask checked only when revision is 1; commands carry their own masks.
        /// </summary>
        public string mask;                 // Mask for transmeter

        /// <summary>
        /// When true, IniTransmeter starts the checkFlag polling thread instead of subscribing to
        /// the flag channel's monitor.
        /// </summary>
        public bool noMonitor;              // If true, client will not use monitor(will checkPV)
        /// <summary>
        /// Applies only to the revision 1 mask.
        /// </summary>
        public bool noRegex;               // If true, RegExPattern  mask will be changed to Equal mask
        /// <summary>
        /// Read only in the checkFlag loop, so it has no effect in monitor mode; when true, every
        /// poll sends without comparing with the previous value.
        /// </summary>
        public bool noStop;               // If true, ignore the Flag PV and continue transmission
        
        /// <summary>
        /// DoFlagChanged handles only 1 and 2, and any other value sends nothing.
        /// </summary>
        public int revision;                // can be 1, 2, 

        /// <summary>
        /// DoFlagChanged iterates this only when revision is 2; the constructor leaves it null.
        /// </summary>
        public ArrayList commands;        // will only be used when revision ==2

        // Methods

        // Gettting all properties from value and props
        [System.Xml.Serialization.XmlIgnore]
        public Hashtable Values;

        /// <summary>
        /// XmlSerializer also runs this constructor during loadMe, so Values begins empty and is
        /// filled afterwards by recoverFromXml.
        /// </summary>
        public TranmeterProp()   // create prop with default value
        {
            Values = new Hashtable();

            values = new ArrayList();
            props = new ArrayList();
            noMonitor = false;

            noRegex = false;
            // The text "null" means checkDebug skips the disable channel.
            PvDisable = "null";
            noStop = false;
            revision = 1;

            commands = null;        // will only be used when revision ==2
        }


        /// <summary>
        /// Pairs values[i] with props[i] into Values; a duplicate or null key makes Hashtable.Add
        /// throw, and a props list shorter than values throws on the index, and either way the
        /// empty catch skips that pair, so the first occurrence of a key wins.
        /// </summary>
        private void recoverFromXml()
        {
            int i = 0;

            while (i < values.Count)
            {
                try
                {
                    Values.Add(values[i], props[i]);
                }
                catch
                {

                }

                i++;
            }
        }

        /// <summary>
        /// Rebuilds both lists from Values so that edits made to the table reach the serialized
        /// fields; their order follows Hashtable enumeration, not insertion order.
        /// </summary>
        private void doBeforeXml()
        {
            values.Clear();
            props.Clear();

            foreach (DictionaryEntry pp in Values)
            {
                try
                {
                    values.Add(pp.Key.ToString());
                    props.Add(pp.Value.ToString());
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// doBeforeXml has to run first, because XmlSerializer ignores Values and writes only the
        /// two lists.
        /// </summary>
        public void saveMe(string filePath)
        {
            doBeforeXml();

            XmlSerializer s = new XmlSerializer(typeof(TranmeterProp));

            // FileMode.Create replaces any existing file at filePath.
            Stream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            s.Serialize(fs, this);
            fs.Close();
        }


        /// <summary>
        /// Values is excluded by XmlIgnore, so the loaded object has only the flat lists until
        /// recoverFromXml turns them back into the table.
        /// </summary>
        public static TranmeterProp loadMe(string filePath)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(TranmeterProp));
            using Stream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            TranmeterProp temp = (TranmeterProp)deserializer.Deserialize(fs);
            fs.Close();

            temp.recoverFromXml();

            return temp;
        }
    }



    /// <summary>
    /// IniTransmeter must run before any flag is handled, because it creates myJEClient and
    /// myFlagChange, which every later path uses.
    /// </summary>
    public class Transmeter
    {

        // Members

        public delegate void FlagChangeHandler(object val);
        /// <summary>
        /// Raised with the new flag value after each detected change, on the polling thread or on
        /// the monitor callback thread; subscribers are called even when building or sending the
        /// message failed.
        /// </summary>
        public event FlagChangeHandler OnFlagChange;


        /// <summary>
        /// A template item that splits on this text into exactly two parts names a channel through
        /// its second part; any text before the prefix is dropped.
        /// </summary>
        const string PV_PREFIX = "PV_";
        /// <summary>
        /// Passed to Regex.Split as a pattern; ";" has no special regex meaning.
        /// </summary>
        const string TEMP_SPLITER = ";";    // Now using ";"

        /// <summary>
        /// Separates template items, joined wave elements in text messages, and the type and format
        /// in a descriptor such as "DOUBLE;F2"; Regex.Split treats it as a pattern, while
        /// String.Join uses it literally.
        /// </summary>
        public string Spliter;
        /// <summary>
        /// Gates only ConsoleOut; the many direct Console.WriteLine calls print whatever its value.
        /// </summary>
        public bool isConsole;
        
        // because prop is public, so use public field
        public TranmeterProp myProp;

        public EJServer myEJServer;                 // For data transmitting
        public EJClient myEJClient;                 // For data transmitting
        public JECLient myJEClient;               // For JType Type client
        public JEpicsServer myJEServer;         // For JType Type server
        
        /// <summary>
        /// Created in IniTransmeter so that FlagChanged can run DoFlagChanged through BeginInvoke
        /// instead of inside the monitor callback.
        /// </summary>
        FlagChangeHandler myFlagChange;  //Deal with flag changed   ,for BeginInvoke(async)

        Thread threadCheck;    // for checkFlag method, use thread to check, if there are memory leak?
        /// <summary>
        /// Base polling delay in milliseconds; checkFlag adds 20 to 499 ms of random jitter to it.
        /// </summary>
        const int CHECKINTERVAL = 1500;

        //For Logging
        EzLog log;  // ezLog

        /// <summary>
        /// The constructor sets this to false again and creates EzLog only when it is true, so log
        /// stays null and doLog and doLogCreate return at once.
        /// </summary>
        bool logging = false; //Switch off all logging 

        string logPath;

        //Members End

        void doLog(string content)
        {
            // A null log means logging is off, and every log call becomes a no-op.
            if (log == null) return;

            log.appendLog(logPath, (DateTime.Now.ToString() + "   " + content));
        }

        void doLogCreate()
        {
            if (log == null) return;

            log.creatLog(logPath);
        }


        // Methods

        public Transmeter(TranmeterProp Prop)
        {
            // Keeps a reference to Prop rather than a copy, so later changes to its fields, such
            // as noStop or PvDisable, take effect on the next check.
            myProp = Prop;

            isConsole = true;                   // Let console on(default)
            Spliter = TEMP_SPLITER;     // Define the default spliter

            logging = false;                    //For logging

            // Hour and minute are not zero-padded, so Name "T1" at 09:05 gives "T1_95_log.txt" in
            // the application base directory.
            logPath = AppDomain.CurrentDomain.BaseDirectory + myProp.Name + "_" + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + "_log.txt";

            if (logging)
            {
                log = new EzLog("");
            }

            doLogCreate();
        }

        /// <summary>
        /// Every key of Values becomes a client channel, which makeByteMsg and makeStrMsg2 read
        /// later; the flag channel is then watched in one of two modes chosen by noMonitor.
        /// </summary>
        public void IniTransmeter()
        {
            myJEClient = new JECLient();                          // For JType Type client

            myFlagChange = new FlagChangeHandler(DoFlagChanged);       // Because MonitorChange will use async method

            foreach (DictionaryEntry h in myProp.Values)
            {
                myJEClient.AddChannel((string)h.Key);             // correct
                Console.WriteLine("adding pv for transmeter: " + (string)(h.Key));
            }

            // Gives the newly added channels 100 ms before the flag channel is used below.
            Thread.Sleep(100);  // For address proccessing

            /************ Checking PV Flag ************/
            if (!myProp.noMonitor)
            {
                // Indexes the client by PvFlag and hooks FlagChanged to changes of its value.
                myJEClient[myProp.PvFlag].MonitorMask = BridaLia.MonitorMask.Value;
                myJEClient[myProp.PvFlag].MonitorChanged += new BridaLia.EpicsDelegate(FlagChanged);

                Console.WriteLine(myProp.PvFlag + "  Using Monitor!!");
                doLog("Using Monitor!!");
            }
            else
            {
                // Polling mode: checkFlag runs on its own thread and compares successive readings.
                threadCheck = new Thread(checkFlag);
                // The polling never ends by itself, so it must not keep the process alive.
                threadCheck.IsBackground = true;
                threadCheck.Start();

                Console.WriteLine("Not Using Monitor!!");
                doLog("NOT Using Monitor!!");
            }
        }

        /// <summary>
        /// Polling loop used when noMonitor is set; it never exits, and its background thread ends
        /// with the process.
        /// </summary>
        void checkFlag()
        {
            // Stays "" if the first read fails, so the first successful reading in the loop counts
            // as a change and triggers a send.
            string tFlagLastVal = "";

            try
            {
                tFlagLastVal = myJEClient.RecordVAL[myProp.PvFlag].ToString();  // read the Flag PV for using next time

                Console.WriteLine("LastFlag: " + tFlagLastVal);
            }
            catch
            {
                Console.WriteLine("flag unknow");
            }

            // r.Next(20, 500) returns 20 to 499, so each cycle sleeps between 1520 and 1999 ms.
            Random r = new Random();

            // Counts consecutive failed reads of the flag in normal mode; any successful read
            // resets it.
            int FaildCount = 0;

            while (true)
            {
                Thread.Sleep(CHECKINTERVAL + r.Next(20, 500));  // sleeps about 1.5 seconds


                string tFlagNewVal;

                // With noStop set, every cycle reads the flag, sends and raises the event without
                // comparing values; any exception from the read, the send or a subscriber is
                // caught here and only "flag unknow" is printed.
                if (myProp.noStop)
                {
                    try
                    {
                        tFlagNewVal = myJEClient.RecordVAL[myProp.PvFlag].ToString();  // read the Flag PV for using next time
                        // Keeping the last value current means that clearing noStop at run time
                        // resumes comparing from the latest reading instead of causing an
                        // immediate resend.
                        tFlagLastVal = tFlagNewVal;

                        DoFlagChanged(tFlagNewVal);

                        if (OnFlagChange != null)
                        {
                            OnFlagChange(tFlagNewVal);
                        }
                    }
                    catch
                    {
                        Console.WriteLine("flag unknow");
                    }

                    continue;
                }


                try
                {
                    tFlagNewVal = myJEClient.RecordVAL[myProp.PvFlag].ToString();  // read the Flag PV

                    FaildCount = 0;
                }
                catch
                {
                    Console.WriteLine("flag unknow");
                    doLog("Faild getting Flag!");
                    // A failed read disposes the flag channel and waits 2 s on top of the normal
                    // cycle sleep.
                    myJEClient.DisposeChannel(myProp.PvFlag);
                    Console.WriteLine("Dispose flag channel");
                    doLog("Dispose flag channel");

                    System.Threading.Thread.Sleep(2000);

                    FaildCount++;

                    // Failures 1 to 3 only dispose the channel; on the 4th consecutive failure the
                    // count exceeds 3, the channel is added again and the count starts over.
                    if (FaildCount > 3)
                    {
                        myJEClient.AddChannel(myProp.PvFlag);
                        Console.WriteLine("Recreate flag channel");
                        doLog("Recreate flag channel");

                        FaildCount = 0;
                    }

                    continue;
                }

                // Values are compared as strings, so a reading whose text form stays the same
                // sends nothing.
                if (tFlagLastVal == tFlagNewVal)
                {
                    // Flag not changed
                    continue;
                }

                // Flag changed
                doLog("Flag Changed, Last= " + tFlagLastVal + " New= " + tFlagNewVal);

                // Recorded before sending, so a value whose send throws is not retried on the next
                // poll.
                tFlagLastVal = tFlagNewVal;        // record

                try
                {
                    DoFlagChanged(tFlagNewVal);   // do when 
                }
                catch (Exception e)
                {
                    // A message that can not be made or sent is dropped, and the polling goes on.
                    Console.WriteLine("Sending failed: " + e.Message);
                    doLog("Sending failed: " + e.Message);
                }
                // Raised after DoFlagChanged has finished or failed, on the polling thread.
                if (OnFlagChange != null)
                {
                    doLog("Event Trigered");
                    OnFlagChange(tFlagNewVal);
                    doLog("Event Done ");
                }
            }
        }

        //Monitor changed event
        void FlagChanged(BridaLia.EpicsChannel sender, object newValue)
        {
            // Monitor callback registered in IniTransmeter; every value the monitor reports is
            // handled, with no comparison against the previous one.
            Console.WriteLine("Flag Changed !!!!!!!!!!!!!!!!!!!!!: " + newValue.ToString());

            doLog("Monitor: Flag Changed, New= " + newValue.ToString());

            // Runs message building on a thread pool thread so the monitor callback returns at
            // once; the event below may fire before sending finishes. A failure is told when it
            // ends.
            myFlagChange.BeginInvoke(newValue, delegate (IAsyncResult ar)
            {
                try
                {
                    myFlagChange.EndInvoke(ar);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Sending failed: " + e.Message);
                    doLog("Sending failed: " + e.Message);
                }
            }, null);

            // Raised on the callback thread right after the asynchronous start, so subscribers may
            // run before or during sending.
            if (OnFlagChange != null)
            {
                doLog("Event Trigered");
                OnFlagChange(newValue);
                doLog("Event Done ");
            }
        }


        /// <summary>
        /// Each handling first waits 100 ms on the calling thread; that is the polling thread or a
        /// pool thread, never the monitor callback itself.
        /// </summary>
        private void DoFlagChanged(object newValue)
        {
            System.Threading.Thread.Sleep(100);

            if (myProp.revision == 1)    // type_1
            {
                // For revision 1 the disable channel is checked before the mask, and a disabled
                // transmeter sends nothing whatever the value.
                if (checkDebug()) return;

                if (!checkMask(newValue, myProp.mask, myProp.noRegex)) return;

                doTransmiter(myProp.myTemplate);
            }
            else if (myProp.revision == 2)
            {

                if (checkDebug())
                {
                    doLog("Debug checked, ==true");
                    return;
                }

                // The disable check runs once for all commands; each command whose mask matches
                // then sends in list order, so a single flag value can send several messages.
                foreach (TransCommand com in myProp.commands)
                {
                    if (checkMask(newValue, com.mask, com.noRegex))
                    {
                        doLog("Debug checked, ==true");
                        Console.WriteLine("Sending Command: " + com.name + "with Template:" + com.template);
                        doLog("Start Sending Command: " + com.name + "with Template:" + com.template);
                        doTransmiter(com.template);
                        doLog("Finished Sending Command");
                    }
                }
            }
        }

        /// <summary>
        /// Public, so a template can also be sent directly without a flag change; it builds and
        /// sends in one step, using isByte to choose the form.
        /// </summary>
        public void doTransmiter(string tTemplate)
        {
            // making message
            object msg = makeMessage(tTemplate);

            // makeMessage returns null only for an invalid wave channel; other bad readings or
            // conversions throw out of this method instead.
            if (msg == null)
            {
                ConsoleOut("Can not get message PV");
                doLog("Failed: Message Making");

                return;
            }

            // check message type

            if (myProp.isByte)
            {
                // do byte process
                byte[] msgByteArray = (byte[])msg;

                // The message is sent before its hex text is printed and logged.
                SendMessage(msgByteArray);

                string temp = string_short.Str_Short.BytesToHexString(msgByteArray, ";");

                ConsoleOut(temp);
                doLog("Sending Message: " + temp);

            }
            else
            {
                //do str process
                string msgStr = (string)msg;

                Console.WriteLine(msgStr);
                SendMessage(msgStr);

                doLog("Sending Message: " + msgStr);
            }
        }



        /// <summary>
        /// Regex.IsMatch is not anchored, so mask "1" matches "1", "10" and "21"; use "^1$" for a
        /// whole-value match, or set noRegex for exact string equality.
        /// </summary>
        bool checkMask(object newValue, string tMask, bool noRegex)
        {
            // Check Mask
            string newStr = newValue.ToString();

            if (!noRegex)
            {

                if (Regex.IsMatch(newStr, tMask))
                {
                    return true;
                }
                else
                {
                    Console.WriteLine("Masked: " + newStr);
                    return false;
                }
            }

            // regex == false
            if (newStr == tMask)
            {
                return true;
            }
            else
            {
                Console.WriteLine("Masked(noRegex): " + newStr);
                return false;
            }
        }


        // for JEpicsInput Channel
        bool checkDebug()
        {
            // check PV_Disable
            if (myProp.PvDisable != "null")
            {
                int debug;

                // try server, and then client
                try
                {
                    // The server channel is tried first; any exception, including a null
                    // myJEServer or a PVAL that is not a boxed int, falls back to the client
                    // reading, which Convert.ToInt32 converts from any numeric or numeric-string
                    // value.
                    debug = (int)(myJEServer[myProp.PvDisable].PVAL);  // check PVDisable

                    doLog("Get Debug flag=" + debug.ToString());
                }
                catch
                {
                    debug = Convert.ToInt32(myJEClient.RecordVAL[myProp.PvDisable]);

                    doLog("Get Debug flag=" + debug.ToString());
                }

                // Returning true tells DoFlagChanged to send nothing for this flag change.
                if (debug != 0)
                {
                    Console.WriteLine("Not in debug: " + myProp.PvDisable);
                    doLog("In debug mode, filted");
                    return true;
                }
            }
            return false;
        }

        // for JType Type Client
        public object makeMessage(string tTemplate)
        {
            // Byte and text messages use different template rules: byte mode also accepts literal
            // hex items, while text mode copies non-channel items unchanged.
            if (myProp.isByte)
            {
                return makeByteMsg(tTemplate);
            }
            else
            {
                return makeStrMsg2(tTemplate);
            }
        }


        /// <summary>
        /// Each item is either a literal hex byte such as "AA" or a channel item; for example,
        /// "AA;PV_x;55" with Values["x"]="INT16" and x=258 gives AA 02 01 55 on a little-endian
        /// machine.
        /// </summary>
        private byte[] makeByteMsg(string tTemplate)
        {
            ArrayList msg = new ArrayList();

            byte[] result;

            // Now spilt the tempLime again

            string[] tArray = Regex.Split(tTemplate, Spliter);

            // Size of Template to be made, includes invalid
            for (int i = 0; i < tArray.Length; i++)
            {
                // check type
                string[] tElm = Regex.Split(tArray[i], PV_PREFIX);

                // is (byte) type
                byte tByteVal = 0;

                // Items without the prefix, or with it more than once, are parsed as hexadecimal,
                // so "1F" becomes 0x1F.
                if (tElm.Length != 2) // BYTE COMMAND
                {
                    tByteVal = Convert.ToByte(tArray[i], 16);
                    msg.Add(tByteVal);
                    continue;
                }


                // is Pv_ type, used values list to check if we have this PV

                // if we have the PV, then do transform

                if (!myProp.Values.Contains(tElm[1]))
                {
                    // The name is not a Values key, so the whole item is parsed as hex instead.
                    tByteVal = Convert.ToByte(tArray[i], 16);
                    msg.Add(tByteVal);

                    // all done
                    continue;
                }

                // if have, that get typeMessage

                switch ((string)myProp.Values[tElm[1]])
                {
                    // The descriptor is matched whole here, with no format split, so a descriptor
                    // outside the listed cases adds no bytes.
                    case "BYTE":
                        string tStrVal = myJEClient.RecordVAL[tElm[1]].ToString();
                        // Decimal text from -128 to 127 is accepted and cast to its
                        // two's-complement byte, so -1 gives 0xFF; a value such as 200 throws
                        // OverflowException.
                        sbyte sb1 = Convert.ToSByte(tStrVal, 10);
                        byte temp = (byte)sb1;

                        msg.Add(temp);
                        break;

                    // Copied as-is from the server channel, or from the client when the server
                    // read throws.
                    case "ByteArray":
                        byte[] tByteVals;
                        try
                        {
                            tByteVals = (byte[])myJEServer[tElm[1]].PVAL;
                        }
                        catch
                        {
                            tByteVals = (byte[])myJEClient.RecordVAL[tElm[1]];  // ordinary PV
                        }

                        msg.AddRange(tByteVals);
                        break;

                    // The first two bytes hold the count in machine byte order; [3,0,10,20,30,40]
                    // gives 10,20,30, and bytes beyond the count are dropped.
                    case "JWave":
                        //  PV、 ipima's style Byte array  (LengthAtLow-HighByte + Data)

                        byte[] tVal_0 = (byte[])(myJEClient.RecordVAL[tElm[1]]);

                        if (tVal_0 == null || tVal_0.Length < 2)
                        {
                            doLog("Invalid wave PV: " + tElm[1]);
                            return null;
                        }

                        Int16 lenth = BitConverter.ToInt16(tVal_0, 0);

                        // A negative count or one larger than the bytes after the header makes the
                        // whole message null.
                        if (lenth < 0 || lenth > tVal_0.Length - 2)
                        {
                            doLog("Invalid wave length in PV: " + tElm[1] + " length= " + lenth.ToString());
                            return null;
                        }

                        byte[] tVals = new byte[lenth]; //remove length element

                        ConsoleOut("lenth: " + lenth.ToString());
                        
                        for (int ii = 0; ii < lenth; ii++)
                        {
                            tVals[ii] = tVal_0[ii + 2];  //remove length attribute
                        }

                        msg.AddRange(tVals);
                        break;

                    // Decimal text is converted and written in machine byte order: 2 bytes for
                    // INT16, 4 for INT and 8 for INT64.
                    case "INT16":
                        tStrVal = myJEClient.RecordVAL[tElm[1]].ToString();
                        Int16 I1 = Convert.ToInt16(tStrVal);
                        tVals = BitConverter.GetBytes(I1);

                        msg.AddRange(tVals);
                        break;

                    case "INT":
                        tStrVal = myJEClient.RecordVAL[tElm[1]].ToString();
                        int I2 = Convert.ToInt32(tStrVal);
                        tVals = BitConverter.GetBytes(I2);

                        msg.AddRange(tVals);
                        break;

                    case "INT64":
                        tStrVal = myJEClient.RecordVAL[tElm[1]].ToString();
                        Int64 I3 = Convert.ToInt64(tStrVal);
                        tVals = BitConverter.GetBytes(I3);

                        msg.AddRange(tVals);
                        break;
                }
            }

            // Every element added above is a boxed byte, which ToArray(typeof(byte)) needs to
            // produce the byte array.
            result = (byte[])(msg.ToArray(typeof(byte)));

            return result;
        }

        /// <summary>
        /// Replaces each channel item in the template by its value's text and copies every other
        /// item unchanged; "START;PV_t;END" with Values["t"]="DOUBLE;F2" and t=3.14159 gives
        /// "START;3.14;END".
        /// </summary>
        private string makeStrMsg2(string tTemplate)
        {
            string tTemp = tTemplate;

            string[] temp = Regex.Split(tTemp, Spliter);

            for (int i = 0; i < temp.Length; i++)
            {
                // check type
                string[] tElm = Regex.Split(temp[i], PV_PREFIX);

                if (tElm.Length!=2) // not PV FORMAT
                {

                    continue;
                }

                // if we have the PV, then do transform
                if (!myProp.Values.Contains(tElm[1]))
                {
                    // A name that is not a Values key stays in the message as written, prefix
                    // included.
                    continue;
                }

                string tValue;

                // if have, that get typeMessage

                string[] myPropList = Regex.Split((string)myProp.Values[tElm[1]], Spliter);

                string tFormat = "";
                // The descriptor is split by Spliter; a second part becomes the .NET format string
                // and any further parts are ignored.
                if (myPropList.Length > 1)
                {
                    tFormat = myPropList[1];        // Get the format for message making                        
                }

                switch (myPropList[0])
                {
                    case "BYTE":

                        string tStrVal;
                        try
                        {
                            tStrVal = myJEServer[tElm[1]].PVAL.ToString();
                        }
                        catch
                        {
                            tStrVal = myJEClient.RecordVAL[tElm[1]].ToString();          // scaler PV
                        }

                        sbyte sb1 = Convert.ToSByte(tStrVal, 10);

                        byte temp1 = (byte)sb1;

                        // Written as two uppercase hex digits, so -1 gives "FF" and 10 gives "0A".
                        tValue = temp1.ToString("X2");
                        break;

                    case "STRING":
                        tValue = myJEClient.GetString(tElm[1]);
                        break;

                    case "JWave":

                        double[] valList;

                        Console.WriteLine("Try Get PV: " + tElm[1]);
                        try
                        {
                            valList = (double[])myJEServer[tElm[1]].PVAL;
                        }
                        catch
                        {
                            // Used when the server read throws, including when myJEServer is null.
                            valList = myJEClient[tElm[1]].Get<double[]>(110);
                        }

                        if (valList == null || valList.Length < 2)
                        {
                            doLog("Invalid wave PV: " + tElm[1]);
                            return null;
                        }

                        // Element 0 holds the count, and elements 1 to count are joined with
                        // Spliter; [3,1.5,2,2.5,9] gives "1.5;2;2.5".
                        double lenth = valList[0];

                        if (lenth > valList.Length - 1)
                        {
                            doLog("Invalid wave length in PV: " + tElm[1] + " length= " + lenth.ToString());
                            return null;
                        }

                        Console.WriteLine("Fill PV: " + tElm[1]);
                        Console.WriteLine("PV Lenth : " + valList.Length.ToString());
                        Console.WriteLine("WAVE LENTH: " + lenth.ToString());

                        if (tFormat != "")
                        {
                            Console.WriteLine("With Format: " + tFormat);
                            // with format like d2 f2 Bn
                            tValue = valList[1].ToString(tFormat);
                            Console.WriteLine(valList[1].ToString(tFormat));

                            // The first element is written before the loop, so a count of 0 or
                            // less still gives one value, and a fractional count such as 2.5 gives
                            // two.
                            for (int ii = 2; ii <= lenth; ii++)
                            {
                                tValue += Spliter + valList[(ii)].ToString(tFormat);
                                Console.WriteLine(valList[(ii)].ToString(tFormat));
                            }
                        }
                        else
                        {
                            tValue = valList[1].ToString();
                            Console.WriteLine(valList[1].ToString());
                            for (int ii = 2; ii <= lenth; ii++)
                            {
                                tValue += Spliter + valList[(ii)].ToString();
                                Console.WriteLine(valList[(ii)].ToString());
                            }
                        }
                        break;

                    // Any other type name is read as a scalar; with a format, the reading must be
                    // a boxed double, and a client value that is not one throws
                    // InvalidCastException out of this method.
                    default:
                        if (tFormat != "")
                        {
                            Console.WriteLine("Write with Format: " + tFormat);

                            // should be a double value
                            double tValue_D;
                            try
                            {
                                tValue_D = (double)myJEServer[tElm[1]].PVAL;
                            }
                            catch
                            {
                                tValue_D = (double)myJEClient.RecordVAL[tElm[1]];
                            }

                            tValue = tValue_D.ToString(tFormat);
                        }
                        else
                        {
                            try
                            {
                                tValue = myJEServer[tElm[1]].PVAL.ToString();
                            }
                            catch
                            {
                                tValue = myJEClient.RecordVAL[tElm[1]].ToString();
                            }
                        }
                        break;
                }

                // A wave value holds Spliter itself, so after the join the message has more items
                // than the template.
                temp[i] = tValue;
            }

            // all done
            tTemp = String.Join(Spliter, temp);

            return tTemp;
        }

        /// <summary>
        /// Walks the Values entries instead of the template and reads every channel, even those the
        /// template does not use, substituting each value into items exactly equal to the prefix
        /// plus the key.
        /// </summary>
        private string makeStrMsg(string tTemplate)
        {
            string tTemp = tTemplate;

            string[] tempArray = Regex.Split(tTemp, Spliter);

            Console.WriteLine("start making message");

            // for each value will find value in template
            // the sequence doesn't matter at all
            foreach (DictionaryEntry t in myProp.Values)
            {
                string tValue;

                // if have, that get typeMessage

                string[] myPropList = Regex.Split((string)t.Value, Spliter);


                string tFormat = "";
                if (myPropList.Length > 1)
                {
                    tFormat = myPropList[1];        // Get the format for message making                        
                }

                Console.WriteLine("Fill PV: " + (string)(t.Key) + "  DType= " + myPropList[0]);


                if (myPropList[0] == "STRING")
                {
                    // make from PV
                    doLog("try Get and fill PV(forom client): " + (string)(t.Key) + " type= " + myPropList[0]);
                    tValue = myJEClient.GetString((string)(t.Key));
                    doLog("Got and filled PV(forom client): " + (string)(t.Key) + " = " + tValue);
                }
                else if (myPropList[0] == "BYTE")
                {
                    // make from PV

                    string tStrVal;
                    // Unlike the other types, BYTE reads the server when one is set and has no
                    // fallback to the client.
                    if (myJEServer == null)
                    {
                        doLog("try Get and fill PV(from client): " + (string)(t.Key) + " type= " + myPropList[0]);
                        tStrVal = myJEClient.RecordVAL[(string)(t.Key)].ToString(); ;
                        doLog("Get and fill PV(from client): " + (string)(t.Key) + " = " + tStrVal);

                    }
                    else
                    {

                        doLog("try Get and fill PV(from server): " + (string)(t.Key) + " type= " + myPropList[0]);
                        tStrVal = myJEServer[(string)(t.Key)].PVAL.ToString();
                        doLog("Get and fill PV(from server): " + (string)(t.Key) + " = " + tStrVal);
                    }

                    sbyte sb1 = Convert.ToSByte(tStrVal, 10);

                    byte temp1 = (byte)sb1;

                    tValue = temp1.ToString("X2");
                }
                else if (myPropList[0] == "DoubleArray" || myPropList[0] == "JWave")
                {
                    double[] valList;

                    Console.WriteLine("Try Get PV: " + (string)(t.Key));


                    try
                    {
                        doLog("try Get and fill PV(from server): " + (string)(t.Key) + " type= " + myPropList[0]);
                        valList = (double[])myJEServer[(string)(t.Key)].PVAL;
                        doLog("Get and fill PV(from server): " + (string)(t.Key));
                    }
                    catch
                    {
                        doLog("try Get and fill PV(from Client): " + (string)(t.Key) + " type= " + myPropList[0]);
                        valList = myJEClient[(string)(t.Key)].Get<double[]>(110);
                        doLog("Get and fill PV(from Client): " + (string)(t.Key));
                    }


                    if (valList == null || valList.Length < 2)
                    {
                        doLog("Invalid wave PV: " + (string)(t.Key));
                        return null;
                    }

                    double lenth = valList[0];

                    if (lenth > valList.Length - 1)
                    {
                        doLog("Invalid wave length in PV: " + (string)(t.Key) + " length= " + lenth.ToString());
                        return null;
                    }

                    Console.WriteLine("Fill PV: " + (string)(t.Key));
                    Console.WriteLine("PV Lenth : " + valList.Length.ToString());
                    Console.WriteLine("WAVE LENTH: " + lenth.ToString());

                    if (tFormat != "")
                    {
                        Console.WriteLine("With Format: " + tFormat);
                        // with format like d2 f2 Bn
                        tValue = valList[1].ToString(tFormat);
                        Console.WriteLine(valList[1].ToString(tFormat));

                        for (int ii = 2; ii <= lenth; ii++)
                        {
                            tValue += Spliter + valList[(ii)].ToString(tFormat);
                            Console.WriteLine(valList[(ii)].ToString(tFormat));
                        }
                    }
                    else
                    {
                        tValue = valList[1].ToString();
                        Console.WriteLine(valList[1].ToString());
                        for (int ii = 2; ii <= lenth; ii++)
                        {
                            tValue += Spliter + valList[(ii)].ToString();
                            Console.WriteLine(valList[(ii)].ToString());
                        }
                    }
                }
                else if (tFormat != "")
                {
                    // should be a double value
                    double tValue_D;
                    try
                    {
                        tValue_D = (double)myJEServer[(string)(t.Key)].PVAL;
                    }
                    catch
                    {
                        tValue_D = (double)myJEClient.RecordVAL[(string)(t.Key)];
                    }

                    tValue = tValue_D.ToString(tFormat);
                }
                else
                {
                    // Scaler Variable
                    try
                    {
                        tValue = myJEServer[(string)(t.Key)].PVAL.ToString();
                    }
                    catch
                    {
                        tValue = myJEClient.RecordVAL[(string)(t.Key)].ToString();

                        Console.WriteLine("fill: " + t.Key.ToString() + " = " + tValue);
                    }

                }


                // find and replace
                for (int ii = 0; ii < tempArray.Length; ii++)  // apply prefix
                {
                    // Only exact item matches are replaced, so text around the prefix prevents
                    // substitution, unlike in makeStrMsg2.
                    if (tempArray[ii] == PV_PREFIX + (string)(t.Key))
                    {
                        tempArray[ii] = tValue;

                        Console.WriteLine(tValue);

                        continue;
                    }
                }

                // finished
            }

            // all done
            tTemp = String.Join(Spliter, tempArray);

            Console.WriteLine(tTemp);

            doLog("Message Composed: " + tTemp);

            return tTemp;
        }

        /// <summary>
        /// A set server takes precedence and broadcasts with UDP_all; otherwise the client sends
        /// only when ClientStatus is 0, and any other status drops the message without notice.
        /// </summary>
        private void SendMessage(byte[] msg)
        {
            if (myEJServer != null)
            {
                myEJServer.SendFromServer(msg, EJServer.Reply_to.UDP_all);
                return;
            }

            if (myEJClient.ClientStatus == 0)
            {
                myEJClient.Msg_send(msg);
            }
        }

        /// <summary>
        /// Same routing as the byte overload, for text messages.
        /// </summary>
        private void SendMessage(string msg)
        {
            if (myEJServer != null)
            {
                myEJServer.SendFromServer(msg, EJServer.Reply_to.UDP_all);
                return;
            }

            if (myEJClient.ClientStatus == 0)
            {
                myEJClient.Msg_send(msg);
            }
        }

        /// <summary>
        /// Output through this method stops when isConsole is false.
        /// </summary>
        void ConsoleOut(string s)
        {
            if (!isConsole) return;

            Console.WriteLine(s);
        }

    }
}
