// Stand-in for the device vendor's DAQmx library (outside code, and a device, that are not here).
// It simulates one device, "Dev1": analog inputs Dev1/ai0..ai7 read the midpoint of their
// configured range, and digital lines Dev1/portN/lineM keep what a DO channel wrote, so a DI
// channel on the same lines reads it back. Only the members that JENIdriver calls are here.
using System;
using System.Collections.Generic;

namespace NationalInstruments.DAQmx
{
    public enum AITerminalConfiguration { Differential, Nrse, Pseudodifferential, Rse }

    public enum AIVoltageUnits { Volts, FromCustomScale, FromTeds, None }

    public enum SampleQuantityMode { ContinuousSamples, FiniteSamples }

    public enum SampleClockActiveEdge { Rising, Falling }

    public enum DigitalEdgeStartTriggerEdge { Rising, Falling }

    public enum ChannelLineGrouping { OneChannelForEachLine, OneChannelForAllLines }

    public enum TaskAction { Verify }

    public enum ReadOverwriteMode { OverwriteUnreadSamples }

    public enum ReadRelativeTo { MostRecentSample }

    public enum SampleTimingType { OnDemand }

    public class DaqException : Exception
    {
        public DaqException(string message) : base(message)
        {
        }
    }

    /// <summary>The simulated device Dev1 and the state of its digital lines.</summary>
    internal static class Dev1
    {
        private static readonly Dictionary<string, bool> lines = new Dictionary<string, bool>();

        /// <summary>"Dev1/ai0" gives "ai0"; another device throws.</summary>
        public static string Terminal(string physicalChannel)
        {
            string[] parts = physicalChannel.Split(new[] { '/' }, 2);
            if (parts.Length != 2 || parts[0] != "Dev1")
                throw new DaqException("Device not known: " + physicalChannel);
            return parts[1];
        }

        /// <summary>"Dev1/port1/line0:3" gives port1/line0 .. port1/line3; "Dev1/port0" its 8 lines.</summary>
        public static List<string> Lines(string physicalLines)
        {
            string[] parts = Terminal(physicalLines).Split('/');
            int first = 0, last = 7;
            if (parts.Length > 1)
            {
                string[] range = parts[1].Replace("line", "").Split(':');
                first = int.Parse(range[0]);
                last = int.Parse(range[range.Length - 1]);
            }
            List<string> result = new List<string>();
            for (int i = first; i <= last; i++)
                result.Add(parts[0] + "/line" + i);
            return result;
        }

        public static bool Read(string line)
        {
            lock (lines)
            {
                bool value;
                return lines.TryGetValue(line, out value) && value;
            }
        }

        public static void Write(string line, bool value)
        {
            lock (lines) lines[line] = value;
        }
    }

    public class Task : IDisposable
    {
        internal bool Disposed;
        internal readonly List<double> AIValues = new List<double>();
        internal readonly List<string> DigitalLines = new List<string>();

        public Task(string taskName)
        {
            Stream = new DaqStream(this);
            AIChannels = new AIChannelCollection(this);
            DIChannels = new DigitalChannelCollection(this);
            DOChannels = new DigitalChannelCollection(this);
            Timing = new Timing();
            Triggers = new Triggers();
        }

        public DaqStream Stream { get; private set; }
        public AIChannelCollection AIChannels { get; private set; }
        public DigitalChannelCollection DIChannels { get; private set; }
        public DigitalChannelCollection DOChannels { get; private set; }
        public Timing Timing { get; private set; }
        public Triggers Triggers { get; private set; }

        internal void Check()
        {
            if (Disposed)
                throw new DaqException("The task has been disposed");
        }

        public void Control(TaskAction action)
        {
            Check();
        }

        public void Start()
        {
            Check();
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    public class DaqStream
    {
        internal readonly Task Task;

        internal DaqStream(Task task)
        {
            Task = task;
        }

        public ReadOverwriteMode ReadOverwriteMode { get; set; }
        public int ReadOffset { get; set; }
        public ReadRelativeTo ReadRelativeTo { get; set; }
        public int Timeout { get; set; }
    }

    public class AIChannelCollection
    {
        private readonly Task task;

        internal AIChannelCollection(Task owner)
        {
            task = owner;
        }

        public int Count
        {
            get { return task.AIValues.Count; }
        }

        public void CreateVoltageChannel(string physicalChannel, string nameToAssign, AITerminalConfiguration terminalConfiguration,
            double minimumValue, double maximumValue, AIVoltageUnits units)
        {
            task.Check();
            Dev1.Terminal(physicalChannel);
            task.AIValues.Add((minimumValue + maximumValue) / 2);
        }
    }

    public class DigitalChannelCollection
    {
        private readonly Task task;

        internal DigitalChannelCollection(Task owner)
        {
            task = owner;
        }

        public int Count { get; private set; }

        public void CreateChannel(string lines, string nameToAssign, ChannelLineGrouping lineGrouping)
        {
            task.Check();
            task.DigitalLines.AddRange(Dev1.Lines(lines));
            Count++;
        }
    }

    public class Timing
    {
        public SampleTimingType SampleTimingType { get; set; }

        public void ConfigureSampleClock(string signalSource, double rate, SampleClockActiveEdge activeEdge,
            SampleQuantityMode sampleMode, int samplesPerChannel)
        {
        }
    }

    public class Triggers
    {
        public Triggers()
        {
            StartTrigger = new StartTrigger();
        }

        public StartTrigger StartTrigger { get; private set; }
    }

    public class StartTrigger
    {
        public void ConfigureDigitalEdgeTrigger(string source, DigitalEdgeStartTriggerEdge edge)
        {
        }
    }

    public class AnalogMultiChannelReader
    {
        private readonly Task task;

        public AnalogMultiChannelReader(DaqStream stream)
        {
            task = stream.Task;
        }

        /// <summary>One value a channel, in the order the channels were made.</summary>
        public double[] ReadSingleSample()
        {
            task.Check();
            return task.AIValues.ToArray();
        }

        public double[,] ReadMultiSample(int samplesPerChannel)
        {
            task.Check();
            double[,] data = new double[task.AIValues.Count, samplesPerChannel];
            for (int c = 0; c < task.AIValues.Count; c++)
                for (int s = 0; s < samplesPerChannel; s++)
                    data[c, s] = task.AIValues[c];
            return data;
        }
    }

    public class DigitalSingleChannelReader
    {
        private readonly Task task;

        public DigitalSingleChannelReader(DaqStream stream)
        {
            task = stream.Task;
        }

        public bool[] ReadSingleSampleMultiLine()
        {
            task.Check();
            return task.DigitalLines.ConvertAll(Dev1.Read).ToArray();
        }
    }

    public class DigitalSingleChannelWriter
    {
        private readonly Task task;

        public DigitalSingleChannelWriter(DaqStream stream)
        {
            task = stream.Task;
        }

        public void WriteSingleSampleMultiLine(bool autoStart, bool[] data)
        {
            task.Check();
            for (int i = 0; i < data.Length && i < task.DigitalLines.Count; i++)
                Dev1.Write(task.DigitalLines[i], data[i]);
        }
    }
}
