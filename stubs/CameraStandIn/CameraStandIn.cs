// Stand-in for the network cameras the library talks to (a device, not rebuilt here). One process
// plays one or more cameras given on its command line, each on its own 127.0.0.x address:
//   --camera mac=00-80-45-00-00-01,ip=127.0.0.21,mask=255.0.0.0,gw=127.0.0.1,http=8081,
//            dhcp=0,model=CAM-1,code=32,condition=36096,accept=1      (repeatable)
//   --www DIR                  folder the web part serves
//   --user U --password P      Basic credentials of the web part, and the telnet login
//   --telnet-port N            port of the telnet part at each camera's address
// Tests start it in-process with CameraStandIn.Start(args); Main runs it until killed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace CameraStandIn
{
    /// <summary>One camera's current settings.</summary>
    public class Camera
    {
        public byte[] Mac = new byte[6];
        public IPAddress Address = IPAddress.Loopback;
        public IPAddress Mask = IPAddress.Parse("255.0.0.0");
        public IPAddress Gateway = IPAddress.Any;
        public int HttpPort = 80;
        public bool Dhcp;
        public string ModelName = "";
        public int ModelCode;
        public int Condition;
        public bool AcceptSetup = true;

        public static Camera Parse(string text)
        {
            Camera cam = new Camera();
            foreach (string item in text.Split(','))
            {
                string[] kv = item.Split(new[] { '=' }, 2);
                string v = kv[1];
                switch (kv[0])
                {
                    case "mac": cam.Mac = Array.ConvertAll(v.Split('-', ':'), s => Convert.ToByte(s, 16)); break;
                    case "ip": cam.Address = IPAddress.Parse(v); break;
                    case "mask": cam.Mask = IPAddress.Parse(v); break;
                    case "gw": cam.Gateway = IPAddress.Parse(v); break;
                    case "http": cam.HttpPort = int.Parse(v); break;
                    case "dhcp": cam.Dhcp = v == "1"; break;
                    case "model": cam.ModelName = v; break;
                    case "code": cam.ModelCode = int.Parse(v); break;
                    case "condition": cam.Condition = int.Parse(v); break;
                    case "accept": cam.AcceptSetup = v == "1"; break;
                    default: throw new ArgumentException("unknown camera setting " + kv[0]);
                }
            }
            return cam;
        }
    }

    public class CameraStandIn
    {
        public List<Camera> Cameras = new List<Camera>();
        public string WwwFolder;
        public string User;
        public string Password;
        public int TelnetPort;
        private readonly List<Action> m_stops = new List<Action>();

        public static CameraStandIn Start(string[] args)
        {
            CameraStandIn standIn = new CameraStandIn();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--camera": standIn.Cameras.Add(Camera.Parse(args[++i])); break;
                    case "--www": standIn.WwwFolder = args[++i]; break;
                    case "--user": standIn.User = args[++i]; break;
                    case "--password": standIn.Password = args[++i]; break;
                    case "--telnet-port": standIn.TelnetPort = int.Parse(args[++i]); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            if (null != standIn.WwwFolder)
            {
                foreach (Camera cam in standIn.Cameras)
                {
                    standIn.m_stops.Add(new CameraWeb(standIn, cam).Start());
                }
            }
            standIn.m_stops.Add(new CameraIpSetup(standIn.Cameras).Start());
            if (0 != standIn.TelnetPort)
            {
                foreach (Camera cam in standIn.Cameras)
                {
                    standIn.m_stops.Add(new CameraTelnet(standIn, cam).Start());
                }
            }
            return standIn;
        }

        public void Stop()
        {
            foreach (Action stop in m_stops)
            {
                stop();
            }
            m_stops.Clear();
        }

        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("camera stand-in running");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
