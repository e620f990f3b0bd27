/*
 * Exception that carries a numeric result code, with a message built from it, so 2005 gives
 * "telnet error code 2005".
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// TELNET送受信の処理結果コードを持つ例外
    /// </summary>
    public class TelnetException : Exception
    {
        private int m_nErrorCode;

        public int ErrorCode
        {
            get { return m_nErrorCode; }
        }

        public TelnetException(int nErrorCode)
            : base("telnet error code " + nErrorCode)
        {
            m_nErrorCode = nErrorCode;
        }
    }
}
