/*
 * Declares a private delegate type that takes an int result code.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class ThreadParam
    {
        // 終了通知
        delegate void EndThread(int nRet);
    }

}
