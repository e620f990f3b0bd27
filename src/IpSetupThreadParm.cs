/*
 * Wraps one ChangeIpInfo request in an object whose ReqChgIpInfo property returns it and can't be
 * reassigned after construction.
 */
using System.Windows.Forms;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class IpSetupThreadParm
    {
        public IpSetupThreadParm(ChangeIpInfo pReqChgIpInf, DetectedDeviceInfoCamera detectedDeviceInfoCamera)
        {
            m_pReqChgIpInfo = pReqChgIpInf;
        }
        public IpSetupThreadParm(ChangeIpInfo pReqChgIpInf)
        {
            m_pReqChgIpInfo = pReqChgIpInf;
        }

        private ChangeIpInfo m_pReqChgIpInfo;

        public ChangeIpInfo ReqChgIpInfo
        {
            get { return m_pReqChgIpInfo; }
        }
    }
}
