/*
 * Holds one directory-listing entry as a read-only pair of a directory-or-file flag and a name,
 * both set only by the constructor, which does not check either value.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// ディレクトリ一覧の1項目
    /// </summary>
    public class FtpResultListDirectory
    {
        private bool m_bIsDirectory;
        private string m_strName;

        /// <summary>
        /// true: ディレクトリ false: ファイル
        /// </summary>
        public bool IsDirectory
        {
            get { return m_bIsDirectory; }
        }

        public string Name
        {
            get { return m_strName; }
        }

        public FtpResultListDirectory(bool bIsDirectory, string strName)
        {
            m_bIsDirectory = bIsDirectory;
            m_strName = strName;
        }
    }
}
