/*
 * Checks ProtocolIcmp pings to loopback addresses and ProtocolARP's clearing of the neighbour
 * table. Success is reported as 200, and a zero address is refused with 2002. Addresses are passed
 * either as IPAddress or as an int built by Packed. Run is shared with the other test files for
 * calling Linux tools such as ip and ss.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    public class IcmpArpTests
    {
        private static int Packed(string ip)
        {
            return BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }

        [Fact]
        public void Ping_LoopbackAnswers_ZeroAddressIsRefused()
        {
            ProtocolIcmp icmp = new ProtocolIcmp();
            Assert.Equal(200, icmp.Ping(IPAddress.Parse("127.0.0.1")));
            // After a successful ping, IcmpState holds 0.
            Assert.Equal(0, icmp.IcmpState);
            Assert.Equal(200, icmp.Ping(Packed("127.0.0.2"), 2000));
            Assert.Equal(2002, icmp.Ping(IPAddress.Any));
            Assert.Equal(2002, icmp.Ping(0));
        }

        [Fact]
        public void Ping_ArrayFillsEachResult()
        {
            PingData[] data = { new PingData(Packed("127.0.0.3"), 2000), new PingData(Packed("127.0.0.4"), 2000) };
            // The array is passed by ref, and the result of each entry is written into the entry
            // itself.
            new ProtocolIcmp().Ping(ref data, 2000);
            foreach (PingData d in data)
            {
                Assert.Equal(200, d.Result);
                Assert.Equal((int)System.Net.NetworkInformation.IPStatus.Success, d.IcmpState);
            }
        }

        [Fact]
        public void Ping_TwoArraysAtOnce_EachFillsItsResults()
        {
            PingData[] first = { new PingData(Packed("127.0.0.5"), 2000), new PingData(Packed("127.0.0.6"), 2000) };
            PingData[] second = { new PingData(Packed("127.0.0.7"), 2000), new PingData(Packed("127.0.0.8"), 2000) };
            Thread other = new Thread(() => new ProtocolIcmp().Ping(ref first, 2000));
            other.Start();
            // The pause lets the other thread's pings get under way, so that the two instances
            // really overlap.
            Thread.Sleep(150);
            new ProtocolIcmp().Ping(ref second, 2000);
            Assert.True(other.Join(10000));
            Assert.All(first.Concat(second), d => Assert.Equal(200, d.Result));
        }

        [Fact]
        public void Ping_RangeLeavesOutHostPartsZeroAnd255()
        {
            ProtocolIcmp icmp = new ProtocolIcmp();
            PingData[] res = null;
            Assert.Equal(200, icmp.Ping(Packed("127.0.0.9"), Packed("255.255.255.0"), 0, 2, 2000, ref res));
            Assert.Equal(new[] { Packed("127.0.0.1"), Packed("127.0.0.2") }, Array.ConvertAll(res, d => d.IpAddr));
            Assert.All(res, d => Assert.Equal(200, d.Result));
            Assert.All(res, d => Assert.Equal(2000, d.Timeout));

            // Host parts 254 to 255 yield only .254, because 255 is left out.
            Assert.Equal(200, icmp.Ping(Packed("127.0.0.9"), Packed("255.255.255.0"), 254, 255, 2000, ref res));
            Assert.Equal(new[] { Packed("127.0.0.254") }, Array.ConvertAll(res, d => d.IpAddr));
        }

        // runs a command of this machine and returns what it printed
        internal static string Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false });
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // block the child process. The exit code is not checked.
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        [Fact]
        public void DeleteAllHosts_ClearsTheNeighbourTable()
        {
            // "replace" adds the entry or overwrites it, so a rerun does not fail when the entry
            // is already there.
            Run("ip", "neigh replace 127.0.0.77 lladdr 00:11:22:33:44:55 dev lo");
            Assert.Contains("00:11:22:33:44:55", Run("ip", "neigh show dev lo"));
            ProtocolARP.DeleteAllHosts();
            Assert.DoesNotContain("00:11:22:33:44:55", Run("ip", "neigh show dev lo"));
        }
    }
}
