/*
 * Command-line sample that sends a camera lookup to the address given as its first argument. For
 * each camera that replies, it prints the MAC, IP, model and condition, then tries a ping and an
 * HTTP GET of the top page. It returns 2 when no argument is given, 1 when the search result is
 * not 200, and 0 otherwise.
 */
using System;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcProtocol;

namespace Lorvolin.Bus.AdminConsole.Example
{
    /// <summary>
    /// カメラを検索し、見つかった各カメラにpingとトップページの取得を行う
    /// 引数: 検索パケットの送信先アドレス (例 127.0.0.1)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (1 > args.Length)
            {
                Console.WriteLine("usage: Example.exe <search address>");
                return 2;
            }
            // Set before the search because every outgoing packet is addressed to this value at
            // send time.
            SharedInstance.BroadcastAddress = args[0];

            DetectedDeviceInfoCamera[] cameras = null;
            BootpCamera bootp = new BootpCamera();
            // Blocks for the 3000 ms search, with -1 as the NIC number; the lambda prints each
            // progress percentage.
            int nRet = bootp.DetectDevices(-1, 3000, ref cameras, nPercent => Console.WriteLine("searching... {0}%", nPercent));
            Console.WriteLine("search: {0}, {1} camera(s)", nRet, (null == cameras) ? 0 : cameras.Length);
            if (200 != nRet)
            {
                return 1;
            }

            foreach (DetectedDeviceInfoCamera camera in cameras)
            {
                Console.WriteLine("{0}  {1}  {2}  {3}", ConvertMAC.ToString(camera.MacAddr), ConvertIp.ToString(camera.IpAddr),
                                  camera.ModelName, camera.Condition);
                ProtocolIcmp icmp = new ProtocolIcmp();
                Console.WriteLine("  ping: {0}", icmp.Ping(camera.IpAddr, 2000));
                ProtocolHttp http = new ProtocolHttp(camera.IpAddr, camera.HttpPortNo, 5000, string.Empty, string.Empty);
                Console.WriteLine("  http://{0}:{1}/: {2}", ConvertIp.ToString(camera.IpAddr), camera.HttpPortNo, http.HttpGet("/"));
            }
            return 0;
        }
    }
}
