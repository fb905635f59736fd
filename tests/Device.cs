using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using EpicsJecket;

namespace Tests
{
    /// <summary>
    /// Stands in for the typist at this process's console: lines fed here are what the EJDriver
    /// reads, and what it prints is kept to be looked at. One EJServer "EJT" runs on it.
    /// </summary>
    public static class Device
    {
        private static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private static readonly StringBuilder printed = new StringBuilder();
        private static EJServer server;

        private class Keyboard : TextReader
        {
            public override string ReadLine()
            {
                return lines.Take();
            }
        }

        private class Screen : TextWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void Write(char value)
            {
                lock (printed) printed.Append(value);
            }
        }

        /// <summary>The name of the running EJServer, started on first use.</summary>
        public static string Name
        {
            get { return Server == null ? null : "EJT"; }
        }

        public static EJServer Server
        {
            get
            {
                lock (lines)
                {
                    if (server == null)
                    {
                        Console.SetIn(new Keyboard());
                        Console.SetOut(new Screen());
                        server = new EJServer("EJT", false, 0, 0, EJServer.Reply_to.ANY_CLIENTS);
                        server.StartServer();
                    }
                    return server;
                }
            }
        }

        public static void Type(string line)
        {
            lines.Add(line);
        }

        /// <summary>True once the device has printed text since the last Clear.</summary>
        public static bool Printed(string text, int timeout = 5000)
        {
            return SpinWait.SpinUntil(() => { lock (printed) return printed.ToString().Contains(text); }, timeout);
        }

        public static void Clear()
        {
            lock (printed) printed.Clear();
        }

        public static bool Until(Func<bool> condition)
        {
            return SpinWait.SpinUntil(condition, 5000);
        }
    }
}
