// IP-setup part of the camera stand-in (the cameras' UDP protocol, see the design page of the
// camera protocol): binds UDP 10670 on 127.0.0.1, answers LOOKUP (every camera, or the one MAC
// named) with device information, answers PCSETUP for a camera's MAC with RESULT (0 and the new
// settings kept, or InvalidStatusOfPcSetup when the camera does not accept one) and then, about a
// second later, sends its SERVER notice with the new settings once a second until an ACK SERVER
// comes (at most five times). Every reply is built from the cameras' current settings.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CameraStandIn
{
    public class CameraIpSetup
    {
        private const ushort LOOKUP = 1, LOOKUP_REPLY = 2, PCSETUP = 3, PCSETUP_REPLY = 4, SERVER = 5, ACK_SERVER = 6;
        private const ushort IPV4_ADDRESS = 1, SUBNET_MASK = 2, GATEWAY = 3, HTTP_PORT = 4, DHCP = 5,
                             MODEL_NAME = 6, MODEL_CODE = 7, CONDITION = 8, ERROR_INFO = 9, RESULT = 10;
        private const ushort InvalidStatusOfPcSetup = 1;
        private const int HeaderLen = 14;

        private readonly List<Camera> m_cameras;
        private readonly UdpClient m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 10670));
        private readonly HashSet<Camera> m_pendingNotices = new HashSet<Camera>();
        private IPEndPoint m_lastRequester;

        public CameraIpSetup(List<Camera> cameras)
        {
            m_cameras = cameras;
        }

        public Action Start()
        {
            Thread thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
            return () => m_udp.Close();
        }

        private void Serve()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try
                {
                    packet = m_udp.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                if (!IsValid(packet))
                {
                    continue;
                }
                lock (m_pendingNotices)
                {
                    m_lastRequester = from;
                    Answer(packet, from);
                }
            }
        }

        private void Answer(byte[] packet, IPEndPoint from)
        {
            ushort cmd = Get16(packet, 0);
            ushort seq = Get16(packet, 2);
            byte[] mac = new byte[6];
            Array.Copy(packet, 6, mac, 0, 6);
            bool everyCamera = Array.TrueForAll(mac, b => 0xFF == b);
            foreach (Camera cam in m_cameras)
            {
                if (!everyCamera && !MacEquals(mac, cam.Mac))
                {
                    continue;
                }
                if (LOOKUP == cmd)
                {
                    Send(LOOKUP_REPLY, seq, cam, DeviceInformation(cam), from);
                }
                else if (PCSETUP == cmd && !everyCamera)
                {
                    ushort result = InvalidStatusOfPcSetup;
                    if (cam.AcceptSetup)
                    {
                        Setup(cam, packet);
                        result = 0;
                        if (m_pendingNotices.Add(cam))
                        {
                            new Thread(() => SendServerNotices(cam)) { IsBackground = true }.Start();
                        }
                    }
                    Send(PCSETUP_REPLY, seq, cam, Block(RESULT, (byte)(result >> 8), (byte)result), from);
                }
                else if (ACK_SERVER == cmd && !everyCamera)
                {
                    m_pendingNotices.Remove(cam);
                }
            }
        }

        // SERVER notice, once a second until an ACK SERVER comes, at most five times
        private void SendServerNotices(Camera cam)
        {
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(1000);
                lock (m_pendingNotices)
                {
                    if (!m_pendingNotices.Contains(cam))
                    {
                        return;
                    }
                    Send(SERVER, 0, cam, DeviceInformation(cam), m_lastRequester);
                }
            }
            lock (m_pendingNotices)
            {
                m_pendingNotices.Remove(cam);
            }
        }

        // The new settings of a PCSETUP are kept.
        private static void Setup(Camera cam, byte[] packet)
        {
            int end = HeaderLen + Get16(packet, 12);
            for (int pos = HeaderLen; pos + 4 <= end; pos += 4 + Get16(packet, pos + 2))
            {
                ushort type = Get16(packet, pos);
                int data = pos + 4;
                switch (type)
                {
                    case IPV4_ADDRESS: cam.Address = Address(packet, data); break;
                    case SUBNET_MASK: cam.Mask = Address(packet, data); break;
                    case GATEWAY: cam.Gateway = Address(packet, data); break;
                    case HTTP_PORT: cam.HttpPort = Get16(packet, data); break;
                    case DHCP: cam.Dhcp = 0 != packet[data]; break;
                }
            }
        }

        private static IPAddress Address(byte[] packet, int pos)
        {
            return new IPAddress(new[] { packet[pos], packet[pos + 1], packet[pos + 2], packet[pos + 3] });
        }

        private static byte[] DeviceInformation(Camera cam)
        {
            List<byte> blocks = new List<byte>();
            blocks.AddRange(Block(IPV4_ADDRESS, cam.Address.GetAddressBytes()));
            blocks.AddRange(Block(SUBNET_MASK, cam.Mask.GetAddressBytes()));
            blocks.AddRange(Block(GATEWAY, cam.Gateway.GetAddressBytes()));
            blocks.AddRange(Block(HTTP_PORT, (byte)(cam.HttpPort >> 8), (byte)cam.HttpPort));
            blocks.AddRange(Block(DHCP, (byte)(cam.Dhcp ? 1 : 0)));
            blocks.AddRange(Block(MODEL_NAME, Encoding.ASCII.GetBytes(cam.ModelName)));
            blocks.AddRange(Block(MODEL_CODE, (byte)cam.ModelCode));
            blocks.AddRange(Block(CONDITION, (byte)(cam.Condition >> 8), (byte)cam.Condition));
            blocks.AddRange(Block(ERROR_INFO, 0, 0));
            return blocks.ToArray();
        }

        private static byte[] Block(ushort type, params byte[] data)
        {
            byte[] block = new byte[4 + data.Length];
            Put16(block, 0, type);
            Put16(block, 2, (ushort)data.Length);
            data.CopyTo(block, 4);
            return block;
        }

        private void Send(ushort cmd, ushort seq, Camera cam, byte[] blocks, IPEndPoint to)
        {
            byte[] packet = new byte[HeaderLen + blocks.Length];
            Put16(packet, 0, cmd);
            Put16(packet, 2, seq);
            Array.Copy(cam.Mac, 0, packet, 6, 6);
            Put16(packet, 12, (ushort)blocks.Length);
            blocks.CopyTo(packet, HeaderLen);
            Put16(packet, 4, CheckSum(packet));
            m_udp.Send(packet, packet.Length, to);
        }

        private static bool IsValid(byte[] packet)
        {
            return HeaderLen <= packet.Length && HeaderLen + Get16(packet, 12) <= packet.Length
                && Get16(packet, 4) == CheckSum(packet);
        }

        // The 16-bit sum of the code-block bytes, plus one.
        private static ushort CheckSum(byte[] packet)
        {
            int sum = 0;
            int end = HeaderLen + Get16(packet, 12);
            for (int i = HeaderLen; i < end; i++)
            {
                sum += packet[i];
            }
            return (ushort)(sum + 1);
        }

        private static bool MacEquals(byte[] a, byte[] b)
        {
            for (int i = 0; i < 6; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static ushort Get16(byte[] data, int pos)
        {
            return (ushort)((data[pos] << 8) | data[pos + 1]);
        }

        private static void Put16(byte[] data, int pos, ushort value)
        {
            data[pos] = (byte)(value >> 8);
            data[pos + 1] = (byte)value;
        }
    }
}
