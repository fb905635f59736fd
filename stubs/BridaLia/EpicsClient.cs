// Stand-in for the Channel Access library BridaLia (outside code that no registry serves): the
// client side. Channels reach the records of the EpicsServer on 127.0.0.1 at the port
// EPICS_CA_SERVER_PORT names (5064 when unset). Only the members that the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;

namespace BridaLia
{
    public delegate void EpicsDelegate(EpicsChannel sender, object newValue);

    public delegate void EpicsDelegate<T>(EpicsChannel<T> sender, T newValue);

    public enum ChannelStatus
    {
        Disconnected,
        Connected
    }

    [Flags]
    public enum MonitorMask
    {
        Value = 1,
        Log = 2,
        Alarm = 4,
        ALL = 7,
        All = 7
    }

    /// <summary>A value with its time stamp; only Value is kept here.</summary>
    public class ExtTimeType<T>
    {
        public T Value { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public class EpicsClient
    {
        private static CaService service;

        internal static CaService Service
        {
            get
            {
                lock (typeof(EpicsClient))
                {
                    if (service == null)
                    {
                        IDictionary props = new Hashtable();
                        props["name"] = "BridaLiaClient";
                        ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
                        service = (CaService)Activator.GetObject(typeof(CaService),
                            "tcp://127.0.0.1:" + CaService.Port + "/" + CaService.Uri);
                    }
                    return service;
                }
            }
        }

        public EpicsChannel CreateChannel(string name)
        {
            return new EpicsChannel(name, null);
        }

        public EpicsChannel<T> CreateChannel<T>(string name)
        {
            return new EpicsChannel<T>(name);
        }
    }

    public class EpicsChannel
    {
        private const int CONNECT_WAIT = 1000;
        private readonly Type type;
        private volatile bool disposed;

        internal EpicsChannel(string name, Type channelType)
        {
            ChannelName = name;
            type = channelType;
            MonitorMask = MonitorMask.Value | MonitorMask.Alarm;
        }

        public string ChannelName { get; private set; }

        public MonitorMask MonitorMask { get; set; }

        public ChannelStatus Status
        {
            get
            {
                try
                {
                    return EpicsClient.Service.Exists(ChannelName) ? ChannelStatus.Connected : ChannelStatus.Disconnected;
                }
                catch
                {
                    return ChannelStatus.Disconnected;
                }
            }
        }

        private object Read()
        {
            DateTime end = DateTime.Now.AddMilliseconds(CONNECT_WAIT);
            while (true)
            {
                try
                {
                    long seq;
                    return EpicsClient.Service.Read(ChannelName, out seq);
                }
                catch (Exception e)
                {
                    if (disposed || DateTime.Now > end)
                        throw new InvalidOperationException("Channel " + ChannelName + " is not connected", e);
                    Thread.Sleep(100);
                }
            }
        }

        public object Get()
        {
            return CaValue.To(Read(), type, 0);
        }

        public T Get<T>()
        {
            return Get<T>(0);
        }

        public T Get<T>(int count)
        {
            return (T)CaValue.To(Read(), typeof(T), count);
        }

        public void Put(object value)
        {
            EpicsClient.Service.Write(ChannelName, value);
        }

        public event EpicsDelegate MonitorChanged
        {
            add { Watch(v => value(this, CaValue.To(v, type, 0))); }
            remove { }
        }

        /// <summary>
        /// Gives the handler the current value, then every write in order, on the monitor thread,
        /// until the channel is disposed. While the record is missing it waits for it.
        /// </summary>
        protected void Watch(Action<object> handler)
        {
            Monitors.Add(this, handler);
        }

        internal bool Disposed
        {
            get { return disposed; }
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    /// <summary>
    /// One thread a process watches every monitored channel, with one call to the server at a
    /// time, and hands each handler the writes of its record in order.
    /// </summary>
    internal static class Monitors
    {
        private class Watcher
        {
            public EpicsChannel Channel;
            public Action<object> Handler;
            public long Seq = -1;
        }

        private static readonly List<Watcher> watchers = new List<Watcher>();
        private static Thread thread;

        public static void Add(EpicsChannel channel, Action<object> handler)
        {
            lock (watchers)
            {
                watchers.Add(new Watcher { Channel = channel, Handler = handler });
                if (thread == null)
                {
                    thread = new Thread(Run);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
        }

        private static void Run()
        {
            while (true)
            {
                Watcher[] all;
                lock (watchers)
                {
                    watchers.RemoveAll(w => w.Channel.Disposed);
                    all = watchers.ToArray();
                }
                bool waiting = false;
                foreach (Watcher w in all)
                {
                    if (w.Seq >= 0)
                        continue;
                    try
                    {
                        long seq;
                        object current = EpicsClient.Service.Read(w.Channel.ChannelName, out seq);
                        w.Seq = seq;
                        Deliver(w, new[] { current });
                    }
                    catch
                    {
                        waiting = true;
                    }
                }
                Watcher[] ready = Array.FindAll(all, w => w.Seq >= 0);
                if (ready.Length == 0)
                {
                    Thread.Sleep(200);
                    continue;
                }
                string[] names = Array.ConvertAll(ready, w => w.Channel.ChannelName);
                long[] seqs = Array.ConvertAll(ready, w => w.Seq);
                object[][] values;
                try
                {
                    values = EpicsClient.Service.Wait(names, ref seqs, waiting ? 200 : 500);
                }
                catch
                {
                    Thread.Sleep(200);
                    continue;
                }
                for (int i = 0; i < ready.Length; i++)
                {
                    ready[i].Seq = seqs[i];
                    if (values[i] != null)
                        Deliver(ready[i], values[i]);
                }
            }
        }

        private static void Deliver(Watcher w, object[] values)
        {
            foreach (object v in values)
            {
                if (w.Channel.Disposed)
                    return;
                try { w.Handler(v); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }
    }

    public class EpicsChannel<T> : EpicsChannel
    {
        internal EpicsChannel(string name) : base(name, typeof(T))
        {
        }

        public new event EpicsDelegate<T> MonitorChanged
        {
            add { Watch(v => value(this, (T)CaValue.To(v, typeof(T), 0))); }
            remove { }
        }
    }

    /// <summary>Converts values between a record's type and a channel's.</summary>
    internal static class CaValue
    {
        public static object To(object v, Type t, int count)
        {
            if (t == null || t == typeof(object) || v == null)
                return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ExtTimeType<>))
            {
                object ext = Activator.CreateInstance(t);
                t.GetProperty("Value").SetValue(ext, To(v, t.GetGenericArguments()[0], count), null);
                return ext;
            }
            Array src = v as Array;
            if (t == typeof(string))
            {
                if (v is sbyte[])
                {
                    byte[] bytes = (byte[])To(v, typeof(byte[]), count);
                    int end = Array.IndexOf(bytes, (byte)0);
                    return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
                }
                return Convert.ToString(src == null ? v : src.GetValue(0), CultureInfo.InvariantCulture);
            }
            if (t.IsArray)
            {
                Type e = t.GetElementType();
                if (src == null)
                    src = v is string ? Encoding.UTF8.GetBytes((string)v) : new object[] { v };
                int n = count > 0 ? Math.Min(count, src.Length) : src.Length;
                Array result = Array.CreateInstance(e, n);
                for (int i = 0; i < n; i++)
                    result.SetValue(To(src.GetValue(i), e, 0), i);
                return result;
            }
            if (src != null)
                return src.Length == 0 ? Activator.CreateInstance(t) : To(src.GetValue(0), t, 0);
            if (v is sbyte && t == typeof(byte))
                return unchecked((byte)(sbyte)v);
            if (v is byte && t == typeof(sbyte))
                return unchecked((sbyte)(byte)v);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }
}
