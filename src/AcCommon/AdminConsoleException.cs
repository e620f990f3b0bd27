/*
 * Exception that carries an integer result code, readable through ErrorCode, with a message built
 * from it, for example "error code 2102".
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// 処理結果コードを持つ例外
    /// </summary>
    public class AdminConsoleException : Exception
    {
        private int m_nErrorCode;

        public int ErrorCode
        {
            get { return m_nErrorCode; }
        }

        public AdminConsoleException(int nErrorCode)
            : base("error code " + nErrorCode)
        {
            m_nErrorCode = nErrorCode;
        }
    }
}
