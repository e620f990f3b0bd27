/*
 * Supplies a reply reader for the ProtocolFtpExt client. It reads socket data in buffer-sized
 * blocks until a short block arrives, then keeps only the first CR-separated line as the current
 * reply, and stores the remaining lines in m_sRest. The constructors add nothing and pass their
 * arguments straight to the base.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class ProtocolFtpExtHD300 : ProtocolFtpExt
    {
        public ProtocolFtpExtHD300(long nIPAddr, int nFtpPortNo, string strUser, string strPass)
            : base(nIPAddr, nFtpPortNo, strUser, strPass)
        {
        }

        public ProtocolFtpExtHD300(long nIPAddr, string strUser, string strPass)
            : base(nIPAddr, strUser, strPass)
        {
        }

        public ProtocolFtpExtHD300(int nIPAddr, int nFtpPortNo, string strUser, string strPass)
            : base(nIPAddr, nFtpPortNo, strUser, strPass)
        {
        }

        public ProtocolFtpExtHD300(int nIPAddr, string strUser, string strPass)
            : base(nIPAddr, strUser, strPass)
        {
        }

        public ProtocolFtpExtHD300()
            : base()
        {
        }

        /// <summary>
        /// Returns the current reply line, or an empty string on any exception, with its message in
        /// m_strLastOsErr. With bClearMes false, new text is appended to what m_sMes already held.
        /// </summary>
        protected override string ReadLine([MarshalAs(UnmanagedType.U1)] bool bClearMes)
        {
            String[] strArrMes = null;
            m_strLastOsErr = string.Empty;
            // When ProtocolFtpExt.g_dLog is 0, no data is read at all.
            if (0 == ProtocolFtpExt.g_dLog)
            {
                return String.Empty;
            }
            strArrMes = null;
            try
            {
                if (bClearMes)
                {
                    m_sMes = "";
                }
                for (string strDecodeMes = String.Empty; ; )
                {
                    Array.Clear(m_aBuffer, 0, (int)MaxSize.BlockSize);
                    m_iBytes = ReceiveReply();
                    strDecodeMes = ASCII.GetString(m_aBuffer, 0, m_iBytes);
                    m_sMes += strDecodeMes;
                    // A full buffer may mean more data is waiting, so only a shorter read ends the
                    // loop.
                    if (m_iBytes < m_aBuffer.Length)
                    {
                        // Once disconnected, every CR and LF is stripped, so the whole text comes
                        // back as one line.
                        if (!IsConnected)
                        {
                            m_sMes = m_sMes.Replace("\r", "");
                            m_sMes = m_sMes.Replace("\n", "");
                        }
                        Char[] carr = new Char[1];
                        carr[0] = '\r';
                        // Example: 220 Ready\r\n230 OK\r\n splits into 220 Ready, 230 OK and an
                        // empty piece, so m_sMes becomes 220 Ready and m_sRest becomes 230 OK
                        // followed by \r.
                        strArrMes = m_sMes.Split(carr);
                        for (int i = 0; i < strArrMes.Length; i++)
                        {
                            strArrMes[i] = strArrMes[i].Replace("\n", "");
                        }
                        if (0 < strArrMes.Length)
                        {
                            m_sMes = strArrMes[0];
                            // The lines after the first are the next reply, kept for the next read.
                            m_sRest = string.Join("\r", strArrMes, 1, strArrMes.Length - 1);
                        }
                        break;
                    }
                }
            }
            catch (SocketException se)
            {
                m_strLastOsErr = se.Message;
                return String.Empty;
            }
            catch (Exception ioe)
            {
                m_strLastOsErr = ioe.Message;
                return String.Empty;
            }
            return m_sMes;
        }
    }
}
