/*
 * Gives static helpers that swap 16-bit values between host and network byte order and free
 * unmanaged memory taken with Marshal.AllocHGlobal.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// バイト順変換とメモリ解放
    /// </summary>
    public static class Module1
    {
        // FTP応答読み込みの有効値 (IntPtr.Zeroの間は読み込まない)
        public static IntPtr ft = new IntPtr(1);

        public static ushort htons(ushort wValue)
        {
            // The cast to short selects the 16-bit overload, and the cast back keeps all bits, so
            // on a little-endian host 0x1234 becomes 0x3412.
            return (ushort)IPAddress.HostToNetworkOrder((short)wValue);
        }

        public static ushort ntohs(ushort wValue)
        {
            return (ushort)IPAddress.NetworkToHostOrder((short)wValue);
        }

        /// <summary>
        /// Marshal.AllocHGlobalで確保したメモリを解放する
        /// </summary>
        public static unsafe void delete(void* pMemory)
        {
            Marshal.FreeHGlobal((IntPtr)pMemory);
        }
    }
}
