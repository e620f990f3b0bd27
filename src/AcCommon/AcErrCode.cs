/*
 * Result codes for console operations: 200 means success, and the 21xx values are failures, with
 * 2110 to 2115 covering telnet steps.
 */
namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// 管理コンソールの処理結果
    /// </summary>
    public enum AcErrCode
    {
        OK = 200,
        NG = 2100,
        ILLEGAL = 2101,
        NG_TIMEOUT = 2102,
        NG_NOTCONNECT = 2103,
        NG_RESPEXIST = 2104,
        NG_TELNET_RETRYOVER = 2110,
        NG_TELNET_LOGIN = 2111,
        NG_TELNET_SENDCMD = 2112,
        NG_TELNET_SENDOPT = 2113,
        NG_TELNET_NORECVDATA = 2114,
        NG_TELNET_RECV = 2115,
    }
}
