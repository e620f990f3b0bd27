using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// FTP通信を行うクラスです。
    /// </summary>
    public class ProtocolFtpExt : StdProtocolCommon
    {
        #region LOCAL Enum
        /// <summary>
        /// エニュメレーションMaxSize
        /// </summary>
        protected enum MaxSize : int
        {
            /// <summary>
            /// エニュメレータ
            /// </summary>
            None = 0,
            /// <summary>
            /// バッファサイズ
            /// </summary>
            BlockSize = 512
        }
        #endregion LOCAL Enum

        #region LOCAL Variable
        /// <summary>
        /// 応答読み込みの有効フラグ (0の間はProtocolFtpExtHD300.ReadLineが読み込まない)
        /// </summary>
        public static int g_dLog = 1;
        /// <summary>
        /// 前回の受信で次の応答まで読んだ場合の、次の応答の文字列
        /// </summary>
        protected string m_sRest = string.Empty;
        /// <summary>
        /// STC装置と制御・応答情報にかかる通信を行うSocket
        /// </summary>
        protected Socket m_objClientSocket;
        /// <summary>
        /// データ通信に使用するリスニングポート
        /// </summary>
        private Socket m_pPassiveSocket;
        /// <summary>
        /// メッセージ内容を格納する変数
        /// </summary>
        protected string m_sMes;
        /// <summary>
        /// 一つの通信で送受信したバイト数
        /// </summary>
        protected int m_iBytes;
        /// <summary>
        /// データ通信時に利用するバッファ
        /// </summary>
        protected byte[] m_aBuffer;
        /// <summary>
        /// 文字コードを取得します。
        /// </summary>
        protected Encoding ASCII;

        /// <summary>
        /// Timeouts in milliseconds; Init sets both to 30000 and they are copied onto the control
        /// socket in Connect and onto each data socket in CreateDataSocket, so a change affects
        /// only sockets created afterwards.
        /// </summary>
        private int m_nTimeoutSend;
        private int m_nTimeoutRecv;
        /// <summary>
        /// Port used by the Connect overloads that take no port; Init sets 21 and the constructors
        /// may replace it.
        /// </summary>
        private int m_nFtpPortNo;
        /// <summary>
        /// Init leaves this null, so Connect() with no address from a constructor or Host returns
        /// 2002.
        /// </summary>
        private IPAddress m_IPAddr;
        /// <summary>
        /// Code of the last reply parsed by ReadReply; SendCommand sets it to 0 before sending, so
        /// a reply that cannot be read shows 0 in the log lines.
        /// </summary>
        private int m_iRetValue;
        /// <summary>
        /// Set to true only at the end of a successful Connect and back to false by Cleanup;
        /// GetFileSize, ChangeDirectory, CloseConnection, DownloadFile, UploadFile and
        /// ListDirectory return 2200 while it is false.
        /// </summary>
        private bool m_bLoggedIn;
        /// <summary>
        /// Last reply line as returned by ReadLine, for example "213 1024"; callers parse the text
        /// after the code and copy the line into LastErrText when the server refuses.
        /// </summary>
        private string m_sReply;
        private string m_strUserName;
        private string m_strPassword;
        private bool m_bBinary;
        #endregion LOCAL Variable

        #region Public Property
        /// <summary>
        /// ログイン中であるか
        /// </summary>
        public bool IsConnected
        {
            get { return m_bLoggedIn; }
        }
        /// <summary>
        /// FTPサーバのIPアドレス
        /// </summary>
        public IPAddress Host
        {
            get { return m_IPAddr; }
            set
            {
                // A null address throws before either field changes, so m_IPAddr and m_BaseUri
                // stay in step.
                if (null == value)
                {
                    throw new ArgumentNullException("newHost");
                }
                m_IPAddr = value;
                // The base URI is rebuilt from the address bytes, so it follows each new host.
                m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(value.GetAddressBytes()));
            }
        }
        /// <summary>
        /// FTPサーバのポート番号
        /// </summary>
        public int PortNo
        {
            get { return m_nFtpPortNo; }
            set { m_nFtpPortNo = value; }
        }
        /// <summary>
        /// FTPユーザ名
        /// </summary>
        public string UserName
        {
            get { return m_strUserName; }
            set { m_strUserName = value; }
        }
        /// <summary>
        /// FTPパスワード
        /// </summary>
        public string Password
        {
            get { return m_strPassword; }
            set { m_strPassword = value; }
        }
        /// <summary>
        /// バイナリモードで転送するか
        /// </summary>
        public bool UseBinary
        {
            get { return m_bBinary; }
            set { m_bBinary = value; }
        }
        /// <summary>
        /// 送信タイムアウト(ミリ秒)
        /// </summary>
        public int TimeoutSend
        {
            get { return m_nTimeoutSend; }
            set { m_nTimeoutSend = value; }
        }
        /// <summary>
        /// 受信タイムアウト(ミリ秒)
        /// </summary>
        public int TimeoutRecv
        {
            get { return m_nTimeoutRecv; }
            set { m_nTimeoutRecv = value; }
        }
        /// <summary>
        /// 最後のエラーテキスト
        /// </summary>
        public string LastErrText
        {
            // Most public methods clear this text on entry, and ReadLine clears it before each
            // reply, so after a call it holds only that call's failure text, if any.
            get { return m_strLastOsErr; }
        }
        #endregion Public Property

        #region Public Constructor
        /// <summary>ProtocolFtpExtクラスを、指定したホームアドレスとFTPサーバポートで初期化します。
        /// 新しいインスタンスを作成します。
        /// </summary>
        /// <param name="nIPAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="nFtpPortNo">Port number for the FTP service (as specified by the RFC).  This is normally 21. FTPサーバのポート番号
        /// (RFCで指定されている) 通常21番</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        public ProtocolFtpExt(Int64 nIPAddr, int nFtpPortNo,
            string strUser, string strPass)
        {
            // The flag turns true only after every assignment has succeeded; if Init or the Host
            // setter throws, the finally block disposes the base object before the exception
            // leaves the constructor.
            bool bResult = false;
            try
            {
                Init();

                // The Int64 value goes straight to IPAddress(long); the Host setter builds
                // m_BaseUri, and the next lines build the same URI again.
                Host = new IPAddress(nIPAddr);
                byte[] baIpAddr = Host.GetAddressBytes();
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(baIpAddr)); 

                m_nFtpPortNo = nFtpPortNo;
                m_strUserName = strUser;
                m_strPassword = strPass;

                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        /// <summary>
        /// ProtocolFtpExtクラスを、指定したホームアドレスとパスワードで初期化します。
        /// 新しいインスタンスを作成します。
        /// IPの標準ポートを21で初期化します。
        /// </summary>
        /// <param name="nIPAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        public ProtocolFtpExt(Int64 nIPAddr, string strUser, string strPass)
        {
            bool bResult = false;
            try
            {
                Init();

                Host = new IPAddress(nIPAddr);
                byte[] baIpAddr = Host.GetAddressBytes();
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(baIpAddr));

                // The URI carries no explicit port, so Uri.Port gives the ftp scheme's default,
                // 21, the same value Init already stored.
                m_nFtpPortNo = this.m_BaseUri.Port;
                m_strUserName = strUser;
                m_strPassword = strPass;

                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }

        /// <summary>ProtocolFtpExtクラスを、指定したホームアドレスとFTPサーバポートで初期化します。
        /// 新しいインスタンスを作成します。
        /// </summary>
        /// <param name="nIPAddr">ホームアドレス</param>
        /// <param name="nFtpPortNo">FTPサーバポート</param>
        /// <param name="strUser">FTPユーザ名</param>
        /// <param name="strPass">FTPパスワード</param>
        public ProtocolFtpExt(Int32 nIPAddr, int nFtpPortNo,
            string strUser, string strPass)
        {
            bool bResult = false;
            try
            {
                Init();

                // The Int32 form is first turned into address bytes by
                // Network.IntIPv4AddrToByteArry, then handled like the Int64 overloads.
                Host = new IPAddress(Network.IntIPv4AddrToByteArry(nIPAddr));
                byte[] baIpAddr = Host.GetAddressBytes();
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(baIpAddr));

                m_nFtpPortNo = nFtpPortNo;
                m_strUserName = strUser;
                m_strPassword = strPass;
                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        /// <summary>
        /// ProtocolFtpExtクラスを、指定したホームアドレスとパスワードで初期化します。
        /// 新しいインスタンスを作成します。
        /// IPの標準ポートを21で初期化します。
        /// </summary>
        /// <param name="nIPAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        public ProtocolFtpExt(Int32 nIPAddr, string strUser, string strPass)
        {
            bool bResult = false;

            try
            {
                Init();

                Host = new IPAddress(Network.IntIPv4AddrToByteArry(nIPAddr));
                byte[] baIpAddr = Host.GetAddressBytes();
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(baIpAddr));

                m_nFtpPortNo = this.m_BaseUri.Port;
                m_strUserName = strUser;
                m_strPassword = strPass;

                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        /// <summary>ProtocolFtpExtクラスを、指定したホームアドレスとFTPサーバポートで初期化します。
        /// 新しいインスタンスを作成します。
        /// </summary>
        /// <param name="ipAddr">ip address</param>
        /// <param name="nFtpPortNo">FTPサーバポート</param>
        /// <param name="strUser">FTPユーザ名</param>
        /// <param name="strPass">FTPパスワード</param>
        public ProtocolFtpExt(IPAddress ipAddr, int nFtpPortNo,
            string strUser, string strPass)
        {
            bool bResult = false;
            try
            {
                Init();

                // A null ipAddr throws ArgumentNullException in the Host setter, and the finally
                // block then disposes the base object.
                Host = ipAddr;
                // This overload builds the URI text from IPAddress.ToString instead of ConvertIp,
                // replacing the one the Host setter made from the address bytes.
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ipAddr);

                m_nFtpPortNo = nFtpPortNo;
                m_strUserName = strUser;
                m_strPassword = strPass;
                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        /// <summary>
        /// ProtocolFtpExtクラスを、指定したホームアドレスとパスワードで初期化します。
        /// 新しいインスタンスを作成します。
        /// IPの標準ポートを21で初期化します。
        /// </summary>
        /// <param name="ipAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        public ProtocolFtpExt(IPAddress ipAddr,
            string strUser, string strPass)
        {
            bool bResult = false;

            try
            {
                Init();

                Host = ipAddr;
                this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ipAddr);

                // Uri.Port gives 21 here because the ftp URI has no explicit port; the same line
                // also stores the user name.
                m_nFtpPortNo = this.m_BaseUri.Port;            m_strUserName = strUser;
                m_strPassword = strPass;

                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        
        /// <summary>初期化子
        /// 新しいインスタンスを作成します。
        /// </summary>
        public ProtocolFtpExt()
        {
            // Only Init runs, so the address stays null and Connect() returns 2002 until Host is
            // set.
            bool bResult = false;
            try
            {
                Init();
                bResult = true;
            }
            finally
            {
                if (!bResult) base.Dispose(true);
            }
        }
        #endregion Public Constructor

        #region Public IsSuccess
        /// <summary>
        /// 実行結果が成功(応答値200)であるか
        /// </summary>
        /// <param name="nRetCode">実行結果の応答値</param>
        /// <returns>true: 成功 false: 失敗</returns>
        public override bool IsSuccess(int nRetCode)
        {
            // Only exactly 200 counts; methods here map their own positive replies, such as 213,
            // 226 or 250, to 200 before returning.
            if (200 == nRetCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion Public IsSuccess

        #region Public GetFileSize
        /// <summary>指定したファイルのバイト数を取得します。
        /// <para>戻り値 バイト数</para>
        /// </summary>
        /// <param name="sFileName">ファイル名(パス付き)</param>
        /// <param name="lFileSize">(ref)ファイルサイズ</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int GetFileSize(string sFileName, ref int lFileSize)
        {
            //---------------------------
            // 前処理
            //---------------------------
            string strFtpCommand = null;
            m_strLastOsErr = string.Empty;

            //---------------------------
            //ログインしているか判断
            //ログインしていなかったら終了
            //---------------------------
            if (!this.m_bLoggedIn)
            {
                // Nothing is sent without a login, since the control connection is usable only
                // after Connect succeeded.
                return 2200; //"通信していない"
            }

            //---------------------------
            //主処理
            //---------------------------
            try
            {
                // SIZE asks the server for the remote file's byte count; a server that supports it
                // answers 213 followed by the number.
                strFtpCommand = string.Format(null, "SIZE {0:s}", sFileName);

                // SendCommand returns false when the send wrote nothing or no reply of at least
                // three characters came back; m_iRetValue is then 0 and 2209 is returned.
                if (!SendCommand(strFtpCommand))
                {
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    return 2209;
                }

                // The size text starts after the code and its space, so "213 1024" gives
                // Substring(4) = "1024" and lFileSize 1024; it is parsed as long and cast to int.
                // A reply with no number throws inside the try and becomes 2001.
                if (213 == m_iRetValue)
                {
                    //---------------------------
                    // 正常終了
                    //---------------------------
                    lFileSize = (int)long.Parse(m_sReply.Substring(4), null);
                    return 200;
                }
                else
                {
                    //---------------------------
                    // ftpサーバーが正常に処理出来なかった場合
                    //---------------------------
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    m_strLastOsErr = m_sReply;
                    // Any other code, such as 550, is returned as is and its reply text goes to
                    // LastErrText.
                    return m_iRetValue;
                }
            }
            catch (System.Exception ex)
            {
                // An exception, from parsing the size or from the socket, is logged through
                // WriteLog and mapped to 2001.
                WriteLog(this.BaseUri, ex);
                return 2001;
            }
        }
        #endregion Public GetFileSize

        #region Public Connect
        /// <summary>
        /// FTPサーバへ接続する
        /// </summary>
        /// <param name="ipAddr">FTPサーバのIPアドレス。</param>
        /// <param name="nFtpPortNo">FTPサーバのポート番号</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">対象ユーザーのパスワード</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int Connect(IPAddress ipAddr, int nFtpPortNo,
            string strUser, string strPass)
        {
            //---------------------------
            // 前処理
            //---------------------------
            string strFtpCommand;
            int nRc;
            // Null is rejected before any field changes, so this failure leaves the stored host as
            // it was.
            if (ipAddr == null)
            {
                return 2002; //"パラメタ不正"
            }

            m_strLastOsErr = string.Empty;

            //---------------------------
            // メンバへコピー
            //---------------------------
            this.Host = ipAddr;
            // The parameters are stored before connecting, so Connect() and later reconnects reuse
            // them even when the login below fails.
            this.m_nFtpPortNo = nFtpPortNo;
            this.m_strUserName = strUser;
            this.m_strPassword = strPass;
            this.m_BaseUri = new Uri(Uri.UriSchemeFtp + Uri.SchemeDelimiter + ConvertIp.ToString(ipAddr.GetAddressBytes()));

            // Each call creates a fresh IPv4 TCP control socket and gives it the stored timeouts,
            // so later sends and receives on it give up after TimeoutSend and TimeoutRecv
            // milliseconds.
            m_objClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            IPEndPoint tempIPEndpoint = new IPEndPoint(ipAddr, nFtpPortNo);

            m_objClientSocket.SendTimeout = m_nTimeoutSend;
            m_objClientSocket.ReceiveTimeout = m_nTimeoutRecv;

            try
            {
                m_objClientSocket.Connect(tempIPEndpoint);
            }
            catch (System.Exception ex)
            {
                // A refused or timed-out connect closes the socket through Cleanup and returns
                // 2201, with the exception text in LastErrText.
                m_strLastOsErr = "Cannot connect to remote server" + ex.Message;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "Ftp connect.", m_iRetValue, m_strLastOsErr));
                Cleanup();
                return 2201;
            }

            // The server speaks first; its greeting has to be read before any command, or the
            // first command would get the greeting as its reply.
            ReadReply();

            // Only 220 means ready; any other greeting code is returned after the socket has been
            // closed.
            if (220 != m_iRetValue)
            {
                //---------------------------
                // ログインできませんでした
                //---------------------------
                Cleanup();
                m_strLastOsErr = m_sReply;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "Ftp connect.", m_iRetValue, m_strLastOsErr));
                return m_iRetValue;
            }

            //---------------------------
            // ユーザ名送信
            //---------------------------
            strFtpCommand = string.Format(null, "USER {0:s}", strUser);
            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                Cleanup();
                return 2202;
            }

            nRc = m_iRetValue;

            // 331 means the server wants a password and 230 means the user is already logged in
            // without one; any other code, such as 530, ends the attempt and is returned.
            if (331 != nRc && 230 != nRc)
            {
                //---------------------------
                // ログインできませんでした
                //---------------------------
                Cleanup();
                m_strLastOsErr = m_sReply;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                return m_iRetValue;
            }

            //---------------------------
            // パスワード送信
            //---------------------------
            if (230 != nRc)
            {
                // PASS is sent only when USER answered 331.
                strFtpCommand = string.Format(null, "PASS {0:s}", strPass);
                if (!SendCommand(strFtpCommand))
                {
                    // The log shows "PASS ****" in place of the command, so the password text does
                    // not reach the application log.
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "PASS ****", m_iRetValue, m_sReply));
                    Cleanup();
                    return 2203;
                }

                nRc = m_iRetValue;

                // 230 means logged in and 202 means no password was needed; any other code, such
                // as 530, closes the connection and is returned.
                if (230 != nRc && 202 != nRc)
                {
                    //---------------------------
                    // ログインできませんでした
                    //---------------------------
                    Cleanup();
                    m_strLastOsErr = m_sReply;
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "PASS ****", m_iRetValue, m_sReply));
                    return m_iRetValue;
                }
            }

            ChangeDirectory("");

            // The flag is set only here, after every step succeeded; each failing return above
            // goes through Cleanup, which leaves it false.
            m_bLoggedIn = true;
            return 200; //正常終了
        }

        /// <summary>
        /// FTPサーバへ接続する
        /// </summary>
        /// <param name="nIpAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int Connect(Int64 nIpAddr, string strUser, string strPass)
        {
            // This overload reuses the stored port, which is 21 unless a constructor or PortNo
            // changed it.
            return Connect(new IPAddress(nIpAddr), m_nFtpPortNo, strUser, strPass);
        }
        /// <summary>
        /// FTPサーバへ接続する
        /// </summary>
        /// <param name="nIpAddr">Ip address of FTP server.  FTPサーバのIPアドレス</param>
        /// <param name="strUser">User name for the FTP server.  FTPユーザ名</param>
        /// <param name="strPass">Password for the FTP server.  FTPパスワード</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int Connect(Int32 nIpAddr, string strUser, string strPass)
        {
            // The Int32 address is converted to bytes first; the stored port is reused as in the
            // Int64 overload.
            return Connect(new IPAddress(Network.IntIPv4AddrToByteArry(nIpAddr)), m_nFtpPortNo, strUser, strPass);
        }

        /// <summary>
        /// FTP サーバに接続します。
        /// </summary>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int Connect()
        {
            // Uses the values given to a constructor or the properties; with no address set, the
            // main overload returns 2002.
            return Connect(this.m_IPAddr, m_nFtpPortNo, m_strUserName, m_strPassword);
        }
        #endregion Public Connect

        #region Public Disconnect
        /// <summary>
        /// FTPサーバの接続を切断する
        /// </summary>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int Disconnect()
        {
            m_strLastOsErr = string.Empty;
            // When not logged in, CloseConnection returns 2200 and nothing is closed.
            return CloseConnection();
        }
        #endregion Public Disconnect

        #region Public SetBinaryMode
        /// <summary>
        /// ファイル転送時の転送モードを設定します。
        /// </summary>
        /// <param name="bBinaryMode">true: バイナリモード/false: ASCIIモード</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int SetBinaryMode(bool bBinaryMode)
        {
            //---------------------------
            // 前処理
            //---------------------------
            const bool bOK = true;
            string strFtpCommand = null;
            strFtpCommand = string.Empty;
            m_strLastOsErr = string.Empty;

            //---------------------------
            // 主処理
            //---------------------------
            try
            {
                if (bOK == bBinaryMode)
                {
                    strFtpCommand = "TYPE I";
                }
                else
                {
                    strFtpCommand = "TYPE A";
                }

                if (!SendCommand(strFtpCommand))
                {
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    return 2206;
                }

                // Only 200 is accepted; a refusal is returned as its own code with its text in
                // LastErrText.
                if (m_iRetValue != 200)
                {
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    this.m_strLastOsErr = m_sReply;
                    return m_iRetValue;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, such as a socket timeout, an unparsable reply code or a call before
                // Connect when there is no control socket, map to 2206 like a failed send.
                m_strLastOsErr = ex.Message;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_strLastOsErr));
                return 2206;
            }
            //---------------------------
            // 正常終了
            //---------------------------
            return 200;
        }
        #endregion Public SetBinaryMode

        #region Public ChangeDirectory
        /// <summary>
        /// 指定したディレクトリに移動する
        /// </summary>
        /// <param name="strDirName">ディレクトリ名</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int ChangeDirectory(string strDirName)
        {
            //パラメータチェック
            m_strLastOsErr = string.Empty;
            // Null, empty and "." are rejected with 2002 before the login check, so these inputs
            // give 2002 even when not connected.
            if (string.IsNullOrEmpty(strDirName))
            {
                return 2002; //"パラメタ不正"
            }
            if (strDirName.Equals("."))
            {
                return 2002;
            }

            //---------------------------
            // ログインしているか判断
            // ログインしていなかったら対象処理を行わない
            //---------------------------
            if (!m_bLoggedIn)
            {
                return 2200; //"通信していない"
            }

            // The name follows CWD unchanged, so it may be relative to the current remote
            // directory or absolute.
            string strFtpCommand = "CWD " + strDirName;

            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                return 2207;
            }
            // Servers answer a successful CWD with 250; that is mapped to 200, and any other code
            // is returned unchanged.
            if (250 != m_iRetValue)
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                this.m_strLastOsErr = m_sReply;
                return this.m_iRetValue;
            }
            return 200;
        }
        #endregion Public ChangeDirectory

        #region Public CloseConnection
        /// <summary>
        /// FTPコマンドを解放し、TCPコネクションを切断する
        /// </summary>
        /// <returns>プロトコルアダプタの処理結果</returns>
        /// <remarks>切断できなくても終了する
        /// </remarks>
        public int CloseConnection()
        {
            string strFtpCommand;
            this.m_strLastOsErr = string.Empty;

            //---------------------------
            //ログインしているか判断
            //ログインしていなかったら終了
            //---------------------------
            if (!m_bLoggedIn)
            {
                // Without a login nothing is closed; each failing return in Connect has already
                // closed its control socket through Cleanup.
                return 2200; //"通信していない"
            }
            // A data socket still open from an interrupted transfer is closed first, since the
            // session ends with it.
            if (null != m_pPassiveSocket && m_pPassiveSocket.Connected)
            {
                m_pPassiveSocket.Close();
            }
            m_pPassiveSocket = null;
            strFtpCommand = "QUIT";

            // If QUIT gets no reply, the control socket is closed all the same and 2213 returned.
            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                Cleanup();
                return 2213;
            }

            // QUIT's reply code is not checked; any readable reply counts, and Cleanup closes the
            // control socket and clears the login flag.
            Cleanup();
            return 200;
        }
        #endregion Public CloseConnection

        #region Public DownloadFile
        /// <summary>
        /// FTPサーバから戻因、リモートファイルを現在ディレクトリに保存する
        /// </summary>
        /// <para>引数 リモートファイル</para>
        /// <param name="strFileName">リモートファイル名</param>
        /// <param name="strLocalFileName">ローカルに保存するファイル名</param>
        /// <param name="bResume">途中からの再開を行うか　true:有効　false:無効</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int DownloadFile(string strFileName, string strLocalFileName, bool bResume)
        {
            #region Defines of boolean
            bool bOK = true;
            #endregion Defines of boolean

            //---------------------------
            // 前処理
            //---------------------------
            string strFtpCommand = null;
            int nMode;
            int nRc;
            FileStream fs = null;
            int nCmd;

            strFtpCommand = string.Empty;
            m_strLastOsErr = string.Empty;

            //---------------------------
            // 主処理
            //---------------------------
            try
            {
                //---------------------------
                //ログインしているか判断
                //ログインしていなかったら終了
                //---------------------------
                if (!m_bLoggedIn)
                {
                    return 2200;
                }

                if (this.m_bBinary)
                {
                    //---------------------------
                    //バイナリモードに設定
                    //---------------------------
                    nRc = SetBinaryMode(bOK);
                    if (200 != nRc)
                    {
                        return nRc;
                    }
                }

                //---------------------------
                //ローカルファイル有無チェック
                //---------------------------
                if (string.IsNullOrEmpty(strLocalFileName))
                {
                    // With no local name the remote name is used as the local path, relative to
                    // the process's current directory when it has no directory part.
                    strLocalFileName = strFileName; //ローカルファイル名指定なしの時は、リモートファイル名を使用
                }

                // OpenOrCreate keeps an existing file's bytes for resuming; Create truncates it,
                // so a download without resume always starts from an empty file.
                fs = new FileStream(strLocalFileName, bResume ? FileMode.OpenOrCreate : FileMode.Create);

                //---------------------------
                //データソケットのポートを作成
                //---------------------------
                nCmd = 0;

                // PASV has to come before the transfer command, since the server names its data
                // port only in the answer; on failure the local file is closed but kept.
                nRc = CreateDataSocket(ref m_pPassiveSocket);
                if (200 != nRc)
                {
                    fs.Close();
                    return nRc;
                }

                // REST has to come directly before RETR, so it is sent after PASV.
                if (bOK == bResume)
                {
                    // The resume offset is the current local length cast to int; a 1000-byte
                    // partial file sends "REST 1000", and an empty file sends no REST.
                    nCmd = (int)fs.Length;

                    if (nCmd > 0)
                    {
                        strFtpCommand = "REST " + nCmd;
                        if (!SendCommand(strFtpCommand))
                        {
                            AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                            fs.Close();
                            m_pPassiveSocket.Close();
                            RemoveFile(strLocalFileName);
                            return 2208;
                        }
                        // Without a 350 reply the offset is dropped: nCmd goes back to 0 and the
                        // local file is emptied, so the whole file is fetched again.
                        if (350 != m_iRetValue)
                        {
                            nCmd = 0;
                            fs.SetLength(0);
                        }
                        else
                        {
                            // With 350 the stream moves to the offset, so what RETR sends is
                            // written after the 1000 bytes already there; a seek that lands
                            // elsewhere returns 2215.
                            if ((int)fs.Seek(nCmd, System.IO.SeekOrigin.Begin) != nCmd)
                            {
                                fs.Close();
                                m_pPassiveSocket.Close();
                                return 2215;
                            }
                        }
                    }
                }
                strFtpCommand = "RETR " + strFileName;

                if (!SendCommand(strFtpCommand))
                {
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    fs.Close();
                    m_pPassiveSocket.Close();
                    // Failures before data flows delete the local file, including any partial
                    // bytes kept for resuming.
                    RemoveFile(strLocalFileName);
                    return 2208;
                }

                nMode = m_iRetValue;

                // 150 (opening a data connection) and 125 (connection already open) both mean data
                // will follow; other codes delete the local file and are returned.
                if (150 != nMode && 125 != nMode)
                {
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                    fs.Close();
                    m_pPassiveSocket.Close();
                    RemoveFile(strLocalFileName);
                    m_strLastOsErr = m_sReply;
                    return m_iRetValue;
                }

                while (true)
                {
                    // Each pass receives up to 512 bytes into the shared buffer and writes exactly
                    // the count received to the file, so a zero-byte receive writes nothing.
                    Array.Clear(m_aBuffer, 0, (int)MaxSize.BlockSize);
                    m_iBytes = m_pPassiveSocket.Receive(m_aBuffer, m_aBuffer.Length, SocketFlags.None);

                    fs.Write(m_aBuffer, 0, m_iBytes);
                    // A zero-byte receive means the server has closed the data connection after
                    // the last byte; CloseDataSocket then reads the 226 or 250 completion reply,
                    // and any other code is returned.
                    if (m_iBytes <= 0)
                    {
                        fs.Close();
                        nRc = CloseDataSocket(m_pPassiveSocket);
                        if (200 != nRc)
                        {
                            return nRc;
                        }
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, such as a receive timeout or a disk error, close the local file and
                // return 2001; the partial file stays in place.
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, ex.ToString()));
                if (null != fs)
                {
                    fs.Close();
                }
                return 2001;
            }

            //---------------------------
            // 正常終了
            //---------------------------
            return 200;
        }

        /// <summary>
        /// FTPサーバから戻因、リモートファイルを現在ディレクトリに保存する
        /// </summary>
        /// <para>引数 リモートファイル</para>
        /// <param name="strFileName">リモートファイル名</param>
        /// <param name="strLocalFileName">ローカルに保存するファイル名</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int DownloadFile(string strFileName, string strLocalFileName)
        {
            return DownloadFile(strFileName, strLocalFileName, false);
        }
        /// <summary>
        /// FTPサーバから戻因、リモートファイルを現在ディレクトリに保存する
        /// </summary>
        /// <para>引数 リモートファイル</para>
        /// <param name="strFileName">リモートファイル名</param>
        /// <param name="bResume">途中からの再開を行うか　true:有効　false:無効</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int DownloadFile(string strFileName, bool bResume)
        {
            // The remote name doubles as the local path, so the file is stored under the same
            // relative path locally.
            return DownloadFile(strFileName, strFileName, bResume);
        }
        /// <summary>
        /// FTPサーバから戻因、リモートファイルを現在ディレクトリに保存する
        /// </summary>
        /// <para>引数 リモートファイル</para>
        /// <param name="strFileName">リモートファイル名</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int DownloadFile(string strFileName)
        {
            return DownloadFile(strFileName, strFileName, false);
        }
        #endregion Public DownloadFile

        #region Public UploadFile
        /// <summary>
        /// ファイルをFTPサーバにアップロードする
        /// </summary>
        /// <param name="strPcFileName">アップロードするファイルのファイル名 フルパス</param>
        /// <param name="bResume">途中からの再開を行うか　true:有効　false:無効</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int UploadFile(string strPcFileName, bool bResume)
        {
            // The remote name is the local path's last part without its directory, so a local path
            // ending in a.bin uploads as a.bin.
            return UploadFile(strPcFileName, Path.GetFileName(strPcFileName), bResume);
        }
        /// <summary>
        /// ファイルをFTPサーバにアップロードする
        /// </summary>
        /// <param name="strPcFileName">アップロードするファイルのファイル名 フルパス</param>
        /// <param name="strFtpFileName">FTPサーバ上のファイル名</param>
        /// <param name="bResume">途中からの再開を行うか　true:有効　false:無効</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int UploadFile(string strPcFileName, string strFtpFileName, bool bResume)
        {
            //---------------------------
            // 前処理
            //---------------------------
            int nRc;
            string strFtpCommand = null;
            int nMode;
            int nResumePos = 0;
            FileStream fsUpload = null;
            int nBytes;

            strFtpCommand = string.Empty;
            m_strLastOsErr = string.Empty;

            //---------------------------
            // 主処理
            //---------------------------
            //---------------------------
            //ログインしているか判断
            //ログインしていなかったら終了
            //---------------------------
            if (!m_bLoggedIn)
            {
                return 2200;
            }
            //---------------------------
            //対象ファイルが有るか確認
            //---------------------------
            if (!File.Exists(strPcFileName))
            {
                // A missing local file returns 2038 before any command is sent.
                return 2038;
            }
            //---------------------------
            //ユーザーデーターポートを割り当てます
            //---------------------------
            nRc = CreateDataSocket(ref m_pPassiveSocket);

            // Here the data connection is opened before TYPE, the reverse of DownloadFile; each
            // later failure closes it through CloseDataSocket.
            if (200 != nRc)
            {
                return nRc;
            }
            //---------------------------
            //バイナリモードに設定
            //---------------------------
            if (m_bBinary)
            {
                nRc = SetBinaryMode(true);
                if (200 != nRc)
                {
                    CloseDataSocket(m_pPassiveSocket);
                    return nRc;
                }
            }
            //---------------------------
            //レジュームモードの処理
            //---------------------------
            nResumePos = 0;
            if (bResume)
            {
                try
                {
                    // The resume offset is the remote file's current size, taken with SIZE; any
                    // result other than 200 aborts the upload with that code instead of starting
                    // from zero.
                    nRc = GetFileSize(strFtpFileName, ref nResumePos);
                    if (200 != nRc)      //※戻因エラー時は、異常終了しておく
                    {
                        CloseDataSocket(m_pPassiveSocket);
                        return nRc;
                    }
                }
                catch (System.Exception ex)
                {
                    m_strLastOsErr = ex.Message;
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "", m_iRetValue, m_strLastOsErr));
                    CloseDataSocket(m_pPassiveSocket);
                    return 2214;
                }
                // A remote size of 2048 sends "REST 2048"; without a 350 reply the offset falls
                // back to 0 and the whole file is sent.
                if (nResumePos > 0)
                {
                    strFtpCommand = string.Format(null, "REST {0:d}", nResumePos);

                    if (!SendCommand(strFtpCommand))
                    {
                        AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                        CloseDataSocket(m_pPassiveSocket);
                        return 2208;
                    }

                    if (350 != m_iRetValue)
                    {
                        nResumePos = 0;
                    }
                }
            }
            //---------------------------
            //アップロードいたします
            //---------------------------
            strFtpCommand = string.Format(null, "STOR {0:s}", strFtpFileName);

            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                CloseDataSocket(m_pPassiveSocket);
                return 2211;
            }

            nMode = m_iRetValue;

            // Only 125 or 150 mean the server is ready to take data on the passive connection.
            if (125 != nMode && 150 != nMode)
            {
                m_strLastOsErr = m_sReply;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                CloseDataSocket(m_pPassiveSocket);
                return m_iRetValue;
            }

            // The local file is opened only after STOR is accepted and is moved to the resume
            // offset, so only the missing tail is sent: a 5000-byte file with offset 2048 sends
            // 2952 bytes as five 512-byte blocks and one of 392.
            fsUpload = new FileStream(strPcFileName, FileMode.Open);
            if (0 != nResumePos)
            {
                fsUpload.Seek(nResumePos, System.IO.SeekOrigin.Begin);
            }
            try
            {
                nBytes = fsUpload.Read(m_aBuffer, 0, m_aBuffer.Length);
                m_iBytes = nBytes;
                // Only the count just read is sent each time; an empty file, or an offset at the
                // end, sends nothing.
                if (nBytes > 0)
                {
                    do
                    {
                        m_pPassiveSocket.Send(m_aBuffer, m_iBytes, SocketFlags.None);
                        m_iBytes = fsUpload.Read(m_aBuffer, 0, m_aBuffer.Length);
                    }
                    while (m_iBytes > 0);
                }
            }
            catch (System.Exception e)
            {
                // A failed send or read: the file and the data connection are released.
                m_strLastOsErr = e.Message;
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_strLastOsErr));
                fsUpload.Close();
                m_pPassiveSocket.Close();
                return 2001;
            }

            fsUpload.Close();
            // Closing the data connection tells the server the file has ended; CloseDataSocket
            // then reads its 226 or 250 reply.
            nRc = CloseDataSocket(m_pPassiveSocket);

            if (200 != nRc)
            {
                return nRc;
            }
            //---------------------------
            // 正常終了
            //---------------------------
            return 200;
        }
        /// <summary>
        /// ファイルをFTPサーバにアップロードする
        /// </summary>
        /// <param name="strPcFileName">アップロードするファイルのファイル名 フルパス</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int UploadFile(string strPcFileName)
        {
            //ファイル名だけ取りだしてアップロードへ渡す
            string strFtpFileName = Path.GetFileName(strPcFileName);
            return UploadFile(strPcFileName, strFtpFileName, false);
        }
        /// <summary>
        /// ファイルをFTPサーバにアップロードする
        /// </summary>
        /// <param name="strPcFileName">アップロードするファイルのファイル名 フルパス</param>
        /// <param name="strFtpFileName">FTPサーバ上のファイル名</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int UploadFile(string strPcFileName, string strFtpFileName)
        {
            return UploadFile(strPcFileName, strFtpFileName, false);
        }
        #endregion Public UploadFile

        #region Public ListDirectory
        /// <summary>
        /// 指定したディレクトリ内の情報を取得する
        /// </summary>
        /// <param name="strPath">ディレクトリ名</param>
        /// <param name="destList">検索結果</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int ListDirectory(string strPath, ref List<FtpResultListDirectory> destList)
        {
            //---------------------------
            // 前処理
            //---------------------------
            if (!m_bLoggedIn)
            {
                return 2200;
            }
            int nRc = 0;
            // LIST output is text, so TYPE A is sent first; the type stays ASCII after this call,
            // and later transfers switch back only when UseBinary is true.
            nRc = SetBinaryMode(false);
            if (200 != nRc)
            {
                return nRc;
            }
            // A refused or failed PASV returns its code before LIST is sent.
            nRc = CreateDataSocket(ref m_pPassiveSocket);
            if (200 != nRc)
            {
                return nRc;
            }

            if (null == strPath)
            {
                // Null lists the current directory, sent as "LIST .".
                strPath = ".";
            }
            string strFtpCommand = string.Format(null, "LIST {0:s}", strPath);

            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                m_pPassiveSocket.Close();
                return 2212;
            }

            int nMode = m_iRetValue;
            // A refusal closes the data socket and returns the server's code, with its text in
            // LastErrText.
            if ((125 != nMode) && (150 != nMode))
            {
                m_strLastOsErr = m_sReply;
                m_pPassiveSocket.Close();
                return nMode;
            }

            //---------------------------
            // 主処理
            //---------------------------
            m_sMes = "";
            int nBytes;

            // The listing is gathered until the server closes the data connection and a receive
            // returns 0; a receive timeout is not caught here and reaches the caller.
            do
            {
                Array.Clear(m_aBuffer, 0, (int)MaxSize.BlockSize);
                nBytes = m_pPassiveSocket.Receive(m_aBuffer, m_aBuffer.Length, SocketFlags.None);

                m_sMes = m_sMes + ASCII.GetString(m_aBuffer, 0, nBytes);
            } while (nBytes > 0);

            char[] szSeparators = { '\r' };

            // Splitting on CR and then dropping LF turns "a\r\nb\r\n" into "a", "b" and a final
            // empty piece; the empty piece gives an empty name and adds no entry.
            string[] arrMessage = m_sMes.Split(szSeparators);
            destList = new List<FtpResultListDirectory>();
            string strName = string.Empty;
            int nSize = arrMessage.Length;
            bool bIsPath = false;

            for (int i = 0; i < nSize; i++)
            {
                arrMessage[i] = arrMessage[i].Replace("\r", "");
                arrMessage[i] = arrMessage[i].Replace("\n", "");
                //---------------------------
                // 文頭にtotalが付く場合は、余分なものなので取り除く
                //---------------------------
                if (0 != arrMessage[i].IndexOf("total"))
                {
                    // Each remaining line yields one name and sets bIsPath for directories and
                    // links.
                    strName = GetFolderOrFileName(arrMessage[i], ref bIsPath);
                    // Unless the path is ".", a name equal to the requested path is dropped; the
                    // comparison is between the line's name and the whole path text.
                    if (strPath != ".")
                    {
                        if (strName == strPath)
                        {
                            continue;
                        }
                    }
                    // Spaces are removed, and an empty result, as from a blank or short line, adds
                    // no entry.
                    strName = strName.Replace(" ", "");
                    if (0 != strName.Length)
                    {
                        destList.Add(new FtpResultListDirectory(bIsPath, strName));
                    }
                }
            }

            //---------------------------
            // 後処理
            //---------------------------
            nRc = CloseDataSocket(m_pPassiveSocket);
            // CloseDataSocket expects 226 or 250; destList keeps the entries found even when this
            // returns another code.
            if (200 != nRc)
            {
                return nRc;
            }

            return 200;
        }
        /// <summary>
        /// 現在のディレクトリ内の情報を取得する
        /// </summary>
        /// <param name="destList">検索結果</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        public int ListDirectory(ref List<FtpResultListDirectory> destList)
        {
            return ListDirectory(".", ref destList);
        }
        #endregion Public ListDirectory

        #region Private Method
        /// <summary>
        /// サーバから一行分読み込む
        /// </summary>
        /// <param name="bClearMes">メッセージエリアクリアフラグ
        /// <para>true: メッセージエリアをクリアする</para>
        /// <para>false:メッセージエリアをクリアしない</para>
        /// </param>
        /// <returns>サーバからの応答データ</returns>
        protected virtual string ReadLine(bool bClearMes)
        {
            string[] arrMessage = null;
            string strData = null;
            int nBufCounter, nBufSize;
            char[] szSeparators;
            int nSize;

            m_strLastOsErr = string.Empty;

            // When Module1.ft equals IntPtr.Zero nothing is read and an empty string comes back,
            // which ReadReply treats as a failed reply.
            if (IntPtr.Zero == Module1.ft)
            {
                return string.Empty;
            }

            arrMessage = null;
            try
            {
                // ReadReply clears m_sMes itself and passes false; the nested call for multi-line
                // replies passes true.
                if (bClearMes)
                {
                    m_sMes = "";
                }
                strData = string.Empty;

                while (true)
                {
                    Array.Clear(m_aBuffer, 0, (int)MaxSize.BlockSize);
                    nBufSize = ReceiveReply();
                    m_iBytes = nBufSize;
                    // Bytes are decoded as ASCII and appended, so a reply that arrives over
                    // several receives is joined before parsing.
                    strData = ASCII.GetString(m_aBuffer, 0, nBufSize);
                    m_sMes = m_sMes + strData;
                    //---------------------------
                    //データ終了確認
                    //---------------------------
                    if (m_iBytes < m_aBuffer.Length)
                    {
                        // A receive shorter than the 512-byte buffer ends the reply; exactly 512
                        // bytes means more may follow, so the loop reads again, and a zero-byte
                        // receive also ends it with the text gathered so far.
                        szSeparators = new char[] { '\r' };
                        arrMessage = m_sMes.Split(szSeparators);
                        nSize = arrMessage.Length;
                        for (nBufCounter = 0; nBufCounter < nSize; nBufCounter++)
                        {
                            // Splitting on CR and deleting LF leaves one piece per line, plus an
                            // empty last piece when the text ends with CRLF.
                            arrMessage[nBufCounter] = arrMessage[nBufCounter].Replace("\n", "");
                        }
                        if (nSize > 2)
                        {
                            // The first "nnn text" line ends the reply, and the lines after it
                            // are the next reply, kept in m_sRest for the next read. For example,
                            // "220-a\r\n220 ok\r\n" gives "220 ok", and "150 a\r\n226 ok\r\n"
                            // gives "150 a" and keeps "226 ok". Without such a line the
                            // second-to-last piece is used. "220 Ready\r\n" gives two pieces, so
                            // index 0 is used instead.
                            int nEnd = Array.FindIndex(arrMessage, line => System.Text.RegularExpressions.Regex.IsMatch(line, "^[0-9]{3} "));
                            if (0 > nEnd)
                            {
                                nEnd = arrMessage.Length - 2;
                            }
                            m_sMes = arrMessage[nEnd];
                            m_sRest = string.Join("\r\n", arrMessage, nEnd + 1, nSize - nEnd - 1);
                        }
                        else
                        {
                            m_sMes = arrMessage[0];
                        }
                        // A fourth character other than a space marks a multi-line reply such as
                        // "220-..." whose final line is still to come, so the read is repeated
                        // with a cleared m_sMes; the nested call overwrites m_sMes, and the outer
                        // return passes that final line on.
                        if (4 <= m_sMes.Length)
                        {
                            if (!m_sMes.Substring(3, 1).Equals(" "))
                            {
                                ReadLine(true);  //複数行データの場合は　再receive
                            }
                        }
                        return m_sMes;
                    }
                }
            }
            catch (System.Net.Sockets.SocketException exSocket)
            {
                // Socket errors, including a receive timeout, give an empty string and the error
                // text in LastErrText, which ReadReply turns into false.
                m_strLastOsErr = exSocket.Message;
                return string.Empty;
            }
            catch (System.Exception retEx)
            {
                m_strLastOsErr = retEx.Message;
                return string.Empty;
            }
        }
        #endregion Private Method

        #region LOCAL FUNCTION
        /// <summary>
        /// 初期化子の原型
        /// </summary>
        private void Init()
        {
            // The 512-byte buffer sets the unit of every control receive, data receive and file
            // read in this class.
            m_aBuffer = new byte[(int)MaxSize.BlockSize];
            m_IPAddr = null;
            ASCII = Encoding.ASCII;
            // Defaults: port 21, 30-second timeouts, binary transfers, empty credentials and the
            // login flag off.
            m_nFtpPortNo = 21;
            m_bLoggedIn = false;
            m_nTimeoutSend = 30000;
            m_nTimeoutRecv = 30000;
            m_bBinary = true;
            m_strLastOsErr = string.Empty;
            m_strUserName = string.Empty;
            m_strPassword = string.Empty;
        }
        /// <summary>
        /// 応答メッセージの読み込み
        /// </summary>
        /// <returns>戻因、成功したならば true
        ///             、失敗したならば   false
        ///</returns>
        private bool ReadReply()
        {
            // m_sMes is cleared here rather than in ReadLine, so the reply text starts empty.
            m_sMes = "";
            string strRet = ReadLine(false);

            m_sReply = strRet;
            if (null == strRet)
            {
                return false;
            }
            // Fewer than three characters, including the empty string ReadLine returns on error,
            // is a failed read and leaves m_iRetValue as the caller set it.
            if (3 > m_sReply.Length)
            {
                return false;
            }
            // The code is the first three characters, so "227 Entering Passive Mode" gives 227;
            // non-digits there make int.Parse throw FormatException to the caller.
            m_iRetValue = int.Parse(m_sReply.Substring(0, 3), null);
            return true;
        }
        /// <summary>
        /// 前回の受信で残った応答があればそれを、なければ制御ソケットから受信してm_aBufferに入れる
        /// </summary>
        /// <returns>バイト数</returns>
        protected int ReceiveReply()
        {
            // Text held back by ReadLine is served first as if it had just arrived, so a second
            // reply that came in the same packet is not lost; the socket is read only when nothing
            // is pending.
            if (0 < m_sRest.Length)
            {
                int nBytes = ASCII.GetBytes(m_sRest, 0, m_sRest.Length, m_aBuffer, 0);
                m_sRest = string.Empty;
                return nBytes;
            }
            return m_objClientSocket.Receive(m_aBuffer, m_aBuffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// ソケット接続を閉じる。
        /// </summary>
        private void Cleanup()
        {
            // Errors while closing are swallowed so that callers on a failure path can still
            // return their own code.
            try
            {
                if (null != m_objClientSocket)
                {
                    m_objClientSocket.Close();
                }
                m_objClientSocket = null;
                m_bLoggedIn = false;
                // Pending reply text belongs to the closed session, so it is dropped rather than
                // read as the next connection's greeting.
                m_sRest = string.Empty;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// コマンドの送信
        /// </summary>
        /// <param name="strCommand">実行するコマンド</param>
        /// <returns>戻因、成功したならば true
        ///             、失敗したならば   false
        ///</returns>
        private bool SendCommand(string strCommand)
        {
            Byte[] cmdBytes;
            m_iRetValue = 0;
            // FTP commands end with CRLF; the text is encoded as ASCII.
            strCommand = strCommand + "\r\n";
            cmdBytes = ASCII.GetBytes(strCommand);
            // A send that wrote no bytes fails without reading; otherwise the reply is read at
            // once, so each command is paired with the reply that follows it.
            int nBytes = m_objClientSocket.Send(cmdBytes, cmdBytes.Length, SocketFlags.None);
            if (0 >= nBytes)
            {
                return false;
            }
            else
            {
                return ReadReply();
            }
        }
        /// <summary>
        /// データーソケットの作成
        /// </summary>
        /// <param name="socket">データにポートを設定した、ソケット</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        private int CreateDataSocket(ref Socket socket)
        {
            int nPasvPort = 0;
            #region 初期化子
            int[] pasv = new int[6];
            #endregion
            string strFtpCommand = "PASV";

            if (!SendCommand(strFtpCommand))
            {
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                return 2204;
            }

            // 227 is the passive-mode answer; any other code is returned to the caller with its
            // text in LastErrText.
            if (227 != m_iRetValue)
            {
                //---------------------------
                // 処理に失敗したとき
                //---------------------------
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_sReply));
                m_strLastOsErr = m_sReply;
                return m_iRetValue;
            }

            //---------------------------
            // IPアドレスとポート番号を取り出す
            //---------------------------
            int nResLeft = m_sReply.IndexOf("(");
            int nResRight = m_sReply.IndexOf(")");
            string szIPData;
            // The numbers are expected between parentheses, as in "227 Entering Passive Mode
            // (10,0,0,5,19,137)"; a reply with no "(" or no ")" after it returns 2205.
            if ((0 > nResLeft) || (nResRight < nResLeft))
            {
                m_strLastOsErr = "Malformed PASV reply: " + m_sReply;
                return 2205;
            }

            // Only the text inside the parentheses is parsed, here "10,0,0,5,19,137".
            szIPData = m_sReply.Substring(nResLeft + 1, nResRight - nResLeft - 1);
            int nLen = szIPData.Length;
            int i = 0;                       //コネクションカウンタ
            System.Text.StringBuilder dwData = new System.Text.StringBuilder();
            // Digits are collected until a comma or the last character, and each finished number
            // goes into pasv in order; any other character, including a space, returns 2205.
            for (int j = 0; (nLen - 1 != 0); j++)
            {
                if (i > 6)
                {
                    break;
                }
                if (j >= nLen)
                {
                    break;
                }

                char szOneChar = char.Parse(szIPData.Substring(j, 1));
                //---------------------------
                // ASCII変換
                //---------------------------
                if (char.IsDigit(szOneChar))
                {
                    dwData.Append(szOneChar);
                }
                else if (szOneChar != ',')
                {
                    m_strLastOsErr = "Malformed PASV reply: " + m_sReply;
                    AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_strLastOsErr));
                    return 2205;
                }

                //---------------------------
                // 解析終了
                //---------------------------
                if ((szOneChar == ',') || (j + 1 == nLen))
                {
                    try
                    {
                        // An empty number, as from ",,", makes Int32.Parse throw, and a seventh
                        // number makes pasv[6] throw; both end in 2205.
                        pasv[i] = Int32.Parse(dwData.ToString(), null);
                        i++;
                        dwData = new System.Text.StringBuilder();
                    }
                    catch (System.Exception ex)
                    {
                        m_strLastOsErr = string.Concat("Malformed PASV reply: ", m_sReply, "errTxt:", ex.Message);
                        AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, strFtpCommand, m_iRetValue, m_strLastOsErr));
                        return 2205;
                    }
                }

                // ポートを求める(Port = x4*256 + x5
                nPasvPort = pasv[4] * 256 + pasv[5];
            }
            // The port comes from the last two numbers, recomputed after each character:
            // (10,0,0,5,19,137) gives 19*256+137 = 5001. The four address numbers are parsed but
            // the endpoint uses the control socket's address.
            Socket data_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // データ接続は制御接続と同じサーバのアドレスへ行う
            IPEndPoint controlEndPoint = (IPEndPoint)m_objClientSocket.RemoteEndPoint;

            IPEndPoint tempIPEndpoint = new IPEndPoint(controlEndPoint.Address, nPasvPort);

            // The data socket gets the same timeouts as the control socket, so a stalled transfer
            // ends in a SocketException after TimeoutRecv milliseconds.
            data_socket.SendTimeout = m_nTimeoutSend;
            data_socket.ReceiveTimeout = m_nTimeoutRecv;

            try
            {
                data_socket.Connect(tempIPEndpoint);
            }
            catch (System.Exception ex)
            {
                // A failed connect closes the new socket and returns 2201, the same code Connect
                // uses for the control connection.
                m_strLastOsErr = "Cannot connect to remote server. .NET Err Text:" + ex.Message;
                data_socket.Close();
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "Cmd:{0:s} FtpStateCode:{1:d} ErrText:{2:s}", "Ftp connect.", m_iRetValue, m_strLastOsErr));
                return 2201;
            }
            // The ref parameter receives the socket only on success; on every failure above it
            // keeps its previous value.
            socket = data_socket;
            return 200;
        }
        /// <summary>
        /// データーソケットを閉じる。
        /// </summary>
        /// <param name="socket">閉じるソケット</param>
        /// <returns>プロトコルアダプタの処理結果</returns>
        private int CloseDataSocket(Socket socket)
        {
            // The socket handled here is the m_pPassiveSocket field, which each caller also passes
            // as the argument; with no socket, or one no longer connected, nothing is closed, no
            // reply is read and the result is 200.
            if (null == this.m_pPassiveSocket)
            {
                return 200;
            }
            if (!m_pPassiveSocket.Connected)
            {
                this.m_pPassiveSocket = null;
                return 200;
            }
            try
            {
                m_pPassiveSocket.Close();
            }
            catch (System.Exception e)
            {
                m_strLastOsErr = e.ToString();
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "Close pasv socket.", -1, m_strLastOsErr));
                this.m_pPassiveSocket = null;
                return 2216;
            }

            // The server sends its transfer-complete reply once the data connection has ended, so
            // the reply is read only after the close.
            ReadReply();

            //---------------------------
            // 正常終了
            //---------------------------
            if ((226 != m_iRetValue) && (250 != m_iRetValue))
            {
                // 226 (closing data connection) and 250 (file action done) count as success; any
                // other code is logged and returned.
                AcCommon.SharedInstance.AppLog.Write(string.Format(null, "IP: {0:s} Cmd:{1:s} FtpStateCode:{2:d} ErrText:{3:s}", this.HostAddress, "Close pasv socket.", m_iRetValue, m_sReply));
                m_strLastOsErr = m_sReply;
                return this.m_iRetValue;
            }
            return 200;
        }
        /// <summary>
        /// 指定したファイルを削除する。
        /// </summary>
        /// <param name="strPathFileName">削除するファイル名.パスを含む</param>
        private static void RemoveFile(string strPathFileName)
        {
            try
            {
                // A missing or locked file is ignored, since callers are already returning a
                // failure code of their own.
                File.Delete(strPathFileName);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// ディレクトリ名またはファイル名を取りだす</summary>
        /// <param name="strName">dir -l の取りだし</param>
        /// <param name="bPath">(ref)true:ディレクトリ名</param>
        /// <returns>ディレクトリ名の取りだし</returns>
        private static string GetFolderOrFileName(string strName, ref bool bPath)
        {
            //---------------------------
            // 前処理
            //---------------------------
            int nSpaceIndex;
            string strPFN;
            char[] szSeparators = new char[] { };
            // TrimEnd with an empty array removes trailing white space.
            strName = strName.TrimEnd(szSeparators);
            // A line of two characters or fewer, including the empty piece after the last line
            // break, gives an empty name.
            if (2 >= strName.Length)
            {
                return string.Empty;
            }
            else
            {
                bPath = false;
                // A first character 'd' or 'l', or "<DIR>" after the first character as in
                // DOS-style listings, marks a path; '-' marks a plain file.
                if (('d' == strName[0]) || (0 < strName.IndexOf("<DIR>")) || ('l' == strName[0]))
                {
                    bPath = true;
                }
                else if ('-' == strName[0])
                {
                    bPath = false;
                }
            }

            strPFN = string.Empty;
            //---------------------------
            // 1行の最後の位置のファイル/フォルダ名を抽出する
            // シンボリックリンクはリンク名を取り出す
            //---------------------------
            if (('l' != strName[0]) && (0 >= strName.LastIndexOf("->")))
            {
                // For ordinary lines the name is everything after the last space, so "drwxr-xr-x 2
                // u g 4096 logs" gives "logs"; a name containing spaces yields only its last word.
                nSpaceIndex = strName.LastIndexOf(" ");
                if (0 >= nSpaceIndex)
                {
                    return string.Empty;
                }
                strPFN = strName.Substring(nSpaceIndex + 1);
            }
            else
            {
                // Links are cut at the last "->" so the link's own name is returned, not its
                // target: "lrwxrwxrwx 1 u g 7 cur -> target" becomes "cur"; with no "->" past the
                // first character the name is empty.
                nSpaceIndex = strName.LastIndexOf("->");
                if (0 >= nSpaceIndex)
                {
                    return string.Empty;
                }

                strName = strName.Substring(0, nSpaceIndex);
                //ターゲットの文字列の最後にあるスペースの削除
                char[] szDeleteChar = new char[] { };
                strName = strName.TrimEnd(szDeleteChar);

                nSpaceIndex = strName.LastIndexOf(" ");
                if (0 > nSpaceIndex)
                {
                    return string.Empty;
                }

                // The substring starts at the space itself, which the final Trim removes.
                strPFN = strName.Substring(nSpaceIndex);
            }

            return strPFN.Trim();
        }
        #endregion LOCAL FUNCTION
    }
}
