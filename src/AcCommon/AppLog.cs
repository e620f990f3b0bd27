/*
 * Appends timestamped lines to AdminConsole.log in SharedInstance.DataPath; the path is read at
 * each write, so a changed DataPath takes effect at once.
 */
using System;
using System.IO;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// ログファイル出力 (DataPathのフォルダに1行ずつ追記する)
    /// </summary>
    public class AppLog
    {
        private object m_pLock = new object();

        public string FileName
        {
            get { return Path.Combine(SharedInstance.DataPath, "AdminConsole.log"); }
        }

        public void Write(string strText)
        {
            try
            {
                lock (m_pLock)
                {
                    // The lock serializes appends made through this instance, and any I/O
                    // exception is swallowed so logging never aborts the caller.
                    File.AppendAllText(FileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + strText + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // ログが書けなくても処理は続ける
            }
        }
    }
}
