/*
 * Holds one adapter as collected by Network.GetNetworkCardInfo: index, description, MAC bytes, and
 * IPv4 address, mask and gateway packed as ints with the first octet in the lowest byte.
 */
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// NIC情報
    /// </summary>
    public class NetworkInterfaceInfo
    {
        private string m_NicName;
        private byte[] m_pMacAddr;
        private int m_nNicNo;
        private int m_nIPv4Address;
        private int m_nSubnetMask;
        private int m_nGatewayAddr;

        public int NicNo
        {
            get { return m_nNicNo; }
        }
        public string NicName
        {
            get { return m_NicName; }
        }
        public int IPv4Address
        {
            get { return m_nIPv4Address; }
        }
        public int SubnetMask
        {
            get { return m_nSubnetMask; }
        }
        public int GatewayAddress
        {
            get { return m_nGatewayAddr; }
        }
        public byte[] MacAddr
        {
            get { return m_pMacAddr; }
        }

        public NetworkInterfaceInfo(int nicNo, string description,byte[] macAddress,int ipV4Address,int subnetMask,int gatewayAddress)
        {
            this.m_nNicNo = nicNo;
            this.m_NicName = description;
            this.m_pMacAddr = macAddress;
            this.m_nIPv4Address = ipV4Address;
            this.m_nSubnetMask = subnetMask;
            this.m_nGatewayAddr = gatewayAddress;
        }
        /// <summary>
        /// Address, mask and gateway stay 0; GetNetworkCardInfo uses this form for an adapter
        /// without an IPv4 unicast address.
        /// </summary>
        public NetworkInterfaceInfo(int nicNo, string description, byte[] macAddress)
        {
            this.m_nNicNo = nicNo;
            this.m_NicName = description;
            this.m_pMacAddr = macAddress;
        }

        /// <summary>
        /// Joins the MAC text from ConvertMAC.ToString, called with "-" as separator, to the
        /// adapter description with a colon.
        /// </summary>
        public override string ToString()
        {
            return ConvertMAC.ToString(m_pMacAddr, "-") + ":" + this.m_NicName;
        }
    }
}
