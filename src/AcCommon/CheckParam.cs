/*
 * Validates IPv4 values stored with the first octet in the lowest byte, returning 0 when valid and
 * 2002 when not.
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// 入力値の確認 (0:正常)
    /// </summary>
    public static class CheckParam
    {
        /// <summary>
        /// IPv4アドレス(第1オクテットが最下位バイト)の確認。
        /// 0.0.0.0 は nAllowZero が0なら不可。nCheckHost が0でなければ、ホスト部が全0(.0)と
        /// 全1(.255)を不可とする。サブネットマスク0は 255.255.255.0 として扱う。
        /// </summary>
        public static int IpValid(int nIpAddr, int nSubnetMask, int nAllowZero, int nCheckHost)
        {
            if (0 == nIpAddr)
            {
                return (0 != nAllowZero) ? 0 : 2002;
            }
            if (0 != nCheckHost)
            {
                int nMask = (0 == nSubnetMask) ? 0x00FFFFFF : nSubnetMask;
                int nHost = nIpAddr & ~nMask;
                if (0 == nHost || ~nMask == nHost)
                {
                    return 2002;
                }
            }
            return 0;
        }
    }
}
