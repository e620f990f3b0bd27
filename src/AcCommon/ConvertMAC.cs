/*
 * Formats MAC addresses as uppercase two-digit hex bytes joined by a separator, taking the bytes
 * from either a managed array or a raw pointer.
 */
using System;
using System.Text;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// MACアドレスの文字列化 (区切りの既定は'-')
    /// </summary>
    public static class ConvertMAC
    {
        public static string ToString(byte[] pMacAddr)
        {
            return ToString(pMacAddr, "-");
        }

        public static string ToString(byte[] pMacAddr, string strSeparator)
        {
            if (null == pMacAddr)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            // The separator goes only between bytes, so {0x00,0x1A,0x2B} becomes "00-1A-2B"; an
            // empty array gives an empty string.
            for (int i = 0; i < pMacAddr.Length; i++)
            {
                if (0 < i)
                {
                    sb.Append(strSeparator);
                }
                sb.Append(pMacAddr[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static unsafe string ToString(byte* pMacAddr)
        {
            if (null == pMacAddr)
            {
                return string.Empty;
            }
            // Copies exactly six bytes, so the pointer must reach six readable bytes, such as the
            // packet header's MacAddr field.
            byte[] pMac = new byte[6];
            for (int i = 0; i < pMac.Length; i++)
            {
                pMac[i] = pMacAddr[i];
            }
            return ToString(pMac);
        }
    }
}
