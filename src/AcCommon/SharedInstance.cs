/*
 * Process-wide settings held in static fields: the shared log writer, the logging switch, the data
 * folder, the NIC number and the address that lookups and other packets are sent to.
 */
using System;
using System.IO;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// アプリケーション共通の設定
    /// </summary>
    public static class SharedInstance
    {
        // ログ出力先
        private static readonly AppLog m_pAppLog = new AppLog();
        // ログ出力の有無
        private static bool m_bEnableLog = false;
        // 設定ファイルのフォルダ(既定はアプリケーションのフォルダ)
        private static string m_strDataPath = AppDomain.CurrentDomain.BaseDirectory;
        // 使用するNIC番号
        private static int m_nUseNicNo = 0;
        // カメラ検索(LOOKUP)などの送信先アドレス
        private static string m_strBroadcastAddress = "255.255.255.255";

        /// <summary>
        /// A single AppLog instance is shared, so its lock covers every write made through this
        /// property.
        /// </summary>
        public static AppLog AppLog
        {
            get { return m_pAppLog; }
        }

        public static bool EnableLog
        {
            get { return m_bEnableLog; }
            set { m_bEnableLog = value; }
        }

        public static string DataPath
        {
            get { return m_strDataPath; }
            set { m_strDataPath = value; }
        }

        public static string FileNameAdminConsoleConfig
        {
            get { return "AdminConsoleConfig.xml"; }
        }

        public static int UseNicNo
        {
            get { return m_nUseNicNo; }
            set { m_nUseNicNo = value; }
        }

        /// <summary>
        /// SendPacket reads this at each send, so it must be set before a search, as the sample
        /// does with its argument; a value that IPAddress.Parse rejects makes every send return
        /// 2017.
        /// </summary>
        public static string BroadcastAddress
        {
            get { return m_strBroadcastAddress; }
            set { m_strBroadcastAddress = value; }
        }
    }
}
