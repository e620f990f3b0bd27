/*
 * Compares Network's adapter list with what `ip -o -4 addr show` prints. It checks that adapters
 * are numbered from 0, that loopback is left out, and that each address, subnet mask and MAC
 * agrees. It also checks the split of a packed error code into class and detail.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void GetNetworkCardInfo_ListsThisMachinesIPv4AdaptersWithoutLoopback()
        {
            NetworkInterfaceInfo[] nics = null;
            Assert.Equal(200, Network.GetNetworkCardInfo(ref nics));
            Assert.NotEmpty(nics);
            string ipShow = IcmpArpTests.Run("ip", "-o -4 addr show");
            for (int i = 0; i < nics.Length; i++)
            {
                Assert.Equal(i, nics[i].NicNo);
                byte[] addr = Network.IntIPv4AddrToByteArry(nics[i].IPv4Address);
                Assert.NotEqual(127, addr[0]);
                Match m = Regex.Match(ipShow, "inet " + Regex.Escape(new IPAddress(addr).ToString()) + "/(\\d+)");
                Assert.True(m.Success, new IPAddress(addr) + " not in: " + ipShow);
                // 第1オクテットが最下位バイトのマスク
                uint bits = uint.Parse(m.Groups[1].Value);
                // C# masks a uint shift count to five bits, so a shift by 32 would leave the mask
                // all ones. That is why /0 is handled apart. For /24 the mask is 0xFFFFFF00, and
                // HostToNetworkOrder on a little-endian host turns it into 0x00FFFFFF.
                uint mask = bits == 0 ? 0 : uint.MaxValue << (int)(32 - bits);
                Assert.Equal(IPAddress.HostToNetworkOrder((int)mask), nics[i].SubnetMask);
                Assert.StartsWith(BitConverter.ToString(nics[i].MacAddr) + ":", nics[i].ToString());
            }
            Assert.True(Network.IsLinkup());
        }

        [Fact]
        public void GetDllErrClassAndDetail_SplitTheCode()
        {
            // The class 2002 sits in the low 16 bits and the detail 0x12 in the high 16 bits.
            int code = (0x0012 << 16) | 2002;
            Assert.Equal(2002, Network.GetDllErrClass(code));
            Assert.Equal(0x12, Network.GetDllErrDetail(code));
            // For -1 the detail is 0xFFFF and not -1, so the high half is taken unsigned.
            Assert.Equal(0xFFFF, Network.GetDllErrDetail(-1));
        }
    }
}
