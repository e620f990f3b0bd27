/*
 * Tests ProtocolFtp, ProtocolFtpExt and ProtocolFtpExtHD300 against a real FTP server and against
 * small scripted servers. FtpServer is an xUnit class fixture: it starts one pyftpdlib process for
 * the whole class in a new temporary root with a pub folder, and removes both when the class is
 * done. Each test gets its own local temporary folder. Tests that need exact server replies use
 * FakeServer instead, which answers commands on a loopback control port and hands out a separate
 * data listener through its PASV reply. Results are the library's int codes, with FTP reply codes
 * such as 250, 530 and 550 passed through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>Debian's pyftpdlib on 127.0.0.1, a free port, user "cam" with a writable folder.</summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// A new folder under the temp path for each server; Dispose deletes it with everything in
        /// it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process m_process;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "pub"));
            // Binding port 0 makes the system choose a free port, which is read and then released
            // for the server to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -u cam -P secret -w -d " + Root) { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is read and thrown away so the redirected pipe keeps draining while the
            // server runs.
            m_process.ErrorDataReceived += (s, e) => { };
            m_process.BeginErrorReadLine();
            // Waits until the port accepts a connection, trying every 100 ms for up to 10 s, then
            // gives up with an exception.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", Port)) { return; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("FTP server did not start");
        }

        public void Dispose()
        {
            // Kill and wait come before deleting Root, so the folder is removed only after the
            // server process has ended.
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class FtpTests : IClassFixture<FtpServer>
    {
        private static readonly int Localhost = BitConverter.ToInt32(new byte[] { 127, 0, 0, 1 }, 0);
        private readonly FtpServer m_server;
        /// <summary>
        /// Each test gets a fresh local folder, since xUnit builds a new FtpTests for every test.
        /// </summary>
        private readonly string m_local = Path.Combine(Path.GetTempPath(), "ftplocal-" + Guid.NewGuid().ToString("N"));

        public FtpTests(FtpServer server)
        {
            m_server = server;
            Directory.CreateDirectory(m_local);
        }

        private static byte[] Data(int len)
        {
            byte[] data = new byte[len];
            // Seeding Random with the length makes the bytes depend only on len, so equal lengths
            // give equal data.
            new Random(len).NextBytes(data);
            return data;
        }

        [Fact]
        public void ProtocolFtp_PutGetDeleteByPath()
        {
            byte[] data = Data(3000);
            string local = Path.Combine(m_local, "up.bin");
            File.WriteAllBytes(local, data);
            ProtocolFtp ftp = new ProtocolFtp("127.0.0.1", m_server.Port, 5000, "cam", "secret");
            int status = 0;

            // Two forms are checked: a full remote path, and a folder and file name given apart,
            // on both the local and the remote side.
            Assert.Equal(200, ftp.PutFile(local, "/pub/a.bin", ref status));
            Assert.Equal(200, ftp.PutFile(m_local, "up.bin", "/pub", "b.bin", ref status));
            // Reading straight from the server's Root shows what the server actually stored.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_server.Root, "pub", "a.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_server.Root, "pub", "b.bin")));

            Assert.Equal(200, ftp.GetFile("/pub/a.bin", Path.Combine(m_local, "a.bin"), ref status));
            Assert.Equal(200, ftp.GetFile("/pub", "b.bin", m_local, "b.bin", ref status));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_local, "a.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_local, "b.bin")));

            // On success DeleteFile returns 200 and puts the FTP reply 250 in status; deleting a
            // missing file returns the reply 550 itself and sets status to 550 as well.
            Assert.Equal(200, ftp.DeleteFile("pub/a.bin", ref status));
            Assert.Equal(250, status);
            Assert.Equal(200, ftp.DeleteFile("pub", "b.bin", ref status));
            Assert.False(File.Exists(Path.Combine(m_server.Root, "pub", "a.bin")));
            Assert.False(File.Exists(Path.Combine(m_server.Root, "pub", "b.bin")));
            Assert.Equal(550, ftp.DeleteFile("pub/a.bin", ref status));
            Assert.Equal(550, status);
            // a new host keeps the ftp scheme and the port
            ProtocolFtp moved = new ProtocolFtp("127.0.0.9", m_server.Port, 5000, "cam", "secret");
            moved.HostAddress = "127.0.0.1";
            Assert.Equal(550, moved.DeleteFile("pub/a.bin", ref status));

            // Empty paths give 2002.
            Assert.Equal(2002, ftp.GetFile("", "x", ref status));
            Assert.Equal(2002, ftp.PutFile(local, "", ref status));
            Assert.Equal(2002, ftp.DeleteFile("", "x", ref status));
        }

        [Fact]
        public void ProtocolFtpExt_Session()
        {
            ProtocolFtpExt ftp = new ProtocolFtpExt(Localhost, m_server.Port, "cam", "secret");
            int size = 0;
            // Before Connect, GetFileSize gives 2200.
            Assert.Equal(2200, ftp.GetFileSize("x", ref size));
            RunSession(ftp, "ext");

            // A wrong password makes Connect return the server's 530 and leaves the object
            // unconnected.
            ProtocolFtpExt wrong = new ProtocolFtpExt(Localhost, m_server.Port, "cam", "wrong");
            Assert.Equal(530, wrong.Connect());
            Assert.False(wrong.IsConnected);
        }

        [Fact]
        public void ProtocolFtpExtHD300_Session()
        {
            RunSession(new ProtocolFtpExtHD300(Localhost, m_server.Port, "cam", "secret"), "hd300");
        }

        private void RunSession(ProtocolFtpExt ftp, string name)
        {
            byte[] data = Data(5000);
            // The files are written straight into the server's folder, so listing and download do
            // not rely on upload; the name prefix gives each session test its own files in the
            // shared root.
            File.WriteAllBytes(Path.Combine(m_server.Root, "pub", name + ".bin"), data);
            Directory.CreateDirectory(Path.Combine(m_server.Root, "pub", name + "-dir"));

            Assert.Equal(200, ftp.Connect());
            Assert.True(ftp.IsConnected);
            // ChangeDirectory is relative to the login folder, which is Root.
            Assert.Equal(200, ftp.ChangeDirectory("pub"));
            List<FtpResultListDirectory> list = null;
            Assert.Equal(200, ftp.ListDirectory(ref list));
            Assert.Contains(list, e => e.Name == name + ".bin" && !e.IsDirectory);
            Assert.Contains(list, e => e.Name == name + "-dir" && e.IsDirectory);
            // the server answers SIZE only in binary mode; LIST leaves it in ASCII mode
            Assert.Equal(200, ftp.SetBinaryMode(true));
            int size = 0;
            Assert.Equal(200, ftp.GetFileSize(name + ".bin", ref size));
            Assert.Equal(5000, size);

            // whole, then a partial local file completed by resume
            string local = Path.Combine(m_local, name + ".bin");
            Assert.Equal(200, ftp.DownloadFile(name + ".bin", local, false));
            Assert.Equal(data, File.ReadAllBytes(local));
            // The local copy is cut to its first 1234 bytes, so downloading with resume must add
            // the missing 3766.
            File.WriteAllBytes(local, data.Take(1234).ToArray());
            Assert.Equal(200, ftp.DownloadFile(name + ".bin", local, true));
            Assert.Equal(data, File.ReadAllBytes(local));

            // whole, then a partial remote file completed by resume
            string remote = Path.Combine(m_server.Root, "pub", name + "-up.bin");
            Assert.Equal(200, ftp.UploadFile(local, name + "-up.bin", false));
            Assert.Equal(data, File.ReadAllBytes(remote));
            // Same on the upload side: the remote file is cut to 777 bytes, and resuming must send
            // the other 4223.
            File.WriteAllBytes(remote, data.Take(777).ToArray());
            Assert.Equal(200, ftp.UploadFile(local, name + "-up.bin", true));
            Assert.Equal(data, File.ReadAllBytes(remote));
            // a remote name with a folder lands in that folder
            Assert.Equal(200, ftp.UploadFile(local, name + "-dir/" + name + "-up.bin", false));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_server.Root, "pub", name + "-dir", name + "-up.bin")));

            Assert.Equal(200, ftp.Disconnect());
            Assert.False(ftp.IsConnected);
        }

        // A control server on 127.0.0.1 that answers a command with answer(command, data listener),
        // or where that gives null with 331, 230, 200, 227 or 250; returns its port.
        private static int FakeServer(Func<string, TcpListener, string> answer)
        {
            // Both listeners take port 0 so the system picks free ports; the data listener is
            // handed to answer so a scripted command can accept the data connection itself.
            TcpListener control = new TcpListener(IPAddress.Loopback, 0);
            TcpListener data = new TcpListener(IPAddress.Loopback, 0);
            control.Start();
            data.Start();
            int dataPort = ((IPEndPoint)data.LocalEndpoint).Port;
            // The thread serves a single client: it reads commands line by line until the client
            // closes, then stops both listeners.
            new Thread(() =>
            {
                using (TcpClient client = control.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    Action<string> write = text => { byte[] b = Encoding.ASCII.GetBytes(text); stream.Write(b, 0, b.Length); };
                    write("220 ready\r\n");
                    for (string line; null != (line = reader.ReadLine()); )
                    {
                        // Only the first word is matched, so command arguments play no part.
                        string cmd = line.Split(' ')[0];
                        // A reply from answer is written as it stands, so a script can send
                        // several reply lines in one write; PASV gives the data port as high and
                        // low byte, so 40000 becomes 156,64.
                        string reply = answer(cmd, data);
                        if (null != reply) write(reply);
                        else if ("USER" == cmd) write("331 password\r\n");
                        else if ("PASS" == cmd) write("230 logged in\r\n");
                        else if ("TYPE" == cmd) write("200 type set\r\n");
                        else if ("PASV" == cmd) write("227 Entering Passive Mode (127,0,0,1," + (dataPort >> 8) + "," + (dataPort & 0xFF) + ")\r\n");
                        else write("250 ok\r\n");
                    }
                }
                control.Stop();
                data.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)control.LocalEndpoint).Port;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProtocolFtpExt_TwoRepliesInOneReadAreReadOneByOne(bool hd300)
        {
            // The LIST replies "150" and "226" come with one write, after the listing.
            int port = FakeServer((cmd, data) =>
            {
                if ("LIST" != cmd) return null;
                using (TcpClient d = data.AcceptTcpClient())
                {
                    byte[] listing = Encoding.ASCII.GetBytes("-rw-r--r-- 1 cam cam 5 Jan 1 00:00 a.bin\r\n");
                    d.GetStream().Write(listing, 0, listing.Length);
                }
                return "150 listing\r\n226 done\r\n";
            });
            ProtocolFtpExt ftp = hd300 ? new ProtocolFtpExtHD300(Localhost, port, "cam", "secret") : new ProtocolFtpExt(Localhost, port, "cam", "secret");
            ftp.TimeoutRecv = 3000;
            Assert.Equal(200, ftp.Connect());
            List<FtpResultListDirectory> list = null;
            Assert.Equal(200, ftp.ListDirectory(ref list));
            Assert.Equal("a.bin", Assert.Single(list).Name);
            // A client that kept the leftover 226 for the next command would take it as the reply
            // to CWD; ChangeDirectory returning 200 checks that the fake's own reply was read
            // instead.
            Assert.Equal(200, ftp.ChangeDirectory("pub"));
            ftp.Disconnect();
        }

        [Fact]
        public void ProtocolFtpExt_BrokenTransfersReleaseTheLocalFile()
        {
            // RETR: "150" and then no data; STOR: "150" after the data connection was reset.
            TcpClient held = null;
            int port = FakeServer((cmd, data) =>
            {
                if ("RETR" != cmd && "STOR" != cmd) return null;
                TcpClient d = data.AcceptTcpClient();
                if ("RETR" == cmd)
                {
                    // Keeping the RETR data connection in held leaves it open with nothing sent,
                    // so the download sees 150 and then silence.
                    held = d;
                    return "150 sending\r\n";
                }
                // Linger on with a zero time makes Close reset the connection instead of closing
                // it normally.
                d.Client.LingerState = new LingerOption(true, 0);
                d.Close();
                return "150 receiving\r\n";
            });
            ProtocolFtpExt ftp = new ProtocolFtpExt(Localhost, port, "cam", "secret");
            ftp.TimeoutRecv = 1000;
            Assert.Equal(200, ftp.Connect());
            string local = Path.Combine(m_local, "broken.bin");
            // A download that gets no data must fail with 2001 once TimeoutRecv runs out;
            // rewriting the file next checks that the failed download left it free to write.
            Assert.Equal(2001, ftp.DownloadFile("a.bin", local, false));
            // 4 << 20 is 4,194,304 bytes to send over the reset connection.
            File.WriteAllBytes(local, Data(4 << 20));
            Assert.Equal(2001, ftp.UploadFile(local, "b.bin", false));
            // Rewriting the file after the failed upload checks that the upload no longer holds it
            // open.
            File.WriteAllBytes(local, Data(1));
        }
    }
}
