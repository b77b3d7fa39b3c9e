/*
 * Drives TorteVio through OnStart and OnStop called by reflection, writing its registry values
 * first. It talks to the service over loopback TCP port 25321 with one-shot text commands. Tests
 * stop the service they start so the port is free for the next one. The assembly attribute runs
 * tests one at a time because they share that port, the registry key and LocalNet.Days. Other
 * tests check the installer type, the adapter choice from workId using a veth pair made with the
 * ip tool, and Compact on a missing file.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetService.Tests
{
    /// <summary>
    /// Runs the real TorteVio the way the service host does, calling OnStart and OnStop, with its
    /// settings in a registry store of the test run's own.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The first adapter reported Up, taken once before any test adds an interface. It is
        /// written back as workId after the veth test so later tests sample a real working adapter.
        /// </summary>
        private static readonly string upAdapter = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up).Id;

        static ServiceTests()
        {
            // A fresh directory per run, named with a Guid, so values from an earlier run are
            // never read. It is set before SetReg below first touches Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "tortevio-tests-" + Guid.NewGuid()));
            SetReg("workId", upAdapter);
        }

        private static void SetReg(string name, string value)
        {
            // CreateSubKey opens the key when it exists and creates it otherwise, so the first
            // write needs no setup.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TorteVio"))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// SaveDays is written before OnStart so the service sees this test's value. OnStart and
        /// OnStop are protected, hence reflection, and OnStart gets an empty argument array as it
        /// would from the service host.
        /// </summary>
        private static TorteVio Start(string saveDays)
        {
            SetReg("SaveDays", saveDays);
            TorteVio service = new TorteVio();
            typeof(TorteVio).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            return service;
        }

        private static void Stop(TorteVio service)
        {
            typeof(TorteVio).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }

        /// <summary>
        /// Sends the command with no terminator and returns only what the first Receive brings, up
        /// to 64 bytes. The 5-second timeout turns a silent service into a SocketException rather
        /// than a hung test.
        /// </summary>
        private static string Send(string command)
        {
            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.ReceiveTimeout = 5000;
                client.Connect(IPAddress.Loopback, 25321);
                client.Send(Encoding.UTF8.GetBytes(command));
                byte[] reply = new byte[64];
                return Encoding.UTF8.GetString(reply, 0, client.Receive(reply));
            }
        }

        [Fact]
        public void StartThenGetNetWorkAnswersTheCumulativeCounters()
        {
            TorteVio service = Start("0");
            try
            {
                // A SaveDays of 0 ends up as 30 days.
                Assert.Equal(30, LocalNet.Days);
                // Two unsigned integer counters joined by a pipe.
                Assert.Matches(@"^\d+\|\d+$", Send("getNetWork"));
            }
            finally { Stop(service); }
        }

        [Fact]
        public void StartPicksTheWorkIdAdapterOverAnEarlierOneWithTraffic()
        {
            // Creates a veth pair. The ip calls need the right to change links, and Ip fails the
            // test on any nonzero exit.
            Ip("link add tvtest0 type veth peer name tvtest1");
            try
            {
                Ip("link set tvtest1 up");
                Ip("link set tvtest0 up");
                // Polls every 100 ms, with no limit, until .NET reports the new link Up.
                while (NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == "tvtest0").OperationalStatus != OperationalStatus.Up)
                {
                    Thread.Sleep(100);
                }
                SetReg("workId", "tvtest0");
                TorteVio service = Start("7");
                Stop(service);
                // The private adapter field shows which interface the service settled on; it is
                // read after Stop.
                Assert.Equal("tvtest0", ((NetworkInterface)typeof(TorteVio).GetField("adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Id);
            }
            finally
            {
                SetReg("workId", upAdapter);
                // Deleting one end of a veth pair removes its peer too.
                Ip("link del tvtest0");
            }
        }

        private static void Ip(string arguments)
        {
            // With UseShellExecute off, ip runs directly without a shell.
            Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
            ip.WaitForExit();
            Assert.Equal(0, ip.ExitCode);
        }

        [Fact]
        public void SetSaveTimeReloadsSaveDays()
        {
            TorteVio service = Start("abc");
            try
            {
                // A SaveDays that is not a number also ends up as 30.
                Assert.Equal(30, LocalNet.Days);
                SetReg("SaveDays", "7");
                // setSaveTime rereads SaveDays while the service runs and answers 1, so Days
                // becomes 7 with no restart.
                Assert.Equal("1", Send("setSaveTime"));
                Assert.Equal(7, LocalNet.Days);
            }
            finally { Stop(service); }
        }

        [Fact]
        public void AnyOtherCommandAnswersZero()
        {
            TorteVio service = Start("7");
            try
            {
                // Any command the service does not know gets the reply 0.
                Assert.Equal("0", Send("bogus"));
            }
            finally { Stop(service); }
        }

        [Fact]
        public void AClientThatResetsLeavesThePortAnswering()
        {
            TorteVio service = Start("7");
            try
            {
                Socket waiting = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                waiting.Connect(IPAddress.Loopback, 25321);
                Socket queued = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                queued.Connect(IPAddress.Loopback, 25321);
                foreach (Socket client in new[] { queued, waiting })
                {
                    // Linger on with a zero timeout makes Close send a reset instead of a normal
                    // close. The queued socket resets first, then the waiting one, each followed
                    // by a pause for the service to meet it.
                    client.LingerState = new LingerOption(true, 0);
                    client.Close();
                    Thread.Sleep(300);
                }
                // A fresh client must still get the counters, showing that neither reset stopped
                // the listener.
                Assert.Matches(@"^\d+\|\d+$", Send("getNetWork"));
            }
            finally { Stop(service); }
        }

        [Fact]
        public void StopFreesThePort()
        {
            Stop(Start("7"));
            // Binding the same port throws a SocketException if Stop left it in use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25321);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void SamplingStoresTheBatchPeakAfterSixtySeconds()
        {
            DateTime started = DateTime.Now;
            TorteVio service = Start("7");
            // 62 seconds covers one 60-second sampling batch with two seconds to spare.
            Thread.Sleep(62000);
            Stop(service);
            Access access = new Access();
            try
            {
                // Exactly one row falls between the start and now.
                Assert.Single(access.getData(started, DateTime.Now));
            }
            finally { access.Close(); }
        }

        [Fact]
        public void TheInstallerThatInstallutilFindsInstallsTorteVio()
        {
            // Finds the one type marked RunInstaller(true), as installutil does. Single fails if
            // there are none or several.
            Type installerType = typeof(TorteVio).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            System.Configuration.Install.Installer installer = (System.Configuration.Install.Installer)Activator.CreateInstance(installerType);
            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            // The service installer must register under the same name the service reports.
            Assert.Equal(new TorteVio().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void CompactOfAMissingFileThrowsItsMessage()
        {
            // Assert.Throws needs the exact Exception type, not a subclass. The Guid name makes
            // sure no such file exists.
            Exception ex = Assert.Throws<Exception>(() => new TorteVio().Compact(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mdb")));
            Assert.Equal("目标数据库不存在,无法压缩", ex.Message);
        }
    }
}
