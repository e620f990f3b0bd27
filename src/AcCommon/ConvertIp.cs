/*
 * Converts between dotted IPv4 text, byte arrays and the int form in which the first octet is the
 * lowest byte, relying on BitConverter's byte order on a little-endian machine.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// IPv4アドレスの変換 (int値は第1オクテットが最下位バイト)
    /// </summary>
    public static class ConvertIp
    {
        /// <summary>
        /// "a.b.c.d" をint値にする。IPv4アドレスでなければ0。
        /// </summary>
        public static int ToInt(string strIpAddr)
        {
            IPAddress ipAddr;
            if (!IPAddress.TryParse(strIpAddr, out ipAddr) || AddressFamily.InterNetwork != ipAddr.AddressFamily)
            {
                return 0;
            }
            return BitConverter.ToInt32(ipAddr.GetAddressBytes(), 0);
        }

        public static string ToString(byte[] pIpAddr)
        {
            // Reads only indexes 0 to 3, so a shorter array throws.
            return string.Format("{0}.{1}.{2}.{3}", pIpAddr[0], pIpAddr[1], pIpAddr[2], pIpAddr[3]);
        }

        public static string ToString(int nIpAddr)
        {
            return ToString(BitConverter.GetBytes(nIpAddr));
        }
    }
}
