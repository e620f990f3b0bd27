using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>
    /// Debian's chrony, in the foreground without touching the clock: 127.0.0.1:123 with
    /// "local stratum" (answers LI 0) and 127.0.0.2:123 without it (answers LI 3).
    /// </summary>
    public sealed class NtpServers : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "ntp-" + Guid.NewGuid().ToString("N"));
        private readonly Process[] m_servers;

        public NtpServers()
        {
            Directory.CreateDirectory(m_dir);
            m_servers = new[] { Start("127.0.0.1", "local stratum 8\n"), Start("127.0.0.2", "") };
            // waits up to 10 s until `ss` lists both servers' UDP sockets
            for (int i = 0; i < 100; i++)
            {
                string sockets = IcmpArpTests.Run("ss", "-Hlun");
                if (sockets.Contains("127.0.0.1:123 ") && sockets.Contains("127.0.0.2:123 "))
                {
                    break;
                }
                Thread.Sleep(100);
            }
        }

        private Process Start(string address, string extra)
        {
            string conf = Path.Combine(m_dir, address + ".conf");
            // "cmdport 0" turns off chrony's command port, so two instances do not compete for it.
            // The pid file is kept in the temporary folder, which Dispose deletes.
            File.WriteAllText(conf, "bindaddress " + address + "\nport 123\ncmdport 0\nbindcmdaddress /\nallow all\n"
                                  + "pidfile " + Path.Combine(m_dir, address + ".pid") + "\n" + extra);
            return Process.Start(new ProcessStartInfo("chronyd", "-d -x -u root -f " + conf) { UseShellExecute = false, RedirectStandardError = true });
        }

        public void Dispose()
        {
            foreach (Process p in m_servers)
            {
                // Each server is killed and awaited before the folder that holds its config and
                // pid file is removed.
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(m_dir, true);
        }
    }

    /// <summary>
    /// xUnit runs tests that share this collection name one at a time, so they never use the NTP
    /// socket or the service at the same moment.
    /// </summary>
    [Collection("shared socket")]
    public class NtpTests : IClassFixture<NtpServers>
    {
        /// <summary>
        /// Packed in the same byte order as IcmpArpTests.Packed, for the int overload of
        /// CheckStartedNtpServer.
        /// </summary>
        private static readonly int Server1 = BitConverter.ToInt32(new byte[] { 127, 0, 0, 1 }, 0);

        private static int AdapterNicNo()
        {
            NetworkInterfaceInfo[] nics = null;
            Assert.Equal(200, Network.GetNetworkCardInfo(ref nics));
            // Takes the first adapter. NetworkTests shows that adapters are numbered from 0.
            return nics[0].NicNo;
        }

        private static ServiceControllerStatus W32Time
        {
            // A new controller is made on each read, so the status is always current rather than
            // cached.
            get { return new ServiceController() { ServiceName = "W32Time" }.Status; }
        }

        [Fact]
        public void InitRequestTerm()
        {
            ProtocolNTP ntp = new ProtocolNTP(AdapterNicNo());
            TimeInfo info = null;
            // Before Init there is no socket, so the request fails with 2017.
            Assert.Equal(2017, ntp.RequestTimeInfo("127.0.0.1", ref info));

            Assert.Equal(200, ntp.Init());
            Assert.Equal(ServiceControllerStatus.Stopped, W32Time);
            Assert.Equal(200, ntp.RequestTimeInfo("127.0.0.1", ref info));
            // The server with local stratum reports no leap warning and NTP version 3.
            Assert.Equal((int)TimeInfo.eLIs.NoWarning, info.LI);
            Assert.Equal(3, info.VN);

            // a second Init keeps the socket and does not stop the service again
            Assert.Equal(200, ntp.Init());
            ntp.Term();
            // After two Inits, a single Term is enough to bring the service back to Running.
            Assert.Equal(ServiceControllerStatus.Running, W32Time);
            Assert.Null(ntp.SocketObj);
        }

        [Fact]
        public void CheckStartedNtpServer_SynchronizedUnsynchronizedAndSilent()
        {
            using (ProtocolNTP ntp = new ProtocolNTP(AdapterNicNo()))
            {
                Assert.Equal(200, ntp.Init());
                Assert.Equal(200, ntp.CheckStartedNtpServer("127.0.0.1"));
                Assert.Equal(200, ntp.CheckStartedNtpServer(Server1));
                // The server without local stratum answers LI 3, which CheckStartedNtpServer
                // reports as 2029.
                Assert.Equal(2029, ntp.CheckStartedNtpServer("127.0.0.2"));

                Stopwatch sw = Stopwatch.StartNew();
                Assert.Equal((int)eErrorCode.Timeout, ntp.CheckStartedNtpServer("127.0.0.3"));
                Assert.InRange(sw.ElapsedMilliseconds, 900, 3000);
                Assert.Equal(200, ntp.CheckStartedNtpServer("127.0.0.1"));
            }
            // Leaving the using block disposes the object, and this alone brings the service back
            // to Running.
            Assert.Equal(ServiceControllerStatus.Running, W32Time);
        }
    }
}
