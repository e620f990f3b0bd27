/*
 * Error classes; bad parameter, numbered 1, is the only one.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol.WebProtocol
{
    /// <summary>
    /// エラー分類
    /// </summary>
    public enum eErrClasses
    {
        ErrBadParm = 1,
    }
}
