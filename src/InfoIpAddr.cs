/*
 * Holds a device's network address settings as plain read-write properties with no checks on their
 * values. A copy constructor gives a new instance whose MAC bytes are separate from the source's.
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// IPアドレス設定情報 (アドレスは第1オクテットが最下位バイトのint値)
    /// </summary>
    public class InfoIpAddr
    {
        /// <summary>
        /// Six zero bytes from the default constructor; it can still be null if a caller sets it so
        /// or copies a source whose MAC is null.
        /// </summary>
        private byte[] m_pMacAddr;
        private int m_nIpAddr;
        private int m_nSubnetIpAddr;
        private int m_nGatewayIpAddr;
        private int m_nHttpPortNo;
        private bool m_bEnableDhcp;
        private bool m_bEnableIPv6;
        private string m_strIPv6Address;
        private bool m_bIPv6SetupAuto;

        public byte[] MacAddr { get { return m_pMacAddr; } set { m_pMacAddr = value; } }
        public int IpAddr { get { return m_nIpAddr; } set { m_nIpAddr = value; } }
        public int SubnetIpAddr { get { return m_nSubnetIpAddr; } set { m_nSubnetIpAddr = value; } }
        public int GatewayIpAddr { get { return m_nGatewayIpAddr; } set { m_nGatewayIpAddr = value; } }
        public int HttpPortNo { get { return m_nHttpPortNo; } set { m_nHttpPortNo = value; } }
        public bool EnableDhcp { get { return m_bEnableDhcp; } set { m_bEnableDhcp = value; } }
        public bool EnableIPv6 { get { return m_bEnableIPv6; } set { m_bEnableIPv6 = value; } }
        public string IPv6Address { get { return m_strIPv6Address; } set { m_strIPv6Address = value; } }
        public bool IPv6SetupAuto { get { return m_bIPv6SetupAuto; } set { m_bIPv6SetupAuto = value; } }

        public InfoIpAddr()
        {
            m_pMacAddr = new byte[6];
            // Only the IPv6 address gets a non-null start value; the int and bool settings start
            // at zero and false.
            m_strIPv6Address = String.Empty;
        }

        public InfoIpAddr(InfoIpAddr src)
        {
            // Cloning keeps later edits to either instance's MAC bytes from showing in the other,
            // and a null MAC stays null instead of throwing.
            m_pMacAddr = (null == src.m_pMacAddr) ? null : (byte[])src.m_pMacAddr.Clone();
            m_nIpAddr = src.m_nIpAddr;
            m_nSubnetIpAddr = src.m_nSubnetIpAddr;
            m_nGatewayIpAddr = src.m_nGatewayIpAddr;
            m_nHttpPortNo = src.m_nHttpPortNo;
            m_bEnableDhcp = src.m_bEnableDhcp;
            m_bEnableIPv6 = src.m_bEnableIPv6;
            // Sharing the string reference is enough, since a string cannot be changed in place.
            m_strIPv6Address = src.m_strIPv6Address;
            m_bIPv6SetupAuto = src.m_bIPv6SetupAuto;
        }
    }
}
