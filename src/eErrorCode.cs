/*
 * Protocol result codes, with 200 for success and failure codes numbered from 2000.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// プロトコル処理結果コード
    /// </summary>
    public enum eErrorCode
    {
        Success = 200,
        Cancel = 21,                // IPアドレス変更の終了状態(中止)
        Unknown = 2000,
        InternalError = 2001,
        BadParameter = 2002,
        ErrHostName = 2004,
        Timeout = 2005,
        InputOutput = 2006,
        PermitNone = 2007,
        ProtocolNotSupported = 2008,
        ProtocolViolation = 2009,
        ReceiveTimeout = 2010,
    }
}
