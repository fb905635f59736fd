/*
 * Runs data acquisition through up to three DAQmx tasks: analog voltage input, digital input and
 * digital output. IniHard configures them from HardProp.xml in the application base directory, and
 * builds and verifies each task whose channel entry is not "Null". IniChannel then adds more
 * analog channels, or registers digital lines, from a record's semicolon-separated Drv_path.
 * StartDriver must run after both: it starts the tasks and, for finite analog sampling, reads the
 * whole block that GetVal later slices per channel. ChannelList keeps each channel's last good
 * value, which reads return on failure; error counters rethrow after eleven consecutive failures.
 */
using System;
using System.Collections;
using NationalInstruments.DAQmx;
using System.Xml;
using System.IO;
using LanviTix;

namespace JE_NI_driver
{
    /// <summary>
    /// Implements IJEDriver. Every channel operation splits Record_prop.Drv_path on ';', and its
    /// first field selects AIVoltage, DI, DO or AO handling. The second field becomes the key into
    /// ChannelList and AIOrder, or the line index for digital access.
    /// </summary>
    public class JEdriver_NI6008 : IJEDriver
    {
        /// <summary>
        /// Returned unchanged by DriverName.
        /// </summary>
        const string DName = "JED_NI6008";
        /// <summary>
        ///   Analog Input reverlated private variables.
        /// </summary>
        Task AITask;
        /// <summary>
        /// The AI timing, which GetVal and StartDriver read; DI keeps its own.
        /// </summary>
        SampleQuantityMode SampleMode;
        /// <summary>
        /// In finite mode this is both the length of each analog channel's array in ChannelList and
        /// the sample count StartDriver reads per channel. In continuous mode it is only passed to
        /// ConfigureSampleClock.
        /// </summary>
        int SamplesPerChannel;
        /// <summary>
        /// Set as soon as the AI channel entry is not "Null", before the task is built. StartDriver
        /// and KillHard touch AITask only when this is true.
        /// </summary>
        Boolean AI;
        /// <summary>
        /// Reads every channel of AITask in one call, so its results are indexed by channel
        /// position rather than by name.
        /// </summary>
        AnalogMultiChannelReader AIreader;
        /// <summary>
        /// Maps a physical channel name to its zero-based position in AITask.AIChannels. That
        /// position indexes CAIArray and is the first index of FAIArray. For example, the channel
        /// from IniHard gets 0 and the next one added by IniChannel gets 1.
        /// </summary>
        Hashtable AIOrder;
        /// <summary>
        /// Holds the latest single sample from every analog channel, refreshed by each
        /// continuous-mode GetVal call.
        /// </summary>
        double[] CAIArray;
        /// <summary>
        /// Laid out as [channel position, sample index]. StartDriver fills it once in finite mode,
        /// and GetVal only copies rows out of it.
        /// </summary>
        double[,] FAIArray;

        /// <summary>
        ///   Digital Input reverlated private variables.
        /// </summary>
        Task DITask;
        /// <summary>
        /// Set when the DI channel entry is not "Null". StartDriver and KillHard act on DITask only
        /// when it is true.
        /// </summary>
        Boolean DI;
        /// <summary>
        /// Returns one Boolean per line of the single DI channel, ordered by line offset within
        /// that channel.
        /// </summary>
        DigitalSingleChannelReader DIReader;
        /// <summary>
        /// Starts as an all-false array sized by the count field of the DI entry. Each GetVal read
        /// replaces it with the reader's result.
        /// </summary>
        Boolean[] DIArray;

        /// <summary>
        ///   Digital Output reverlated private variables.
        /// </summary>
        Task DOTask;
        /// <summary>
        /// Set when the DO channel entry is not "Null". It gates DOTask in StartDriver and
        /// KillHard.
        /// </summary>
        Boolean DO;
        /// <summary>
        /// Writes one on-demand sample holding every line of the DO channel at once.
        /// </summary>
        DigitalSingleChannelWriter DOwriter;
        /// <summary>
        /// Holds the wanted state of every output line. SetVal changes one entry and writes the
        /// whole array, so the other lines are rewritten with their previous values.
        /// </summary>
        Boolean[] DOArray;

        /// <summary>
        ///   channel create relisted private variables
        /// </summary>
        Hashtable ChannelList;

        /// <summary>
        ///   driver status record
        /// </summary>
        int getErrorNum = 0;
        /// <summary>
        /// Counts consecutive failed DO writes, as getErrorNum above does for reads. Each success
        /// resets it to zero, and the eleventh failure in a row is logged and rethrown.
        /// </summary>
        int setErrorNum = 0;

        /// <summary>
        /// With all three flags false, StartDriver and KillHard skip any section that IniHard has
        /// not enabled.
        /// </summary>
        public JEdriver_NI6008()
        {
            AI = false;
            DI = false;
            DO = false;
            AIOrder = new Hashtable();
            ChannelList = new Hashtable();
        }

        #region IJEDriver 成员

        /// <summary>
        /// Returns the constant DName, whatever state the driver is in.
        /// </summary>
        public string DriverName
        {
            get { return DName; }
        }

        /// <summary>
        /// Returns false when a config field holds an unexpected keyword. DAQmx errors are logged
        /// and rethrown instead. Malformed strings (missing fields, absent markers, non-numeric
        /// values) raise ordinary .NET exceptions. Sections are handled AI, then DI, then DO. An
        /// early false leaves the earlier sections' tasks already created.
        /// </summary>
        public bool IniHard(Record_prop DriverProp)
        {
            /*
             * read config file
             */
            string Path = System.AppDomain.CurrentDomain.BaseDirectory;
            using XmlReader XMLreader = XmlReader.Create(Path + "HardProp.xml");
            // Indexes 0 to 3 hold the AI, AO, DI and DO hardware strings. Each is expected to
            // contain a "TimingP:" part followed by a "TriggerP:" part.
            string[] HWproperty = new string[4];
            // Same index order as HWproperty. Each entry is either the literal "Null" or
            // semicolon-separated channel fields.
            string[] channalproperty = new string[4];

            // Read moves onto the first node. ReadStartElement then skips a declaration or
            // whitespace via MoveToContent and demands the named element next. This is why the
            // elements must appear in exactly this order, and why the AO entries are read even
            // though only AI, DI and DO are used.
            XMLreader.Read();
            XMLreader.ReadStartElement("Config-Driver");
            XMLreader.ReadStartElement("HardProp");

            XMLreader.ReadStartElement("AIHardProp");
            HWproperty[0] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("AOHardProp");
            HWproperty[1] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("DIHardProp");
            HWproperty[2] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("DOHardProp");
            HWproperty[3] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            // Closes HardProp so that ChannelProp can be opened as its sibling.
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("ChannelProp");

            XMLreader.ReadStartElement("AI");
            channalproperty[0] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("AO");
            channalproperty[1] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("DI");
            channalproperty[2] = XMLreader.ReadString();
            XMLreader.ReadEndElement();

            XMLreader.ReadStartElement("DO");
            // No end tag is consumed after DO, because nothing further in the file is read.
            channalproperty[3] = XMLreader.ReadString();

            // An exception from the XML reads above closes the reader as the method ends.
            XMLreader.Close();

            /*
             * 
             *AI Channal Check-up
             */
            if (channalproperty[0] != "Null")
            {
                // The AI entry holds six fields: "AIVoltage", physical channel, terminal
                // configuration, minimum, maximum and units. An example is
                // "AIVoltage;Dev1/ai0;Rse;-10;10;Volts". Fewer fields throw
                // IndexOutOfRangeException instead of returning false.
                AI = true;
                string[] channalAI = channalproperty[0].Trim().Split(';');
                if (channalAI[0] != "AIVoltage")
                {
                    Console.WriteLine("AIVoltage Channel Information does not match,NI6008 Hard Initialize Error!");
                    return false;
                }
                AITerminalConfiguration tConf;
                // The match is exact and case-sensitive, so "rse" falls to the default and IniHard
                // returns false.
                switch (channalAI[2])
                {
                    case "Differential":
                        tConf = AITerminalConfiguration.Differential;
                        break;
                    case "Nrse":
                        tConf = AITerminalConfiguration.Nrse;
                        break;
                    case "Pseudodifferential":
                        tConf = AITerminalConfiguration.Pseudodifferential;
                        break;
                    case "Rse":
                        tConf = AITerminalConfiguration.Rse;
                        break;
                    default:
                        Console.WriteLine("AIVoltage Channel Information does not match,NI6008 Hard Initialize Error!");
                        return false;
                }
                // Parsed with the current culture, so the decimal separator must match the
                // machine's locale.
                double tmin = double.Parse(channalAI[3]);
                double tmax = double.Parse(channalAI[4]);
                AIVoltageUnits tunit;
                // The literal "-1" selects AIVoltageUnits.None. Any other text outside the three
                // named units makes IniHard return false.
                switch (channalAI[5])
                {
                    case "Volts":
                        tunit = AIVoltageUnits.Volts;
                        break;
                    case "FromCustomScale":
                        tunit = AIVoltageUnits.FromCustomScale;
                        break;
                    case "FromTeds":
                        tunit = AIVoltageUnits.FromTeds;
                        break;
                    case "-1":
                        tunit = AIVoltageUnits.None;
                        break;
                    default:
                        Console.WriteLine("AIVoltage Channel Information does not match,NI6008 Hard Initialize Error!");
                        return false;
                }
                /*
                  * 
                  *AI Hard Initialize
                  */
                try
                {
                    // The reader is bound to the task stream before any channel exists. Reads
                    // later cover whatever channels the task holds at that moment, including ones
                    // IniChannel adds.
                    AITask = new Task("NI6008AI");
                    AIreader = new AnalogMultiChannelReader(AITask.Stream);
                    AITask.AIChannels.CreateVoltageChannel(
                        channalAI[1], "", tConf,
                        tmin,
                        tmax,
                        tunit);
                    // Verify makes DAQmx check the channel settings here, so a bad range or
                    // terminal mode fails during IniHard rather than at StartDriver.
                    AITask.Control(TaskAction.Verify);
                    Console.WriteLine("NI6008 AI Hard Initialized!");
                    Console.WriteLine("NI6008 Channel Initialized!");
                    Console.WriteLine(channalproperty[0]);
                    Console.WriteLine(AITask.AIChannels.Count);
                    // With one channel, Count - 1 is 0. Hashtable.Add throws ArgumentException if
                    // the name is already a key.
                    AIOrder.Add(channalAI[1], (AITask.AIChannels.Count - 1));
                }
                catch (DaqException exception)
                {
                    Console.WriteLine("NI6008 AI Hard Initialize Error!");
                    Console.WriteLine(exception.Message);
                    LogRecord(exception.Message);
                    // The DAQmx error has already been printed and logged before it reaches the
                    // caller, so IniHard never turns it into a false result.
                    throw exception;
                }
                /*
                  * 
                  *AI Timing Configuration
                  */
                int index1 = HWproperty[0].IndexOf("TimingP:");
                // Both markers must be present, with "TimingP:" first, or Substring throws
                // ArgumentOutOfRangeException.
                int index2 = HWproperty[0].IndexOf("TriggerP:");

                // Example: "TimingP:FiniteSamples;;1000;Rising;100;TriggerP:Null" gives
                // "TimingP:FiniteSamples;;1000;Rising;100;". Split on ';' and ':', that yields
                // field 1 = mode, field 2 = clock source (empty here, which DAQmx takes as the
                // onboard clock), field 3 = rate, field 4 = edge and field 5 = samples per
                // channel.
                string tmpS = HWproperty[0].Substring(index1, (index2 - index1));
                string[] timingpro = tmpS.Split(';', ':');
                if ((timingpro[1] == "ContinuousSamples") || (timingpro[1] == "FiniteSamples"))
                {
                    switch (timingpro[1])
                    {
                        case "ContinuousSamples":
                            SampleMode = SampleQuantityMode.ContinuousSamples;
                            // In continuous mode, each read must return the newest sample.
                            // Overwriting unread samples and reading at offset -1 from the most
                            // recent sample means GetVal's ReadSingleSample never blocks on an old
                            // backlog or waits for the next sample.
                            AITask.Stream.ReadOverwriteMode = ReadOverwriteMode.OverwriteUnreadSamples;
                            AITask.Stream.ReadOffset = -1;
                            AITask.Stream.ReadRelativeTo = ReadRelativeTo.MostRecentSample;
                            break;
                        case "FiniteSamples":
                            // Finite mode keeps the default read position, so StartDriver's single
                            // multi-sample read gets the acquisition from its first sample.
                            SampleMode = SampleQuantityMode.FiniteSamples;
                            break;
                        default:
                            Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }
                    // The rate is in samples per second and is parsed with the current culture,
                    // like the voltage limits.
                    double rate = double.Parse(timingpro[3]);
                    SampleClockActiveEdge rising;
                    switch (timingpro[4])
                    {
                        case "Rising":
                            rising = SampleClockActiveEdge.Rising;
                            break;
                        case "Falling":
                            rising = SampleClockActiveEdge.Falling;
                            break;
                        default:
                            Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }
                    // Example: "100" makes each finite-mode channel array 100 long, and
                    // StartDriver reads 100 samples from every channel.
                    SamplesPerChannel = int.Parse(timingpro[5]);
                    // Seeds the first channel's fallback value in the shape GetVal returns for
                    // this mode: a scalar 0.0 for continuous, or a zero-filled array for finite.
                    // GetVal returns this seed if its first read fails.
                    switch (SampleMode)
                    {
                        case SampleQuantityMode.ContinuousSamples:
                            ChannelList.Add(channalAI[1], 0.0);
                            break;
                        case SampleQuantityMode.FiniteSamples:
                            ArrayList tmp = new ArrayList();
                            for (int i = 0; i < SamplesPerChannel; i++)
                            {
                                tmp.Add(0.0);
                            }
                            ChannelList.Add(channalAI[1], (double[])tmp.ToArray(typeof(double)));
                            break;
                    }//end switch continuous or finite

                    try
                    {
                        // Argument order is source, rate, active edge, sample mode and samples per
                        // channel, taken from fields 2, 3, 4, 1 and 5.
                        AITask.Timing.ConfigureSampleClock(timingpro[2], rate, rising, SampleMode, SamplesPerChannel);
                        AITask.Control(TaskAction.Verify);
                        Console.WriteLine("NI6008 AI Timing Configured!");
                        Console.WriteLine(tmpS);
                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("NI6008 AI Timing Configure Error!");
                        Console.WriteLine(exception.Message);
                        LogRecord(exception.Message);
                        throw exception;
                    }
                }
                else
                {
                    Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                    return false;
                }//end if correct

                /*
                 * 
                 *AIOrder Trigger Configuration
                 */

                index1 = HWproperty[0].IndexOf("TriggerP:");
                // The trigger part runs from "TriggerP:" to the end of the string. Example:
                // "TriggerP:PFI0;Falling" splits into field 1 = source and field 2 = edge.
                tmpS = HWproperty[0].Substring(index1);

                string[] Triggerpro = tmpS.Split(';', ':');
                // "Null" leaves the task without a start trigger, so acquisition begins as soon as
                // StartDriver starts the task.
                if (Triggerpro[1] != "Null")
                {
                    DigitalEdgeStartTriggerEdge tStrigger;
                    switch (Triggerpro[2])
                    {
                        case "Rising":
                            tStrigger = DigitalEdgeStartTriggerEdge.Rising;
                            break;
                        case "Falling":
                            tStrigger = DigitalEdgeStartTriggerEdge.Falling;
                            break;
                        default:
                            Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }//end of trigger direction switch
                    try
                    {
                        // After StartDriver starts the task, it waits for this edge on the source
                        // terminal before sampling. In finite mode, the edge must therefore come
                        // within StartDriver's read timeout.
                        AITask.Triggers.StartTrigger.ConfigureDigitalEdgeTrigger(Triggerpro[1], tStrigger);
                        AITask.Control(TaskAction.Verify);
                        Console.WriteLine("NI6008 AI Trigger Configured!");
                        Console.WriteLine(tmpS);

                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("NI6008 AI Trigger Configure Error!");
                        Console.WriteLine(exception.Message);
                        LogRecord(exception.Message);
                        throw exception;
                    }
                }//end of trigger configuration.

            }

            /*
             * 
             *DI Channel Check-up
             */
            if (channalproperty[2] != "Null")
            {
                DI = true;
                // The DI entry holds four fields: "DI", line count, physical lines and grouping.
                // An example is "DI;8;Dev1/port0/line0:7;OneChannelForAllLines". Splitting only on
                // ';' keeps the ':' inside the line range intact.
                string[] channalDI = channalproperty[2].Trim().Split(';');
                if (channalDI[0] != "DI")
                {
                    Console.WriteLine("DI Channel Information does not match,NI6008 Hard Initialize Error!");
                    return false;
                }
                ArrayList tmp = new ArrayList();

                // The count is parsed again on each pass. A non-numeric count throws
                // FormatException rather than returning false.
                for (int i = 0; i < int.Parse(channalDI[1]); i++)
                {
                    tmp.Add(false);
                }

                DIArray = (Boolean[])tmp.ToArray(typeof(Boolean));

                ChannelLineGrouping grouping;
                switch (channalDI[3])
                {
                    case "OneChannelForAllLines":
                        grouping = ChannelLineGrouping.OneChannelForAllLines;
                        break;
                    case "OneChannelForEachLine":
                        grouping = ChannelLineGrouping.OneChannelForEachLine;
                        break;
                    default:
                        Console.WriteLine("DI Channel Information does not match,NI6008 Hard Initialize Error!");
                        return false;
                }
                /*
                 * 
                 *DI Hard Initialize
                 */
                try
                {
                    DITask = new Task("NI6008DI");
                    DIReader = new DigitalSingleChannelReader(DITask.Stream);
                    // DIReader is a single-channel reader, so it reads only one DI channel at a
                    // time.
                    DITask.DIChannels.CreateChannel(channalDI[2], "", grouping);
                    DITask.Control(TaskAction.Verify);
                    Console.WriteLine("NI6008 DI Hard Initialized!");
                    Console.WriteLine("NI6008 Channel Initialized!");
                    Console.WriteLine(channalproperty[2]);
                    Console.WriteLine(DITask.DIChannels.Count);
                }
                catch (DaqException exception)
                {
                    Console.WriteLine("NI6008 DI Hard Initialize Error!");
                    Console.WriteLine(exception.Message);
                    LogRecord(exception.Message);
                    throw exception;
                }

                /*
                 * 
                 *DI Timing  Configuration
                 */
                int index1 = HWproperty[2].IndexOf("TimingP:");
                int index2 = HWproperty[2].IndexOf("TriggerP:");

                // Same TimingP layout as the AI string, with the same requirement that both
                // markers exist in order.
                string tmpS = HWproperty[2].Substring(index1, (index2 - index1));
                string[] timingpro = tmpS.Split(';', ':');

                // These locals keep DI timing apart from the AI timing fields.
                if ((timingpro[1] == "ContinuousSamples") || (timingpro[1] == "FiniteSamples"))
                {
                    // The DI timing stays apart from the AI SampleMode and SamplesPerChannel,
                    // which GetVal and StartDriver use.
                    SampleQuantityMode DISampleMode;
                    switch (timingpro[1])
                    {
                        case "ContinuousSamples":
                            DISampleMode = SampleQuantityMode.ContinuousSamples;
                            break;
                        case "FiniteSamples":
                            DISampleMode = SampleQuantityMode.FiniteSamples;
                            break;
                        default:
                            Console.WriteLine("DIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }//end of samplemode switch
                    double rate = double.Parse(timingpro[3]);
                    SampleClockActiveEdge rising;
                    switch (timingpro[4])
                    {
                        case "Rising":
                            rising = SampleClockActiveEdge.Rising;
                            break;
                        case "Falling":
                            rising = SampleClockActiveEdge.Falling;
                            break;
                        default:
                            Console.WriteLine("DIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }
                    int DISamplesPerChannel = int.Parse(timingpro[5]);
                    try
                    {
                        DITask.Timing.ConfigureSampleClock(timingpro[2], rate, rising, DISampleMode, DISamplesPerChannel);
                        DITask.Control(TaskAction.Verify);
                        Console.WriteLine("NI6008 DI Timing Configured!");
                        Console.WriteLine(tmpS);
                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("NI6008 DI Timing Configure Error!");
                        Console.WriteLine(exception.Message);
                        LogRecord(exception.Message);
                        throw exception;
                    }
                }
                else
                {
                    // "OnDemand" means no sample clock, so each GetVal read returns the lines'
                    // state at the moment of the call.
                    if (timingpro[1] == "OnDemand")
                    {
                        try
                        {
                            DITask.Timing.SampleTimingType = SampleTimingType.OnDemand;
                            DITask.Control(TaskAction.Verify);
                            Console.WriteLine("NI6008 DI Timing Configured!");
                            Console.WriteLine(tmpS);
                        }
                        catch (DaqException exception)
                        {
                            Console.WriteLine("NI6008 DI Timing Configure Error!");
                            Console.WriteLine(exception.Message);
                            LogRecord(exception.Message);
                            throw exception;
                        }
                    }
                    else
                    {
                        Console.WriteLine("DIHardProp Information does not match,NI6008 Hard Initialize Error!");
                        return false;
                    }
                }//end if FiniteSamples

                /*
                 * 
                 *DIOrder Trigger Configuration
                 */

                index1 = HWproperty[2].IndexOf("TriggerP:");
                // Same TriggerP layout as AI. "Null" means DITask starts without waiting for an
                // edge.
                tmpS = HWproperty[2].Substring(index1);

                string[] Triggerpro = tmpS.Split(';', ':');

                if (Triggerpro[1] != "Null")
                {
                    DigitalEdgeStartTriggerEdge tStrigger;
                    switch (Triggerpro[2])
                    {
                        case "Rising":
                            tStrigger = DigitalEdgeStartTriggerEdge.Rising;
                            break;
                        case "Falling":
                            tStrigger = DigitalEdgeStartTriggerEdge.Falling;
                            break;
                        default:
                            Console.WriteLine("DIHardProp Information does not match,NI6008 Hard Initialize Error!");
                            return false;
                    }
                    try
                    {
                        DITask.Triggers.StartTrigger.ConfigureDigitalEdgeTrigger(Triggerpro[1], tStrigger);
                        DITask.Control(TaskAction.Verify);
                        Console.WriteLine("NI6008 DI Trigger Configured!");
                        Console.WriteLine(tmpS);

                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("NI6008 DI Trigger Configure Error!");
                        Console.WriteLine(exception.Message);
                        LogRecord(exception.Message);
                        throw exception;
                    }//end of DI trigger setting

                }//end of trigger configuration.
            }

            /*
             * 
             *DO Channel Check-up
             */
            if (channalproperty[3] != "Null")
            {
                DO = true;
                // Uses the same four-field layout as DI, with "DO" as field 0.
                string[] channalDO = channalproperty[3].Trim().Split(';');
                if (channalDO[0] != "DO")
                {
                    Console.WriteLine("DO Channel Information does not match,NI6008 Hard Initialize Error!");
                    return false;
                }
                ArrayList tmp = new ArrayList();

                // The resulting length is the number of line states SetVal writes on every call.
                for (int i = 0; i < int.Parse(channalDO[1]); i++)
                {
                    tmp.Add(false);
                }

                DOArray = (Boolean[])tmp.ToArray(typeof(Boolean));

                ChannelLineGrouping grouping;
                switch (channalDO[3])
                {
                    case "OneChannelForAllLines":
                        grouping = ChannelLineGrouping.OneChannelForAllLines;
                        break;
                    case "OneChannelForEachLine":
                        grouping = ChannelLineGrouping.OneChannelForEachLine;
                        break;
                    default:
                        Console.WriteLine("DO Channel Information does not match,NI6008 Hard Initialize Error!");
                        return false;
                }//end switch
                /*
                 * 
                 *DO Hard Initialize
                 */
                try
                {
                    DOTask = new Task("NI6008DO");
                    DOwriter = new DigitalSingleChannelWriter(DOTask.Stream);
                    // Created without any SampleClock setup. Only the on-demand mode below is
                    // accepted for DO.
                    DOTask.DOChannels.CreateChannel(channalDO[2], "", grouping);
                    DOTask.Control(TaskAction.Verify);
                    Console.WriteLine("NI6008 DO Hard Initialized!");
                    Console.WriteLine("NI6008 Channel Initialized!");
                    Console.WriteLine(channalproperty[3]);
                    Console.WriteLine(DOTask.DOChannels.Count);
                }
                catch (DaqException exception)
                {
                    Console.WriteLine("NI6008 Hard Initialize Error!");
                    Console.WriteLine(exception.Message);
                    LogRecord(exception.Message);
                    throw exception;
                }

                /*
                 * 
                 *DO  Timing  Configuration
                 */
                int index1 = HWproperty[3].IndexOf("TimingP:");
                int index2 = HWproperty[3].IndexOf("TriggerP:");

                // Only the TimingP part of the DO string is read. Any TriggerP content for DO is
                // located for the substring bound but otherwise ignored.
                string tmpS = HWproperty[3].Substring(index1, (index2 - index1));
                string[] timingpro = tmpS.Split(';', ':');

                // On-demand timing makes each SetVal write take effect immediately, with no clock
                // or buffer involved.
                if (timingpro[1] == "OnDemand")
                {
                    try
                    {
                        DOTask.Timing.SampleTimingType = SampleTimingType.OnDemand;
                        DOTask.Control(TaskAction.Verify);
                        Console.WriteLine("NI6008 DO Timing Configured!");
                        Console.WriteLine(tmpS);
                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("NI6008 DO Timing Configure Error!");
                        Console.WriteLine(exception.Message);
                        LogRecord(exception.Message);
                        throw exception;
                    }

                }
                else
                {
                    Console.WriteLine("DOHardProp Information does not match,NI6008 Hard Initialize Error!");
                    return false;
                }

            }

            // Reached only when every enabled section has passed all its checks and verifications.
            Console.WriteLine("NI6008 Hard Initialized!");
            return true;
        }

        /// <summary>
        /// Disposes whichever tasks the flags mark as created, in AI, DI, DO order. A DaqException
        /// from one disposal is logged and rethrown, and any later task is skipped.
        /// </summary>
        public void KillHard(Record_prop DesRecord)
        {
            try
            {
                if (AI)
                {
                    AITask.Dispose();
                }
                if (DI)
                {
                    DITask.Dispose();
                }
                if (DO)
                {
                    DOTask.Dispose();
                }
            }
            catch (DaqException e)
            {
                Console.WriteLine(e.Message);
                LogRecord(e.Message);
                throw e;
            }//end try
        }

        /// <summary>
        /// Drv_path uses the config channel layout. AIVoltage adds a real channel to the existing
        /// AITask, so IniHard's AI section must have run. DI and DO only register field 1 as a key.
        /// ChannelList is keyed by field 1 across all channel types, so a key already present for
        /// any type is reported as initialized. For AI, call this before StartDriver, because
        /// finite data is read only once there.
        /// </summary>
        public bool IniChannel(Record_prop DriverProp)
        {
            string tmpPath = DriverProp.Drv_path.Trim();
            string[] tmpPath_parts = tmpPath.Split(';');

            if (!ChannelList.ContainsKey(tmpPath_parts[1]))
            {// this channel has not been Initial before
                switch (tmpPath_parts[0])
                {
                    case "AIVoltage":
                        {
                            // Without IniHard's AI section, AITask does not exist, so the call
                            // fails with false instead of creating a task here.
                            if (AI)
                            {
                                AITerminalConfiguration tConf;
                                switch (tmpPath_parts[2])
                                {
                                    case "Differential":
                                        tConf = AITerminalConfiguration.Differential;
                                        break;
                                    case "Nrse":
                                        tConf = AITerminalConfiguration.Nrse;
                                        break;
                                    case "Pseudodifferential":
                                        tConf = AITerminalConfiguration.Pseudodifferential;
                                        break;
                                    case "Rse":
                                        tConf = AITerminalConfiguration.Rse;
                                        break;
                                    default:
                                        Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                                        return false;
                                }
                                double tmin = double.Parse(tmpPath_parts[3]);
                                double tmax = double.Parse(tmpPath_parts[4]);
                                AIVoltageUnits tunit;
                                switch (tmpPath_parts[5])
                                {
                                    case "Volts":
                                        tunit = AIVoltageUnits.Volts;
                                        break;
                                    case "FromCustomScale":
                                        tunit = AIVoltageUnits.FromCustomScale;
                                        break;
                                    case "FromTeds":
                                        tunit = AIVoltageUnits.FromTeds;
                                        break;
                                    case "-1":
                                        tunit = AIVoltageUnits.None;
                                        break;
                                    default:
                                        Console.WriteLine("AIHardProp Information does not match,NI6008 Hard Initialize Error!");
                                        return false;
                                }
                                try
                                {
                                    // The new channel inherits the task's existing timing and
                                    // trigger, because all channels in one DAQmx task share them.
                                    AITask.AIChannels.CreateVoltageChannel(
                                        tmpPath_parts[1], "", tConf,
                                        tmin,
                                        tmax,
                                        tunit);
                                    AITask.Control(TaskAction.Verify);
                                    Console.WriteLine("NI6008 Channel Initialized!");
                                    Console.WriteLine(DriverProp.Drv_path.Trim());
                                    Console.WriteLine(AITask.AIChannels.Count);
                                    // Example: after IniHard's channel at 0, the first channel
                                    // added here gets position 1. That position is later used as
                                    // the row in FAIArray or the index in CAIArray.
                                    AIOrder.Add(tmpPath_parts[1], (AITask.AIChannels.Count - 1));

                                    // Follows the SampleMode chosen in IniHard, so the seed has
                                    // the same shape GetVal returns for the other channels.
                                    switch (SampleMode)
                                    {
                                        case SampleQuantityMode.ContinuousSamples:
                                            ChannelList.Add(tmpPath_parts[1], 0.0);
                                            break;
                                        case SampleQuantityMode.FiniteSamples:
                                            ArrayList tmp = new ArrayList();
                                            for (int i = 0; i < SamplesPerChannel; i++)
                                            {
                                                tmp.Add(0.0);
                                            }
                                            ChannelList.Add(tmpPath_parts[1], (double[])tmp.ToArray(typeof(double)));
                                            break;
                                    }//end switch continuous or finite

                                    return true;
                                }
                                catch (DaqException exception)
                                {
                                    Console.WriteLine("NI6008 Channel Initialize Error!");
                                    Console.WriteLine(exception.Message);
                                    LogRecord(exception.Message);

                                    throw exception;
                                }
                            }
                            else
                            {
                                Console.WriteLine("NI6008 Channel Initialize Error, AI Hard not Initialized!");
                                return false;
                            }
                        }
                    case "DI":
                        {
                            if (DI)
                            {
                                // For DI, field 1 is the line index, for example "DI;3". The false
                                // seed is the fallback GetVal returns (as 0) if the first read
                                // fails.
                                ChannelList.Add(tmpPath_parts[1], false);

                                Console.WriteLine("NI6008 Channel Initialized!");
                                Console.WriteLine(DriverProp.Drv_path.Trim());
                                return true;
                            }
                            else
                            {
                                Console.WriteLine("NI6008 Channel Initialize Error, DI Hard not Initialized!");
                                return false;
                            }
                        }
                    case "DO":
                        {
                            if (DO)
                            {
                                // SetVal never reads this entry; it indexes DOArray directly by
                                // the same field.
                                ChannelList.Add(tmpPath_parts[1], false);

                                Console.WriteLine("NI6008 Channel Initialized!");
                                Console.WriteLine(DriverProp.Drv_path.Trim());
                                return true;

                            }
                            else
                            {
                                Console.WriteLine("NI6008 Channel Initialize Error, DO Hard not Initialized!");
                                return false;
                            }
                        }
                    // Any other type, including "AO", is rejected here. A duplicate key of any
                    // type is caught earlier and still returns true.
                    default:
                        Console.WriteLine("There is no Channel Type Information,NI6008 Channel Initialize Error!");
                        return false;
                }//end of switch

            }
            else
            {
                // Returns true so that repeated setup of the same record is harmless. The existing
                // channel is left exactly as it was.
                Console.WriteLine("This Channel has been Initialized before!");
                return true;
            }

        }

        /// <summary>
        /// Does nothing; channels stay in their tasks until KillHard disposes them.
        /// </summary>
        public void KillChannel(Record_prop DesRecord)
        {
        }

        /// <summary>
        /// Returns a double (continuous AI), a double array (finite AI), 1 or 0 (DI), or a boxed
        /// false for other types. A DaqException yields the channel's last stored value.
        /// getErrorNum is shared by AI and DI, so failures on either count toward the
        /// eleventh-in-a-row rethrow. An AI name missing from AIOrder makes the unboxing cast throw
        /// NullReferenceException.
        /// </summary>
        public object GetVal(Record_prop DesRecord)
        {
            string tmpPath = DesRecord.Drv_path.Trim();
            string[] tmpArray = tmpPath.Split(';');
            object returnOBJ;
            switch (tmpArray[0])
            {
                case "AIVoltage":

                    try
                    {
                        switch (SampleMode)
                        {
                            case SampleQuantityMode.ContinuousSamples:
                                // Reads one sample from every AI channel; with continuous
                                // settings, this is the most recent one. The requested channel is
                                // then picked by its AIOrder position.
                                CAIArray = AIreader.ReadSingleSample();
                                ChannelList[tmpArray[1]] = CAIArray[(int)AIOrder[tmpArray[1]]];
                                returnOBJ = Convert.ToDouble(ChannelList[tmpArray[1]]);
                                break;
                            default:
                                // Finite mode never touches hardware here. It copies this
                                // channel's row of FAIArray into the array stored in ChannelList
                                // and returns that same array object, so a later call overwrites
                                // the values a caller still holds. Example: with position 1 and
                                // SamplesPerChannel 3, the result is FAIArray[1,0], FAIArray[1,1]
                                // and FAIArray[1,2].
                                double[] tmpArrayL = (double[])ChannelList[tmpArray[1]];
                                for (int i = 0; i < SamplesPerChannel; i++)
                                {
                                    tmpArrayL[i] = FAIArray[((int)AIOrder[tmpArray[1]]), i];
                                }
                                ChannelList[tmpArray[1]] = tmpArrayL;
                                returnOBJ=tmpArrayL;
                                break;
                        }
                        Console.WriteLine("\n" + tmpArray[1] + "    Read Operation!\n" + returnOBJ);
                        getErrorNum = 0;
                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("\n" + tmpArray[1] + "    Read Operation Error!");
                        Console.WriteLine(exception.Message);
                        // The fallback follows the current mode, so the caller gets the same type
                        // as after a successful read.
                        switch (SampleMode)
                        {
                            case SampleQuantityMode.ContinuousSamples:
                                returnOBJ = Convert.ToDouble(ChannelList[tmpArray[1]]);
                                break;
                            default:
                                returnOBJ = (double[])ChannelList[tmpArray[1]];
                                break;
                        }
                        getErrorNum++;
                        if (getErrorNum > 10)
                        {
                            LogRecord(exception.Message);
                            throw exception;
                        }
                    }
                    break;
                case "DI":

                    // Parsed outside the try, so a non-numeric line field throws FormatException
                    // instead of being counted as a read error.
                    int DIpins = int.Parse(tmpArray[1]);
                    try
                    {
                        // Reads every line of the DI channel, then keeps only the requested one.
                        // Example: "DI;3" returns DIArray[3], converted to 1 for true or 0 for
                        // false.
                        DIArray = DIReader.ReadSingleSampleMultiLine();
                        ChannelList[tmpArray[1]] = DIArray[DIpins];
                        returnOBJ = Convert.ToInt32(ChannelList[tmpArray[1]]);
                        Console.WriteLine("\nLine" + DIpins + "   Read Operation!\n" + DIArray[DIpins]);
                        getErrorNum = 0;
                    }
                    catch (DaqException exception)
                    {
                        Console.WriteLine("\nLine" + DIpins + "   Read Operation Error!");
                        Console.WriteLine(exception.Message);
                        // If the key was never registered, ChannelList yields null and
                        // Convert.ToInt32 turns it into 0.
                        returnOBJ = Convert.ToInt32(ChannelList[tmpArray[1]]);
                        getErrorNum++;
                        if (getErrorNum > 10)
                        {
                            LogRecord(exception.Message);
                            throw exception;
                        }
                    }

                    break;
                default:
                    Console.WriteLine("There is no Channel Type Information,Read Operation Error!");
                    // Returns a boxed false as data rather than throwing, which includes "DO"
                    // records passed to GetVal.
                    return false;
            }//end of switch
            return returnOBJ;
        }

        /// <summary>
        /// Returns a boxed true on a successful write and a boxed false otherwise. "AO" returns
        /// false without touching hardware.
        /// </summary>
        public object SetVal(Record_prop DesRecord, object value)
        {
            string tmpPath = DesRecord.Drv_path.Trim();
            string[] tmpArray = tmpPath.Split(';');

            switch (tmpArray[0])
            {
                case "AO":
                    return (false);
                case "DO":
                    try
                    {
                        // Field 1 is the line index within DOArray, for example "DO;2". An index
                        // outside DOArray throws IndexOutOfRangeException, which the DaqException
                        // handler does not catch.
                        int DOpins = int.Parse(tmpArray[1]);
                        // value must be a boxed int; other boxed types throw InvalidCastException
                        // at the unboxing cast. Any nonzero int becomes true. Example: 1 on "DO;2"
                        // sets DOArray[2] to true.
                        DOArray[DOpins] = Convert.ToBoolean((int)value);
                        // The first argument is autoStart, so the write also starts DOTask if
                        // StartDriver has not already done so.
                        DOwriter.WriteSingleSampleMultiLine(true, DOArray);
                        Console.WriteLine("\nLine" + DOpins + "   Write Operation!\n" + DOArray[DOpins]);
                        setErrorNum = 0;
                        return true;
                    }
                    catch (DaqException exception)
                    {
                        // The index is parsed again because the try's local is out of scope in the
                        // handler. Failures return false until the eleventh consecutive one, which
                        // is logged and rethrown.
                        int DOpins = int.Parse(tmpArray[1]);
                        Console.WriteLine("\nLine" + DOpins + "   Write Operation Error!\n");
                        Console.WriteLine(exception.Message);
                        setErrorNum++;
                        if (setErrorNum > 10)
                        {
                            LogRecord(exception.Message);
                            throw exception;
                        }
                        return false;
                    }
                default:
                    Console.WriteLine("There is no Channel Type Information,Read Operation Error!");
                    return false;
            }//end switch
        }

        public event FlushRecordHandler OnFlush;

        /// <summary>
        /// Starts AI, then DI, then DO. A DaqException is logged and rethrown, and tasks started
        /// before it keep running. In continuous mode, AI samples then flow continuously for GetVal
        /// to pick up.
        /// </summary>
        public bool StartDriver(Record_prop DesRecord)
        {
            try
            {
                if (AI)
                {
                    AITask.Start();
                    // In finite mode, the whole acquisition is read here, once, into FAIArray, and
                    // this call blocks until every sample arrives or the timeout expires.
                    if (SampleMode == SampleQuantityMode.FiniteSamples)
                    {
                        // The timeout is in milliseconds. At 1000 samples per second, 100 samples
                        // take about 0.1 s, well inside 3 s. At 10 samples per second, the same
                        // 100 take 10 s, and the read times out with a DaqException. Any
                        // start-trigger wait counts toward the same limit.
                        AITask.Stream.Timeout = 3000;
                        FAIArray = AIreader.ReadMultiSample(SamplesPerChannel);
                        Console.WriteLine("Read Finishied!");
                    }
                }
                if (DI)
                {
                    // Starting DITask also arms any DI start trigger configured in IniHard.
                    DITask.Start();

                }
                if (DO)
                {
                    // DOTask is on-demand, so starting it only readies the task for SetVal's
                    // immediate writes.
                    DOTask.Start();

                }
                Console.WriteLine("NI6008 Started!");
                return true;
            }
            catch (DaqException exception)
            {
                Console.WriteLine("NI6008 Start Error!");
                Console.WriteLine(exception.Message);
                LogRecord(exception.Message);
                throw exception;
            }//end try

        }

        #endregion

        /// <summary>
        /// Appends one entry per call. The relative file name resolves against the current working
        /// directory, not the base directory that IniHard reads HardProp.xml from.
        /// </summary>
        private void LogRecord(string Error)
        {
            Console.WriteLine("Start Error Record!");
            StreamWriter w = File.AppendText("NI6008_Log.txt");
            w.Write("\r\nlog : ");
            // The {1} {0} order puts the long date before the long time on the line.
            w.WriteLine("{1} {0}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
            w.WriteLine("  {0}", Error);
            // The divider is written without a line break. The next entry's leading "\r\nlog : "
            // is what starts a new line after it.
            w.Write("--------------------------------------------------");
            w.Close();
            Console.WriteLine("Error Record Finish!");
        }

    }
}
