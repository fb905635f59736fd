// Stand-in for the Channel Access library BridaLia (outside code that no registry serves): the
// server side. An EpicsServer keeps its records in this process and serves them over .NET
// Remoting (TCP on 127.0.0.1, port EPICS_CA_SERVER_PORT, 5064 when unset) to the EpicsClient
// channels of any process on this machine. Only the members that the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace BridaLia
{
    public class EpicsServer
    {
        internal readonly CaService Service = new CaService();

        public EpicsServer()
        {
            IDictionary props = new Hashtable();
            props["name"] = "BridaLiaServer";
            props["port"] = CaService.Port;
            props["bindTo"] = "127.0.0.1";
            ChannelServices.RegisterChannel(new TcpServerChannel(props, null), false);
            RemotingServices.Marshal(Service, CaService.Uri);
        }

        public EpicsRecord<T> GetEpicsRecord<T>(string name)
        {
            return (EpicsRecord<T>)Service.Add(new EpicsRecord<T>(name, Service));
        }

        public EpicsArrayRecord<T> GetEpicsArrayRecord<T>(string name, int length)
        {
            return (EpicsArrayRecord<T>)Service.Add(new EpicsArrayRecord<T>(name, length, Service));
        }
    }

    public abstract class EpicsRecord
    {
        private const int HISTORY = 256;
        internal readonly string Name;
        internal readonly CaService Owner;
        internal long Seq;
        // Writes in order: (sequence, value); a null value stands for the array's current content.
        private readonly LinkedList<KeyValuePair<long, object>> history = new LinkedList<KeyValuePair<long, object>>();

        internal EpicsRecord(string name, CaService owner)
        {
            Name = name;
            Owner = owner;
        }

        public string DESC { get; set; }
        public string EGU { get; set; }
        public double HIGH { get; set; }
        public double HIHI { get; set; }
        public double LOW { get; set; }
        public double LOLO { get; set; }
        public int SCANINTERVAL { get; set; }
        public double HighDisplayLimit { get; set; }
        public double LowDisplayLimit { get; set; }

        internal abstract object Snapshot();
        internal abstract void Write(object value);

        /// <summary>Called under lock(this) for every write that changes the value.</summary>
        internal void Changed(object value)
        {
            Seq = CaService.NextSeq();
            if (value == null && history.Count > 0 && history.Last.Value.Value == null)
                history.RemoveLast();
            history.AddLast(new KeyValuePair<long, object>(Seq, value));
            if (history.Count > HISTORY)
                history.RemoveFirst();
            CaService.Signal();
        }

        /// <summary>Called under lock(this): the values written after seq, in order.</summary>
        internal object[] Since(long seq)
        {
            List<object> list = new List<object>();
            foreach (KeyValuePair<long, object> e in history)
                if (e.Key > seq)
                    list.Add(e.Value ?? Snapshot());
            return list.ToArray();
        }

        public void Dispose()
        {
            Owner.Remove(this);
        }
    }

    public class EpicsRecord<T> : EpicsRecord
    {
        private T val;

        internal EpicsRecord(string name, CaService owner) : base(name, owner)
        {
            lock (this) Changed(default(T));
        }

        public T VAL
        {
            get { lock (this) return val; }
            set
            {
                lock (this)
                {
                    if (!Equals(val, value))
                        Changed(value);
                    val = value;
                }
            }
        }

        internal override object Snapshot()
        {
            return val;
        }

        internal override void Write(object value)
        {
            VAL = (T)CaValue.To(value, typeof(T), 0);
        }
    }

    public class EpicsArrayRecord<T> : EpicsRecord
    {
        public readonly EpicsArray<T> VAL;

        internal EpicsArrayRecord(string name, int length, CaService owner) : base(name, owner)
        {
            VAL = new EpicsArray<T>(this, length);
            lock (this) Changed(null);
        }

        internal override object Snapshot()
        {
            return VAL.Data.Clone();
        }

        internal override void Write(object value)
        {
            // As a put sets the element count, the elements past the value are cleared.
            T[] src = (T[])CaValue.To(value, typeof(T[]), VAL.Count);
            lock (this)
            {
                for (int i = 0; i < VAL.Count; i++)
                    VAL[i] = i < src.Length ? src[i] : default(T);
            }
        }
    }

    /// <summary>The elements of an array record; every set is a write to the record.</summary>
    public class EpicsArray<T>
    {
        private readonly EpicsRecord owner;
        internal readonly T[] Data;

        internal EpicsArray(EpicsRecord record, int length)
        {
            owner = record;
            Data = new T[length];
        }

        public int Count
        {
            get { return Data.Length; }
        }

        public T this[int index]
        {
            get { lock (owner) return Data[index]; }
            set
            {
                lock (owner)
                {
                    if (!Equals(Data[index], value))
                        owner.Changed(null);
                    Data[index] = value;
                }
            }
        }
    }

    /// <summary>The remote face of a server: what the channels of other processes call.</summary>
    public class CaService : MarshalByRefObject
    {
        internal const string Uri = "BridaLia";
        private static long seq;
        private static readonly object changed = new object();
        private readonly Dictionary<string, EpicsRecord> records = new Dictionary<string, EpicsRecord>();

        internal static int Port
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("EPICS_CA_SERVER_PORT");
                return string.IsNullOrEmpty(port) ? 5064 : int.Parse(port);
            }
        }

        internal static long NextSeq()
        {
            return Interlocked.Increment(ref seq);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal EpicsRecord Add(EpicsRecord record)
        {
            lock (records)
            {
                if (records.ContainsKey(record.Name))
                    throw new InvalidOperationException("Record " + record.Name + " already exists");
                records.Add(record.Name, record);
            }
            return record;
        }

        internal void Remove(EpicsRecord record)
        {
            lock (records)
            {
                EpicsRecord held;
                if (records.TryGetValue(record.Name, out held) && held == record)
                    records.Remove(record.Name);
            }
        }

        private EpicsRecord Find(string name)
        {
            lock (records)
            {
                EpicsRecord record;
                if (!records.TryGetValue(name, out record))
                    throw new InvalidOperationException("No record " + name);
                return record;
            }
        }

        public bool Exists(string name)
        {
            lock (records) return records.ContainsKey(name);
        }

        public object Read(string name, out long seq)
        {
            EpicsRecord record = Find(name);
            lock (record)
            {
                seq = record.Seq;
                return record.Snapshot();
            }
        }

        public void Write(string name, object value)
        {
            Find(name).Write(value);
        }

        /// <summary>
        /// Waits up to timeout ms for a write to any of the records named after its seq, then
        /// gives each record's writes since its seq, in order (null for a record that is missing).
        /// </summary>
        public object[][] Wait(string[] names, ref long[] seqs, int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            object[][] values = new object[names.Length][];
            while (true)
            {
                long observed = Interlocked.Read(ref seq);
                bool any = false;
                for (int i = 0; i < names.Length; i++)
                {
                    EpicsRecord record;
                    lock (records)
                        records.TryGetValue(names[i], out record);
                    if (record == null)
                        continue;
                    lock (record)
                    {
                        values[i] = record.Since(seqs[i]);
                        seqs[i] = Math.Max(seqs[i], record.Seq);
                    }
                    any |= values[i].Length > 0;
                }
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (any || left <= 0)
                    return values;
                lock (changed)
                {
                    if (Interlocked.Read(ref seq) == observed)
                        Monitor.Wait(changed, left);
                }
            }
        }

        /// <summary>Wakes the waiting monitors after a write.</summary>
        internal static void Signal()
        {
            lock (changed)
                Monitor.PulseAll(changed);
        }
    }
}
