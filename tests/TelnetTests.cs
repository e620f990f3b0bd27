using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>ProtocolTelnet against the camera stand-in's telnet part (127.0.0.41:23, admin/12345).</summary>
    public class TelnetTests : IDisposable
    {
        /// <summary>
        /// The prompt string handed to Connect and SendCommand. It must match what the camera
        /// modelled as CAM41 prints.
        /// </summary>
        private const string Prompt = "CAM41> ";
        private static readonly IPAddress Camera = IPAddress.Parse("127.0.0.41");
        private readonly CameraStandIn.CameraStandIn m_standIn = CameraStandIn.CameraStandIn.Start(new[] {
            "--user", "admin", "--password", "12345", "--telnet-port", "23",
            "--camera", "mac=00-80-45-00-00-41,ip=127.0.0.41,model=CAM41" });

        public void Dispose()
        {
            m_standIn.Stop();
        }

        [Fact]
        public void Session_LoginCommandsOptionsDisconnect()
        {
            ProtocolTelnet telnet = new ProtocolTelnet();
            string res = null;
            Assert.Equal((int)AcErrCode.NG_TELNET_SENDCMD, telnet.SendCommand("echo early", 500, ref res));
            // Options can be set while no connection is open.
            Assert.Equal((int)AcErrCode.OK, telnet.SetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, new Size(80, 24)));

            string connectText = null;
            Assert.Equal(200, telnet.Connect(Camera, 23, 10000, "admin", "12345", Prompt, ref connectText));
            Assert.True(telnet.IsConnected());
            Assert.Contains("Camera CAM41 (127.0.0.41) telnet service", connectText);

            // LINEMODE offered and accepted by the camera
            object value = null;
            // LINEMODE is negotiated over the open connection. Reading it back as true shows that
            // the camera accepted it.
            Assert.Equal(200, telnet.SetOption(ProtocolTelnet.OptionTelnet.LineMode, true));
            Assert.Equal(200, telnet.GetOption(ProtocolTelnet.OptionTelnet.LineMode, ref value));
            Assert.Equal(true, value);

            Assert.Equal(200, telnet.SendCommand("echo hello", 5000, new[] { Prompt }, ref res));
            Assert.Contains("hello", res);
            // The overload without a timeout still returns the camera's output, here its error for
            // an unknown command.
            Assert.Equal(200, telnet.SendCommand("reboot", ref res));
            Assert.Contains("reboot: not found", res);

            telnet.Disconnect();
            Assert.False(telnet.IsConnected());
            // After Disconnect, commands fail again with the same code as before Connect.
            Assert.Equal((int)AcErrCode.NG_TELNET_SENDCMD, telnet.SendCommand("echo late", 500, ref res));
        }

        [Fact]
        public void Options_OutOfRangeOrWrongTypeAreIllegal()
        {
            ProtocolTelnet telnet = new ProtocolTelnet();
            object value = null;
            Assert.Equal(200, telnet.SetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, new Size(100, 40)));
            Assert.Equal(200, telnet.GetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, ref value));
            Assert.Equal(new Size(100, 40), value);
            // ScreenCharacters accepts only a Size, so the string "80x24" is illegal.
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.SetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, "80x24"));
            // Max is not a real option, so both set and get reject it.
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.SetOption(ProtocolTelnet.OptionTelnet.Max, true));
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.GetOption(ProtocolTelnet.OptionTelnet.Max, ref value));
        }

        [Fact]
        public void Connect_WrongPasswordFails_RetryCountZeroIsIllegal()
        {
            ProtocolTelnet telnet = new ProtocolTelnet();
            string text = null;
            // The test name says a retry count of 0 makes this overload reject the call before any
            // connection is tried.
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.Connect(Camera, 23, 10000, "admin", "12345", 0, 100, Prompt, ref text));
            Assert.Equal((int)AcErrCode.NG_TELNET_LOGIN, telnet.Connect(Camera, 23, 8000, "admin", "wrong", Prompt, ref text));
            Assert.False(telnet.IsConnected());
            // the failed session's socket is closed
            Assert.Equal("", IcmpArpTests.Run("ss", "-Htn state established dst 127.0.0.41"));
        }

        [Fact]
        public void Connect_ShortTimeout_BannerEndingInAnEscape_UnknownDoRefused()
        {
            // A device whose login banner ends in "ESC [" and that asks DO STATUS (5) after the login.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.42"), 2323);
            listener.Start();
            byte[] answer = new byte[3];
            Thread device = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        // The receive timeout stops the device thread from hanging when the client
                        // never answers. The IOException it raises is caught below.
                        client.ReceiveTimeout = 8000;
                        NetworkStream stream = client.GetStream();
                        Action<string> write = t => { byte[] b = Encoding.ASCII.GetBytes(t); stream.Write(b, 0, b.Length); };
                        // Reads up to a carriage return or the end of the stream (ReadByte returns
                        // -1). b starts at 0 so that the loop runs at least once.
                        Action readLine = () => { for (int b = 0; '\r' != b && 0 <= b; b = stream.ReadByte()) { } };
                        // The login banner ends in an unfinished escape sequence, which the client
                        // must not take as the end of the data.
                        write("login: \x1b[");
                        readLine();
                        write("Password: ");
                        readLine();
                        write("\r\n" + Prompt);
                        // Sleeping here sends the Telnet bytes that follow as a separate chunk
                        // after the prompt, not in the same read.
                        Thread.Sleep(500); // a chunk of its own
                        // IAC DO with option 5 asks the client to enable an option it does not
                        // support.
                        stream.Write(new byte[] { 255, 253, 5 }, 0, 3);
                        for (int i = 0; i < 3; i++)
                        {
                            answer[i] = (byte)stream.ReadByte();
                        }
                    }
                }
                catch (System.IO.IOException) { }
            });
            device.Start();
            ProtocolTelnet telnet = new ProtocolTelnet();
            string text = null;
            Assert.Equal(200, telnet.Connect(IPAddress.Parse("127.0.0.42"), 2323, 5000, "admin", "12345", Prompt, ref text));
            Assert.True(device.Join(10000));
            // The expected reply is IAC WONT 5, so the client refuses the unknown option.
            Assert.Equal(new byte[] { 255, 252, 5 }, answer);
            telnet.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void Connect_IntAddressFormsUseTheirPassword()
        {
            // Packed in the same way as IcmpArpTests.Packed, for the int overloads of Connect.
            int packed = BitConverter.ToInt32(Camera.GetAddressBytes(), 0);
            ProtocolTelnet telnet = new ProtocolTelnet();
            Assert.Equal(200, telnet.Connect(packed, 23, 10000, "admin", "12345"));
            telnet.Disconnect();
            // The form without a port also succeeds against the camera, which listens on port 23.
            Assert.Equal(200, telnet.Connect(packed, 10000, "admin", "12345"));
            telnet.Disconnect();
        }
    }
}
