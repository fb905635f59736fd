using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Starts the record host (epicsServerremotingserver) as a process, as a user would, for the whole run.</summary>
    public class HostFixture : IDisposable
    {
        private readonly Process host;

        public HostFixture()
        {
            // The test runner's domain gives its base directory without the trailing separator
            // that a program's has and that the parts' paths (BaseDirectory + "HardProp.xml") expect.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain, null);
            setup.ApplicationBase = Programs.Dir + "/";
            // Many clients, servers and devices share this one process, and their handlers wait on
            // pool threads (RecordVAL's timed calls): more threads from the start keep them from
            // waiting on each other.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            host = Programs.Start("epicsServerremotingserver.exe");
            string line = host.StandardOutput.ReadLine();
            Assert.Contains("EpicsServer_Remoting runs", line);
        }

        public void Dispose()
        {
            try { host.Kill(); } catch { }
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    public static class Programs
    {
        /// <summary>A started server with the one driver of drivers/folder and the records given.</summary>
        public static torneRia.JEpicsServer ServerWithDriver(string name, string folder, params LanviTix.Record_prop[] records)
        {
            var server = new torneRia.JEpicsServer(name, -1);
            Assert.Equal(1, server.LoadDrivers(Path.Combine(Dir, "drivers", folder)));
            foreach (var r in records)
                server.AddRecord(r);
            Assert.True(server.StartServer());
            return server;
        }

        public static string Dir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'); }
        }

        /// <summary>
        /// Runs one of the programs copied beside the tests under mono, its console redirected,
        /// or in a terminal of its own (script) that the redirected console types into.
        /// </summary>
        public static Process Start(string exe, string workDir = null, bool terminal = false)
        {
            string path = "\"" + Path.Combine(workDir ?? Dir, exe) + "\"";
            ProcessStartInfo psi = terminal ? new ProcessStartInfo("script", "-qfec 'mono " + path + "' /dev/null") : new ProcessStartInfo("mono", path);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = workDir ?? Dir;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }
    }
}
