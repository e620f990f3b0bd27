using System;
using System.Drawing;
using System.Net;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>ProtocolTelnet against the camera stand-in's telnet part (127.0.0.41:23, admin/12345).</summary>
    public class TelnetTests : IDisposable
    {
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
            Assert.Equal((int)AcErrCode.OK, telnet.SetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, new Size(80, 24)));

            string connectText = null;
            Assert.Equal(200, telnet.Connect(Camera, 23, 10000, "admin", "12345", Prompt, ref connectText));
            Assert.True(telnet.IsConnected());
            Assert.Contains("Camera CAM41 (127.0.0.41) telnet service", connectText);

            // LINEMODE offered and accepted by the camera
            object value = null;
            Assert.Equal(200, telnet.SetOption(ProtocolTelnet.OptionTelnet.LineMode, true));
            Assert.Equal(200, telnet.GetOption(ProtocolTelnet.OptionTelnet.LineMode, ref value));
            Assert.Equal(true, value);

            Assert.Equal(200, telnet.SendCommand("echo hello", 5000, new[] { Prompt }, ref res));
            Assert.Contains("hello", res);
            Assert.Equal(200, telnet.SendCommand("reboot", ref res));
            Assert.Contains("reboot: not found", res);

            telnet.Disconnect();
            Assert.False(telnet.IsConnected());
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
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.SetOption(ProtocolTelnet.OptionTelnet.ScreenCharacters, "80x24"));
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.SetOption(ProtocolTelnet.OptionTelnet.Max, true));
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.GetOption(ProtocolTelnet.OptionTelnet.Max, ref value));
        }

        [Fact]
        public void Connect_WrongPasswordFails_RetryCountZeroIsIllegal()
        {
            ProtocolTelnet telnet = new ProtocolTelnet();
            string text = null;
            Assert.Equal((int)AcErrCode.ILLEGAL, telnet.Connect(Camera, 23, 10000, "admin", "12345", 0, 100, Prompt, ref text));
            Assert.Equal((int)AcErrCode.NG_TELNET_LOGIN, telnet.Connect(Camera, 23, 8000, "admin", "wrong", Prompt, ref text));
            Assert.False(telnet.IsConnected());
        }

        [Fact]
        public void Connect_IntAddressFormsUseTheirPassword()
        {
            int packed = BitConverter.ToInt32(Camera.GetAddressBytes(), 0);
            ProtocolTelnet telnet = new ProtocolTelnet();
            Assert.Equal(200, telnet.Connect(packed, 23, 10000, "admin", "12345"));
            telnet.Disconnect();
            Assert.Equal(200, telnet.Connect(packed, 10000, "admin", "12345"));
            telnet.Disconnect();
        }
    }
}
