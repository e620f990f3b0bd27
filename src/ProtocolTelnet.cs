/*
 * Runs a Telnet client session over a TcpClient. It connects, waits for a login prompt, sends the
 * user name and password, and then lets callers send commands and read back the text they produce.
 * Each Connect starts a background thread that polls the socket. Packets that begin with IAC go
 * through a byte-by-byte option negotiation state machine that answers the server; all other bytes
 * are appended to a shared list of received chunks. Command methods clear that list, send, and
 * then either poll it for an expected reply text or wait a fixed time, before removing escape
 * sequences and decoding the bytes with the charset held in the option table. Sends are serialized
 * by a lock and a ManualResetEvent that the BeginSend callback signals, and Disconnect stops the
 * thread and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// All session state lives in instance fields that the caller's thread and the receive thread
    /// share. The received-chunk list, the negotiation buffer and the option record double as the
    /// lock objects for that sharing.
    /// </summary>
    public class ProtocolTelnet : StdProtocolCommon
    {
        #region 定数
        /// <summary>
        /// ロック種別
        /// </summary>
        protected enum LockType : int 
        { 
            /// <summary>
            /// Index of the event that Send waits on and CallbackSendAsync sets when a BeginSend
            /// has completed.
            /// </summary>
            SendPacket = 0, 
            /// <summary>
            /// Second event slot in _lockEventTable; Lock accepts it the same way as SendPacket.
            /// </summary>
            RecvPacket, 
            /// <summary>
            /// Number of events created in _lockEventTable; Lock ignores any type at or above this
            /// value.
            /// </summary>
            Max = 2
        }
        /// <summary>
        /// 受信バッファ長
        /// </summary>
        protected enum MaxSize : int
        {
            /// <summary>デフォルトのタイムアウト時間 10秒</summary>
            DefaultTimeoutConnect = 10000,
            /// <summary>受信バッファサイズ</summary>
            RecvBufSize = 512,
            /// <summary>Telネゴシエーション用バッファサイズ</summary>
            NegotiateWorkBuf = 1024,
        };
        /// <summary>
        /// サポートするTELNETのIACと意味
        /// RFC854 TELNET PROTOCOL SPECIFICATION SGAに準拠
        /// </summary>
        public enum OptionTelnet : byte 
        {
            /// <summary>有効なTELNETオプションの数</summary>
            Max = 255, 
            /// <summary>端末画面サイズをハンドラに伝える機能。
            /// 7バイト X レベルサイズ Y レベルサイズ(X,Y順)
            /// SB NAWS X' X'' Y' Y'' SE
            /// </summary>
            ScreenCharacters = 31, 
            /// <summary>ハンドラとSSHの通信をフルヂュプレックスで行う機能。
            /// [IAC WILL 34]
            /// </summary>
            LineMode = 34,	
            /// <summary>サーバとクライアントの間の文字コードセットを取り決める機能。
            /// SB CHARSET REQUEST ' ' ['!%"'] IAC SE		
            /// </summary>
            CharCode = 32,
        }
        /// <summary>
        /// サポートする文字コード
        /// </summary>
        public enum OptionCharset : int
        {
            /// <summary> EUC X0208_EUC-JP＋JIS X0201 </summary>	
            EUC = 2,
            /// <summary> Shift-JIS X0208_SJIS＋Esc+Kana </summary>
            Shift_JIS = 1,      
            /// <summary> UTF-8 </summary>
            UTF8 = 0,
        }
        /// <summary>
        /// TELNET状態定義
        /// </summary>
        protected enum StateTelnet : int
        {
            /// <summary>未接続</summary>
            None = 0,
            /// <summary>TELNET負荷交渉</summary>      
            Negosiating,
            /// <summary> TELNET負荷交渉 STS_LOGINで応答要求が来ない場合 </summary>
            Negosiated,
            /// <summary> username入力応答要求</summary>
            EnterUsername,
            EnterPassword,
            Connected,
            /// <summary>
            /// Connect sets this only after login and the option step succeed; together with an
            /// open socket it makes IsConnected true.
            /// </summary>
            CmdReady,
            /// <summary>
            /// IsConnected treats this state as connected without looking at the socket.
            /// </summary>
            CmdProgress,
        }
        /// <summary>
        /// TELNETオプション交換状態定義
        /// </summary>
        /// <remarks>
        /// TELNETオプション交渉で使う
        /// オプション交渉 WILL DO そのた
        /// オプションの内容ったり、文字列だったり。
        /// </remarks>
        protected enum StateOptionNegotiate : int
        {
            /// <summary>
            /// Waiting for data or an IAC byte; data bytes seen in this state are collected in
            /// _neg_buf.
            /// </summary>
            STS_IDLE,
            /// <summary>
            /// The previous byte was IAC (0xff); the next byte selects one of the command states
            /// below.
            /// </summary>
            STS_IAC,
            STS_DONT,
            STS_DO,
            STS_WONT,
            STS_WILL,
            /// <summary>
            /// Inside a subnegotiation; the state stays here until do_opt_type runs or IAC SE is
            /// seen.
            /// </summary>
            STS_SB,
        }
        #endregion
        #region 公開メンバ
        #region プロパティ
        public string LastErrorMessage
        {
            // Holds the Message of the last exception caught by Connect, Disconnect, Recv or the
            // generic handler in SendCommand; success does not clear it.
            get { return _lastErrorMessage; }
        }
        /// <summary>
        /// 接続ポート番号
        /// </summary>
        public int PortNo 
        { 
            // Stays 23 until a Connect succeeds, then holds the port that session used.
            get{ return _portNo; } 
        }
        #endregion
        #region コンストラクタ
        /// <summary>
        ///  Telnet初機化
        /// </summary>
        /// <remarks>
        /// TELNETオブジェクトを生成し、内部で使用する各種オブジェクト、オプションの初期化
        /// を行う。
        /// </remarks>
        public ProtocolTelnet()
        {
            // completed stays false if any step below throws, so the finally block releases the
            // base object.
            bool completed = false;
            try
            {
                _recvBufList = new List<byte[]>();

                _optsts = StateOptionNegotiate.STS_IDLE;
                _telsts = StateTelnet.None;

                _socket = null;
                _threadRecv = null;
                _threadRecvStopFlag = false;
                _portNo = 23;

                // 1024 is only the starting capacity; the list grows if more negotiation data
                // arrives.
                _neg_buf = new List<byte>((int)MaxSize.NegotiateWorkBuf);
                // One slot per option byte value 0 to 254, indexed directly by the OptionTelnet
                // value; a slot that was never set reads back as null through GetOption.
                _optionTelnetArry = new object[ (int)OptionTelnet.Max];

                {
                    int i = 0;
                    // Both events start unsignaled: Send blocks on the SendPacket event until
                    // CallbackSendAsync sets it.
                    _lockEventTable = new ManualResetEvent[(int)LockType.Max];
                    do
                    {
                        _lockEventTable[i] = new ManualResetEvent(false);
                        i++;
                    } while (i < (int)LockType.Max);
                }

                // Option initialize
                SetOption(OptionTelnet.LineMode, false);
                // With no socket yet, IsConnected is false, so SetOption above only stored false:
                // the session starts in byte-by-byte send mode, and ConvertCharset decodes as
                // UTF-8 until CharCode is changed.
                _optionTelnetArry[(Byte)OptionTelnet.CharCode] = OptionCharset.UTF8;

                completed = true;
            }
            finally
            {
                if(false == completed)
                {
                    base.Dispose(true);         //コンストラクタで異常終了した場合にDisposeを呼び出す
                }
            }
        }
        #endregion
        #region 接続・切断
        //--------------------

        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="portNo">接続ポート番号</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        /// <param name="retryCnt">リトライ回数</param>
        /// <param name="retryIntervalTime">リトライ間隔時間(ミリ秒)</param>
        /// <param name="prompt">プロンプト文字列(指定した場合、認証時にプロンプトが取得出来なければリトライを行う)</param>
        /// <param name="connectText">接続時に取得したメッセージ</param>
        /// <returns>
        /// 処理結果通知
        /// 接続開始に成功した場合AcCommon.AcErrCode.OK(200)
        /// 失敗した場合Lorvolin.Bus.AdminConsole.AcCommon.AcErrCodeを参照
        /// </returns>
        public int Connect(IPAddress iPv4Addr, int portNo, int timeout, string userName, string password, int retryCnt, int retryIntervalTime, string prompt, ref string connectText)
        {
            int nRes = 0;
            //------------
            int nRetryCounter = 0;
            // Retrying needs both a positive count and a positive interval; otherwise no attempt
            // is made and ILLEGAL is returned. retryCnt counts all attempts: with 3 and 1000 ms,
            // the first try runs at once and up to two more follow, each 1000 ms after the
            // previous failure.
            if (0 < retryCnt && 0 < retryIntervalTime)
            {
                // リトライ処理
                nRes = Connect(iPv4Addr, portNo, timeout, userName, password, prompt, ref connectText);
                if (false == IsSuccess(nRes))
                {
                    nRetryCounter = 1;
                    while (nRetryCounter < retryCnt)
                    {
                        Thread.Sleep(retryIntervalTime);

                        nRetryCounter++;

                        nRes = Connect(iPv4Addr, portNo, timeout, userName, password, prompt, ref connectText);
                        if (true == IsSuccess(nRes))
                        {
                            break;
                        }
                    }
                    // After the last failed attempt the specific code from the inner Connect is
                    // replaced by NG_TELNET_RETRYOVER; the inner call has already logged its own
                    // error.
                    if (false == IsSuccess(nRes))
                    {
                        // リトライ回数超過
                        return (int)AcErrCode.NG_TELNET_RETRYOVER;
                    }
                }
                // A first attempt that succeeds returns its code directly, with no sleep.
                return nRes;
            }
            //不正なリトライパラメータの場合
            return (int)AcErrCode.ILLEGAL;
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="portNo">接続ポート番号</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        /// <param name="prompt">ログイン後に待つプロンプト文字列</param>
        /// <param name="connectText">接続時に取得したメッセージ</param>
        /// <returns>
        /// 処理結果通知
        /// 接続開始に成功した場合AcCommon.AcErrCode.OK(200)
        /// 失敗した場合Lorvolin.Bus.AdminConsole.AcCommon.AcErrCodeを参照
        /// </returns>
        public int Connect(IPAddress iPv4Addr, int portNo, int timeout, string userName, string password, string prompt, ref string connectText)
        {
            int nRes = 0;
            const bool bEmpty = true;
            byte[] respBuff = null;
            // Reset so that the login loop below fills it with the first text the server sends.
            connectText = string.Empty;
            //------------
            _threadRecvStopFlag = false;
            // The stop flag is cleared before the new receive thread starts. The thread idles
            // while _telsts is None and starts reading once Negosiating is set below.
            _threadRecv = new Thread(new ThreadStart(ThreadRecvPacket));
            _threadRecv.Start();
            // The socket is created after the thread starts; the thread does not touch it until
            // _telsts leaves None.
            _socket = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                try
                {
                    _socket.NoDelay = true;
                    // Setting Negosiating before the connect wakes the receive thread, which from
                    // then on polls the socket every 100 ms while no data is available.
                    _telsts = StateTelnet.Negosiating;
                    _socket.Connect(iPv4Addr, portNo);
                    // Set only after connecting. Recv asks only for bytes already available, and
                    // the login deadline below reuses the same value.
                    _socket.ReceiveTimeout = timeout;

                    // ログイン要求待ち
                    bool bLogin = false;
                    DateTime dtStart = DateTime.Now;        //タイムアウト処理用時刻
                    respBuff = null;
                    // Each pass sleeps 5000 ms, or half the timeout when that is shorter, before
                    // polling, so time is left for the user name and password.
                    while (timeout > (int)(DateTime.Now - dtStart).TotalMilliseconds)
                    {
                        Thread.Sleep(Math.Min(5000, timeout / 2));
                        // GetRecvBufArray does not clear the list, so each pass sees everything
                        // received since the connect, and a "login" split over two packets is
                        // still found.
                        respBuff = GetRecvBufArray();
                        if (null == respBuff)
                        {
                            continue;       // データが返ってきていないので再試行
                        }
                        // When the collected data starts with IAC it is also run through the
                        // negotiation state machine, which answers the server and appends any data
                        // bytes to the received list.
                        if (0xff == respBuff[0])
                        {
                            DoNegotiation(respBuff);
                        }
                        // connectText is taken once, from the first pass whose cleaned text is not
                        // empty. DoEscapeSequence shrinks respBuff in place, so the login search
                        // below then runs on the cleaned bytes.
                        if (bEmpty == string.IsNullOrEmpty(connectText))
                        {
                            DoEscapeSequence(ref respBuff);
                            connectText = ConvertCharset(respBuff);
                        }
                        // "login" / "Login" を検索
                        for (int pos = 0; (pos + 4) < respBuff.Length; pos++)
                        {
                            // Only the first letter may be upper or lower case; the other four
                            // must be "ogin" exactly. The bound pos + 4 < Length lets a match end
                            // on the last byte: the 5-byte buffer "login" matches at pos 0.
                            byte byData = respBuff[pos];
                            if (((byte)'l' == byData) || ((byte)'L' == byData))
                            {
                                if (((byte)'o' == respBuff[pos + 1]) && ((byte)'g' == respBuff[pos + 2]) &&
                                    ((byte)'i' == respBuff[pos + 3]) && ((byte)'n' == respBuff[pos + 4]))
                                {
                                    bLogin = true;
                                    break;
                                }
                            }
                        }
                        if (true == bLogin)
                        {
                            break;
                        }
                        // When no prompt was found, this 300 ms comes on top of the sleep at the
                        // start of the next pass.
                        Thread.Sleep(300);
                    }
                    // Running out of time without a login prompt is reported as NG_TELNET_LOGIN,
                    // not NG_TIMEOUT.
                    if (false == bLogin)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TELNET_LOGIN);
                    }
                    // The banner and prompt are dropped before the user name goes out.
                    ClearRecvBuffer();
                    // A new option record is created for this session. Until here _telnetOption
                    // may be null, which the DONT and DO handlers check for.
                    _telnetOption = new TelnetOption();
                    // Each step re-checks the overall deadline measured from dtStart, and the next
                    // SendCommand gets only the time that is left: with timeout 10000 and 6200 ms
                    // used, it gets 3800 ms.
                    if (timeout <= (int)(DateTime.Now - dtStart).TotalMilliseconds)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TIMEOUT);
                    }

                    // ユーザ名送信
                    string lineEnd = "\r";
                    string recvStr = string.Empty;
                    string[] replyTexts = new string[1];
                    // SendCommand waits until the bytes "Password:" appear, case-sensitive, in a
                    // response longer than that text.
                    replyTexts[0] = "Password:";
                    // LineMode is false at this point, so SendCommand sends the name one character
                    // at a time, 100 ms apart.
                    nRes = SendCommand(userName + lineEnd, timeout - (int)(DateTime.Now - dtStart).TotalMilliseconds, replyTexts, ref recvStr);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TELNET_LOGIN);
                    }
                    if (timeout <= (int)(DateTime.Now - dtStart).TotalMilliseconds)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TIMEOUT);
                    }
                    // A second check, case-insensitive, on the decoded text that SendCommand
                    // returned after escape removal.
                    nRes = recvStr.IndexOf("password", StringComparison.CurrentCultureIgnoreCase);
                    if (0 > nRes)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TELNET_LOGIN);
                    }

                    // パスワード送信
                    string[] promptTexts = new string[1];
                    // With the overloads that pass an empty prompt, an empty text matches as soon
                    // as any byte arrives after the password is sent.
                    promptTexts[0] = prompt;
                    nRes = SendCommand(password + lineEnd, timeout - (int)(DateTime.Now - dtStart).TotalMilliseconds, promptTexts, ref recvStr);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new AdminConsoleException((int)AcErrCode.NG_TELNET_LOGIN);
                    }
                    // A case-insensitive substring search over the whole decoded response to the
                    // password.
                    if (0 <= recvStr.IndexOf("login", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // 再度ログインを要求された場合は認証失敗
                        throw new AdminConsoleException((int)AcErrCode.NG_TELNET_LOGIN);
                    }

                    // オプション設定
                    object objVal = false;
                    nRes = GetOption(OptionTelnet.LineMode, ref objVal);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new AdminConsoleException(nRes);
                    }
                    // IsConnected is still false here because _telsts is not yet CmdReady, so
                    // SetOption only stores false and sends no WILL to the server.
                    nRes = SetOption(OptionTelnet.LineMode, false);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new AdminConsoleException(nRes);
                    }
                    _portNo = portNo;
                    // From here IsConnected reports true while the socket stays connected, and
                    // SetOption for LineMode negotiates with the server.
                    _telsts = StateTelnet.CmdReady;
                    nRes = (int)AcErrCode.OK;
                }
                catch (SocketException ex)
                {
                    _lastErrorMessage = ex.Message;
                    System.Diagnostics.Debug.WriteLine(ex.ToString());
                    SharedInstance.AppLog.Write(string.Format("Telnet Connect error. IP:={0}\r\nErr:={1}", ConvertIp.ToString(iPv4Addr.GetAddressBytes()), ex.ToString()));
                    // For socket failures the returned value is the socket error code, not an
                    // AcErrCode value, so a caller comparing with OK still sees a failure.
                    nRes = ex.ErrorCode;
                }
                catch (AdminConsoleException ex)
                {
                    _lastErrorMessage = ex.Message;
                    System.Diagnostics.Debug.WriteLine(ex.ToString());
                    SharedInstance.AppLog.Write(string.Format("Telnet Connect error. IP:={0}\r\nErr:={1}", ConvertIp.ToString(iPv4Addr.GetAddressBytes()), ex.ToString()));
                    // AdminConsoleException carries the AcErrCode chosen where it was thrown, such
                    // as NG_TELNET_LOGIN or NG_TIMEOUT.
                    nRes = ex.ErrorCode;
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    System.Diagnostics.Debug.WriteLine(ex.ToString());
                    SharedInstance.AppLog.Write(string.Format("Telnet Connect error. IP:={0}\r\nErr:={1}", ConvertIp.ToString(iPv4Addr.GetAddressBytes()), ex.ToString()));
                    nRes = (int)AcErrCode.NG;
                }
            }
            finally
            {
                // Any failure, from an exception or a non-OK code, tears down the receive thread
                // and socket through Disconnect before returning, so the next attempt starts a new
                // thread and socket.
                if ((int)AcErrCode.OK != nRes)
                {
                    Disconnect();
                    _telsts = StateTelnet.None;
                }
            }
            return nRes;
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="portNo">接続ポート番号</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        /// <param name="connectText">接続時に取得したメッセージ</param>
        /// <returns>
        /// 処理結果通知
        /// 接続開始に成功した場合AcCommon.AcErrCode.OK(200)
        /// 失敗した場合Lorvolin.Bus.AdminConsole.AcCommon.AcErrCodeを参照
        /// </returns>
        public int Connect(IPAddress iPv4Addr, int portNo, int timeout, string userName, string password, ref string connectText)
        {
            // Passes an empty prompt, so the password step ends on the first data that follows the
            // password.
            return Connect(iPv4Addr, portNo, timeout, userName, password, string.Empty, ref connectText);
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="portNo">接続ポート番号</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        public int Connect(IPAddress iPv4Addr, int portNo, int timeout, string userName, string password)
        {
            string strDmyConnectText = String.Empty;
            // The connection message is received into a local and discarded.
            return Connect(iPv4Addr, portNo, timeout, userName, password, String.Empty, ref strDmyConnectText);
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="portNo">接続ポート番号</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        public int Connect(int iPv4Addr, int portNo, int timeout, string userName, string password)
        {
            string strDmyConnectText = String.Empty;
            // The integer address is converted through Network.IntIPv4AddrToByteArry before
            // connecting.
            var ip = new IPAddress(Network.IntIPv4AddrToByteArry(iPv4Addr));
            return Connect(ip, portNo, timeout, userName, password, String.Empty, ref strDmyConnectText);
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="timeout">受信タイムアウト</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        public int Connect(int iPv4Addr, int timeout, string userName, string password)
        {
            string strDmyConnectText = String.Empty;
            var ip = new IPAddress(Network.IntIPv4AddrToByteArry(iPv4Addr));
            // Connects to port 23.
            return Connect(ip, 23, timeout, userName, password, String.Empty, ref strDmyConnectText);
        }
        /// <summary>
        /// Telnet接続
        /// </summary>
        /// <param name="iPv4Addr">接続先IPv4アドレス</param>
        /// <param name="userName">認証ユーザ名</param>
        /// <param name="password">認証パスワード</param>
        public int Connect(int iPv4Addr, string userName, string password)
        {
            string strDmyConnectText = String.Empty;
            var ip = new IPAddress(Network.IntIPv4AddrToByteArry(iPv4Addr));
            // Adds the default 10000 ms timeout from MaxSize.
            return Connect(ip, 23, (int)MaxSize.DefaultTimeoutConnect, userName, password, String.Empty, ref strDmyConnectText);
        }
        //--------------------
        /// <summary>
        /// Telnetの接続有無を確認する。
        /// </summary>
        /// <returns>接続中の場合trueを返す。未接続の場合falseを返す。</returns>
        /// <remarks></remarks>
        public Boolean IsConnected()
        {
            // _socket is read once into a local, so a concurrent Disconnect that sets it to null
            // cannot break the checks below.
            var socket = _socket;
            if (null == socket)
            {
                return false;       // 未接続
            }
            // A normal session needs both an open socket and CmdReady; CmdProgress counts without
            // the socket check. During login (Negosiating, Negosiated) this returns false even
            // though the socket is open.
            if (((true == socket.Connected) && (StateTelnet.CmdReady == _telsts)) ||
                (StateTelnet.CmdProgress == _telsts))
            {
                // is connected
                return true;
            }
            return false;           //切断中
        }
        /// <summary>
        /// Telnet切断
        /// </summary>
        public void Disconnect()
        {
            //---
            try
            {
                // Setting the flag and joining waits for the receive thread to leave its loop,
                // which checks the flag on every pass.
                var threadRecv = _threadRecv;
                if (null != threadRecv)
                {
                    _threadRecvStopFlag = true;     //受信スレッド止め
                    threadRecv.Join();
                }
                //---
                if (false != IsConnected())
                {
                    // A ready session is shut down in both directions before its Socket is closed.
                    _socket.Client.Shutdown(SocketShutdown.Both);
                    _socket.Client.Close();
                    //-------------
                }
                else if (null != _socket)
                {
                    // A session that never got ready (a failed login) still holds its socket.
                    _socket.Close();
                }
            }
            catch (Exception ex)
            {
                // any error catch and ignore
                _lastErrorMessage = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.ToString());
                SharedInstance.AppLog.Write(string.Format("Telnet Disconnect error. Err:={0}", ex.ToString()));
            }
            finally
            {
                // Whatever happened above, the state returns to None and the socket reference is
                // dropped, so IsConnected is false and nothing may be sent until the next Connect.
                _telsts = StateTelnet.None;
                _socket = null;
            }
        }
        #endregion
        #region コマンド送受信
        //--------------------
        /// <summary>
        /// コマンド送信(レスポンスバッファ受信)
        /// </summary>
        /// <param name="strCmd">送信コマンド</param>
        /// <param name="executeCmdAfterWaitTime">送信コマンド応答待ち時間</param>
        /// <param name="replyTexts">返信データチェック用</param>
        /// <param name="res">レスポンス文字列</param>
        /// <returns>
        /// コマンドレスポンス受信完了で Lorvolin.Bus.AdminConsole.AcCommon.AcErrCode.OK(200)<br/>
        /// 失敗した場合は Lorvolin.Bus.AdminConsole.AcCommon.AcErrCodeを返却する。
        /// </returns>
        /// <example>コマンド送信(レスポンスバッファ受信)
        /// <code>
        /// {
        ///     ProtocolTelnet tel;
        ///     string res = string.Empty;
        ///     int nRes = tel.SendCommand("command", 5000, new string[] { "#" }, ref res);
        ///     if ((int)Lorvolin.Bus.AdminConsole.AcCommon.AcErrCode.OK == nRes)
        ///     {
        ///         // do something.
        ///     }
        ///     else
        ///     {
        ///         // error is occured.
        ///         // do something.
        ///     }
        /// }
        /// </code></example>
        /// <remarks> 
        /// LineModeオプションがtrueの場合はコマンドを一括送信し、
        /// falseの場合は1バイトずつ100msec間隔で送信する。
        /// </remarks>
        // 返信データをチェックする。
        public int SendCommand(string strCmd, int executeCmdAfterWaitTime, string[] replyTexts, ref string res)
        {
            int nRes;
            const bool lineMode = true;
            byte[] respBuff = null;
            // A null or empty list of texts falls back to the fixed-wait overload.
            if (null == replyTexts)
            {
                return SendCommand(strCmd, executeCmdAfterWaitTime, ref res);
            }
            if (0 >= replyTexts.Length)
            {
                return SendCommand(strCmd, executeCmdAfterWaitTime, ref res);
            }
            //=======================
            lock (_recvBufList)
            {
                // Old chunks are dropped so that only data arriving after this command is
                // searched.
                _recvBufList.Clear();
            }


            int pos = 0;
            int nHitCount, nAryLen, nHitBufLen;
            int nRecvLen;
            try
            {
                // Send Command
                object objVal=null;
                // The LineMode slot decides how the command goes out; it must hold a bool, because
                // the cast below unboxes it.
                nRes = GetOption(OptionTelnet.LineMode, ref objVal);
                if((int)AcErrCode.OK != nRes)
                {
                    return nRes;
                }
                
                if(lineMode == (bool)objVal)
                {
                    // Send(string) adds CR and NUL to strCmd and sends it in one write.
                    nRes = Send(strCmd);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new TelnetException(nRes);
                    }
                }
                else
                {
                    //----------------------------
                    // 1バイト毎に送る 送信キューマシに相当するもの。(100msec開く)
                    //-- ローカルエコーなし、LINEMODE OFFになっている場合
                    //-- Cypherの場合
                    byte[] sendByteArry = new byte[1];
                    // Byte mode: each char is cast to one byte, so only its low 8 bits are sent,
                    // and no CR or NUL is added. A 6-char command such as a 5-letter name plus CR
                    // takes 5 pauses, 500 ms, to send.
                    int nCmdLen = strCmd.Length;
                    char []sendCharArry = strCmd.ToCharArray();

                    for(int i1 = 0;i1 < nCmdLen;i1++)
                    {
                        sendByteArry[0] = (byte)sendCharArry[i1];
                        nRes = Send(sendByteArry);
                        if ((int)AcErrCode.OK != nRes)
                        {
                            throw new TelnetException(nRes);
                        }
                        int j = i1 + 1;
                        if(j < nCmdLen)
                        {
                            // No pause follows the last byte.
                            Thread.Sleep(100);
                        }
                    }
                }

                // Waiting Response.
                Boolean matchFlg = false;
                DateTime dt1 = DateTime.Now;        //タイムアウト処理用時刻
                respBuff = null;
                while (false == matchFlg)
                {
                    // timeout?
                    TimeSpan ts = DateTime.Now - dt1;
                    // The deadline is checked before each 300 ms sleep, so the real wait can run
                    // up to one sleep past executeCmdAfterWaitTime. On timeout the received data
                    // stays in the list.
                    if (executeCmdAfterWaitTime < (int)ts.TotalMilliseconds)
                    {
                        return (int)AcErrCode.NG_TIMEOUT;
                    }
                    //--
                    Thread.Sleep(300);      // 検査周期は300msec

                    // Each poll returns everything received since the list was cleared, so a reply
                    // text split over packets still matches.
                    respBuff = GetRecvBufArray();
                    if (null == respBuff)
                    {
                        continue;       // データが返ってきていないので再試行
                    }

                    // 受信部を文字列で検索するのではなく、バイト配列で検索する。

                    matchFlg = false;
                    nRecvLen = respBuff.Length;

                  //---------------------
                    for (pos = 0; (pos < respBuff.Length) && (false == matchFlg); pos++)
                    {
                        // 文字列を文字列配列の中から検索
                        try
                        {
                            foreach (var sendheader in  replyTexts)
                            {
                                // Reply texts become ASCII bytes, so a non-ASCII character turns
                                // into '?' and only matches a '?' byte.
                                var sendByteArry = Encoding.ASCII.GetBytes(sendheader);

                                // 返信文字列データの(行送り有無でのチェック有り)
                                // ヘッダ文字列が呼び出し側で指定した、最小長以上の文字数
                                // を超えているかどうか調べる処理。
                                nHitCount = 0;
                                while (true)
                                {
                                    nAryLen = sendByteArry.Length;
                                    if (nHitCount >= nAryLen)
                                    {
                                        break;      //loop exit
                                    }
                                    // A text only matches when the whole buffer is longer than it:
                                    // "#" needs at least two received bytes, so "\r\n#" matches at
                                    // pos 2 but a lone "#" does not. An empty text leaves
                                    // nHitCount at 0, which already equals its length, so it
                                    // matches at pos 0 of any non-empty buffer.
                                    if (nRecvLen <= nAryLen)
                                    {
                                        break;      //loop exit
                                    }
                                    nHitBufLen = pos + nHitCount;
                                    // Stops when the text would run past the end of the buffer; a
                                    // partial match at the end waits for the next poll.
                                    if (nHitBufLen >= nRecvLen)
                                    {
                                        break;      //loop exit
                                    }
                                    if (respBuff[nHitBufLen] != sendByteArry[nHitCount])
                                    {
                                        break;      //loop exit
                                    }
                                    nHitCount++;
                                }
                                // ひっとしているかをチェック
                                if (nHitCount >= sendByteArry.Length)
                                {
                                    matchFlg = true;
                                    break;      //loop exit 文字列データの配列loop
                                }
                            }
                            //
                            // どれかの文字列にひとつでもマッチすれば終了
                            if (true == matchFlg)
                            {
                                // Matchしたかを示すフラグで終了
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while matching only go to debug output, and the scan moves on
                            // to the next position.
                            System.Diagnostics.Debug.WriteLine(ex.ToString());
                        }
                    }
                    //-----------------
                    if (true == matchFlg)
                    {
                        break;      // 応答受信完了
                    }
                }
                //----
                //----------------------
                // エスケープシーケンスを除去
                DoEscapeSequence(ref respBuff);
                // res is built from the whole buffer after escape removal, including any lines
                // before the matched text.
                res = ConvertCharset(respBuff);
                // 受信バッファを初期化
                ClearRecvBuffer();

                return (int)AcErrCode.OK;
            }
            // The command text is not logged: during Connect it is the password.
            catch (TelnetException ex)
            {
                // TelnetException carries the code returned by Send, such as NG_NOTCONNECT.
                nRes = ex.ErrorCode;
                SharedInstance.AppLog.Write(string.Format("Telnet Command execute error. Err:={0}", ex.ToString()));
            }
            catch (Exception ex)
            {
                nRes = (int)AcErrCode.NG_TELNET_SENDCMD;
                _lastErrorMessage = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.ToString());
                SharedInstance.AppLog.Write(string.Format("Telnet Command execute error. Err:={0}", ex.ToString()));
            }
            return nRes;
        }
        /// <summary>
        /// コマンド送信(レスポンスバッファ受信)
        /// </summary>
        /// <param name="strCmd">送信コマンド</param>
        /// <param name="executeCmdAfterWaitTime">送信コマンド応答待ち時間</param>
        /// <param name="res">レスポンス文字列</param>
        /// <returns>
        /// コマンドレスポンス受信完了で Lorvolin.Bus.AdminConsole.AcCommon.AcErrCode.OK(200)<br/>
        /// 失敗した場合は Lorvolin.Bus.AdminConsole.AcCommon.AcErrCodeを返却する。
        /// </returns>
        /// <remarks> 
        /// LineModeオプションがtrueの場合はコマンドを一括送信し、
        /// falseの場合は1バイトずつ100msec間隔で送信する。
        /// </remarks>
        public int SendCommand(string strCmd, int executeCmdAfterWaitTime, ref string res)
        {
            int nRes;
            const bool lineMode = true;
            byte[] respBuff = null;
            //=======================
            lock (_recvBufList)
            {
                _recvBufList.Clear();       // 使用して散らばっているレスポンスを消去
            }

            try
            {
                // Send Command
                object objVal=null;
                nRes = GetOption(OptionTelnet.LineMode, ref objVal);
                if((int)AcErrCode.OK != nRes)
                {
                    return nRes;
                }
                
                if(lineMode == (bool)objVal)
                {
                    nRes = Send(strCmd);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        throw new TelnetException(nRes);
                    }
                }
                else
                {
                    //----------------------------
                    // 1バイト毎に送る 送信キューマシに相当するもの。(100msec開く)
                    //-- ローカルエコーなし、LINEMODE OFFになっている場合
                    //-- Cypherの場合
                    byte[] sendByteArry = new byte[1];
                    int nCmdLen = strCmd.Length;
                    char []sendCharArry = strCmd.ToCharArray();

                    for(int i1 = 0;i1 < nCmdLen;i1++)
                    {
                        sendByteArry[0] = (byte)sendCharArry[i1];
                        nRes = Send(sendByteArry);
                        if ((int)AcErrCode.OK != nRes)
                        {
                            throw new TelnetException(nRes);
                        }
                        int j = i1 + 1;
                        if(j < nCmdLen)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }


                // Waiting Response.
                // レスポンスは受信スレッドで収集する。
                Thread.Sleep(executeCmdAfterWaitTime);
                //
                // RespBuffにレスポンスを収集する。
                //
                respBuff = GetRecvBufArray();
                // If nothing arrived, NG_RESPEXIST is returned. Otherwise the list is cleared and
                // the whole buffer goes through DoNegotiation, which answers any IAC commands and
                // puts the data bytes back in the list as one chunk. The second read returns that
                // chunk plus anything the receive thread added in between.
                if (null == respBuff)
                {
                    return (int)AcErrCode.NG_RESPEXIST;    // データなし
                }

                // 受信バッファを初期化
                ClearRecvBuffer();
                // respBuff---は、複数のレスポンスが含まれます。
                DoNegotiation(respBuff);

                // ネゴシエーション後のレスポンスを取得する
                respBuff = GetRecvBufArray();

                // エスケープシーケンスを除去
                DoEscapeSequence(ref respBuff);

                // 文字コードに変換
                res = ConvertCharset(respBuff);

                // 受信バッファを初期化
                ClearRecvBuffer();

                return (int)AcErrCode.OK;
            }
            catch (TelnetException ex)
            {
                nRes = ex.ErrorCode;
                // Unlike the reply-text overload, this one writes the command text to the log.
                SharedInstance.AppLog.Write(string.Format("Telnet Command execute error. Command:={0} Err:={1}", strCmd, ex.ToString()));
            }
            catch (Exception ex)
            {
                // If only negotiation bytes arrived, the second read returns null,
                // DoEscapeSequence leaves it null and ConvertCharset throws; that exception ends
                // up here as NG_TELNET_SENDCMD.
                nRes = (int)AcErrCode.NG_TELNET_SENDCMD;
                _lastErrorMessage = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.ToString());
                SharedInstance.AppLog.Write(string.Format("Telnet Command execute error. Command:={0} Err:={1}", strCmd, ex.ToString()));
            }
            return nRes;
        }
        /// <summary>
        /// コマンド送信(レスポンスバッファ受信)
        /// </summary>
        /// <param name="strCmd">送信コマンド</param>
        /// <param name="res">レスポンス文字列</param>
        /// <returns></returns>
        public int SendCommand(string strCmd, ref string res)
        {
            // Fixed-wait form that pauses 5000 ms before the response is read.
            return SendCommand(strCmd, 5000, ref res);
        }
        #endregion
        #region オプション
        //--------------------
        /// <summary>
        /// オプション設定参照
        /// </summary>
        /// <param name="option">オプション定義</param>
        /// <param name="value">オプション項目の設定値</param>
        /// <returns></returns>
        public int GetOption(OptionTelnet option, ref object value)
        {
            // Only 255 is rejected, since OptionTelnet is a byte enum. Any other value, named or
            // not, reads its slot, so ScreenCharacters reads null until SetOption stores a Size.
            if (OptionTelnet.Max <= option)
            {
                return (int)AcErrCode.ILLEGAL;
            }
            value = _optionTelnetArry[(int)option];
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// オプション設定
        /// </summary>
        /// <param name="option">オプション定義</param>
        /// <param name="value">オプション項目の設定値</param>
        /// <returns></returns>
        public int SetOption(OptionTelnet option, object value)
        {
            const bool bConnected = true;
            if (OptionTelnet.Max <= option)
            {
                return (int)AcErrCode.ILLEGAL;
            }
            // The value is stored first. For LineMode and ScreenCharacters on a connected session
            // it is then overwritten with the server's answer.
            _optionTelnetArry[(int)option] = value;
            //--
            if (OptionTelnet.LineMode == option)
            {
                // Only a session in CmdReady or CmdProgress negotiates; otherwise the stored value
                // just takes effect for later sends.
                if (bConnected == IsConnected())
                {
                    // SendOptionWILL returns OK whether or not the server answered within
                    // TimeoutSend ms, and the slot then takes _allowOption as the DO or DONT
                    // handler last left it.
                    int nRes = SendOptionWILL((byte)option, TimeoutSend);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        return nRes;
                    }
                    // 応答結果を設定
                    _optionTelnetArry[(int)option] = _telnetOption._allowOption;
                }
            }
            else if (OptionTelnet.ScreenCharacters == option)
            {
                // Screen size must be passed as a System.Drawing.Size.
                if (typeof(Size) != value.GetType())
                {
                    return (int)AcErrCode.ILLEGAL;
                }
                Size neWinSize = (Size)value;
                if (bConnected == IsConnected())
                {
                    // NAWS body: option, width high, width low, height high, height low. A width
                    // of 300 is sent as 1, 44.
                    byte[] optionArry = new byte[5];
                    optionArry[0] = (byte)OptionTelnet.ScreenCharacters;
                    optionArry[1] = (byte)(neWinSize.Width >> 8);
                    optionArry[2] = (byte)neWinSize.Width;
                    optionArry[3] = (byte)(neWinSize.Height >> 8);
                    optionArry[4] = (byte)neWinSize.Height;

                    // Sent as IAC SB body IAC SE; for 80 x 24 the bytes are FF FA 1F 00 50 00 18
                    // FF F0.
                    int nRes = SendOptionSB(optionArry, TimeoutSend);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        return nRes;
                    }
                    // 応答結果を設定
                    _optionTelnetArry[(int)option] = _telnetOption._allowOption;
                }
            }
            // Any other option, including CharCode, is only stored; a new CharCode changes how
            // ConvertCharset decodes from the next response on.
            return (int)AcErrCode.OK;
        }
        //--------------------
        /// <summary>
        /// WILL送信
        /// </summary>
        /// <param name="optionArry">優先順位指定オプション配列</param>
        /// <param name="timeout">応答待ち時間(ミリ秒)</param>
        /// <returns>AcErrCode参照</returns>
        protected int SendOptionWILL(byte[] optionArry, int timeout)
        {
            int nRes;
            // Options are offered in array order, and the first failing send stops the rest; an
            // empty array sends nothing and returns OK.
            int optPosition = optionArry.Length;
            int pos = 0;
            if (0 < optPosition)
            {
                do
                {
                    nRes = SendOptionWILL(optionArry[pos], timeout);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        return nRes;
                    }
                    pos++;
                } while (pos < optPosition);
            }
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// 使用する優先順位の高いオプションの指定
        /// </summary>
        /// <param name="option">オプション</param>
        /// <param name="timeout">応答待ち時間(ミリ秒)</param>
        /// <returns>AcErrCode参照</returns>
        // 使用する優先順位の高いオプションの指定
        protected int SendOptionWILL(byte option, int timeout)
        {
            const bool btrCon = true;
            //=====
            // IAC + WILL + オプション
            byte[] optionArry;
            DateTime dtStart, dtCheck;
            int nRes;
            bool bRes;

            //=======================
            lock (_recvBufList)
            {
                // Pending received chunks are discarded before the offer is sent.
                _recvBufList.Clear();
            }
            // Recording the option lets do_opt_do recognise the server's DO for it and mark it
            // allowed without answering again.
            _telnetOption._option = option;
            optionArry = new byte[3];
            // Three bytes: IAC, WILL, option.
            optionArry[0] = 0xff;
            optionArry[1] = 0xfb;
            optionArry[2] = option;
            nRes = Send(optionArry);
            if ((int)AcErrCode.OK != nRes)
            {
                return nRes;
            }
            //----
            dtStart = DateTime.Now;
            dtCheck = DateTime.Now;
            // Polls _responsed under the option record's lock with no sleep in between, until it
            // turns true or timeout ms have passed.
            while((timeout) > (int)(dtCheck- dtStart).TotalMilliseconds)
            {
                lock (_telnetOption)
                {
                    bRes = _telnetOption._responsed;
                }
                if (btrCon == bRes)
                {
                    break;
                }
                dtCheck = DateTime.Now;
            }
            // The result is OK even when no answer came in time; the caller reads the outcome from
            // _telnetOption.
            return (int)AcErrCode.OK; 
        }
        /// <summary>
        /// サブオプションネゴシエーション
        /// </summary>
        /// <param name="optionArry">サブオプション配列</param>
        /// <param name="timeout">応答待ち時間(ミリ秒)</param>
        /// <returns>AcErrCode参照</returns>
        protected int SendOptionSB(byte[] optionArry, int timeout)
        {
            const bool btrCon = true;
            //=====
            List<byte> sendArray = new List<byte>();

            DateTime dtStart, dtCheck;
            // IAC SB
            sendArray.Add(0xff);
            sendArray.Add(0xfa);
            int pos = 0;
            // The body is copied unchanged between the framing bytes.
            int arryPos = optionArry.Length;
            if (0 < arryPos)
            {
                do
                {
                    sendArray.Add(optionArry[pos]);
                    pos++;
                } while (pos < arryPos);
            }
            // IAC SE
            sendArray.Add(0xff);
            sendArray.Add(0xf0);

            int nRes = Send(sendArray.ToArray());
            if ((int)AcErrCode.OK != nRes)
            {
                return nRes;
            }
            //----
            dtStart = DateTime.Now;
            dtCheck = DateTime.Now;
            // Waits on _responsed the same way as SendOptionWILL and, like it, returns OK when the
            // wait times out.
            while((timeout) > (int)(dtCheck- dtStart).TotalMilliseconds)
            {
                lock (_telnetOption)
                {
                    bool bRes = _telnetOption._responsed;
                    if (btrCon == bRes)
                        break;
                }

                dtCheck = DateTime.Now;
            }

            return (int)AcErrCode.OK;
        }
        #endregion
        #endregion
        #region 非公開メンバ
        #region スレッド
        //--------------------
        /// <summary>
        /// 受信スレッド
        /// </summary>
        private void ThreadRecvPacket()
        {
            byte[] recvBuff = null;
            // Runs until Disconnect sets _threadRecvStopFlag; each pass either sleeps 100 ms or
            // handles one packet.
            while (!_threadRecvStopFlag)
            {
                try
                {
                    // 切断状態は、しばらくする
                    if (StateTelnet.None >= _telsts)
                    {
                        // No session yet: sleep without touching the socket.
                        Thread.Sleep(100);
                        continue;
                    }

                    // Recv returns NG_TELNET_NORECVDATA when nothing is waiting, so an idle
                    // connection is polled every 100 ms.
                    int nRes = Recv(ref recvBuff);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        // エラー発生時には、ウエイトを長めに
                        Thread.Sleep(100);
                        continue;
                    }
                    // Only the first byte decides: a packet starting with IAC is negotiated, and
                    // the negotiation also moves its data bytes to the received list. A packet
                    // starting with data is stored as it is, including any IAC bytes later in it.
                    if (null == recvBuff)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    // ネゴシエーションの判定
                    if (0xff == recvBuff[0])
                    {
                        // ネゴシエーション実行
                        DoNegotiation(recvBuff);

                    }
                    else
                    {
                        // 普通の受信 Recv Bufferに積む
                        StockRecvBuffer(recvBuff, recvBuff.Length);
                    }
                }
                catch (Exception)
                {
                    // 受信スレッドは例外で止めない
                }
            }
        }
        /// <summary>
        /// 送信コールバック
        /// </summary>
        /// <param name="ar">非同期操作のステータス</param>
        private void CallbackSendAsync(IAsyncResult ar)
        {
            // AsyncState is the TcpClient that Send passed to BeginSend.
            try
            {
                ((TcpClient)ar.AsyncState).Client.EndSend(ar);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
            finally
            {
                // Signals the event Send is waiting on, so each Send returns only after its
                // EndSend, also a failed one.
                Lock(false, LockType.SendPacket);
            }
        }
        /// <summary>
        /// 送信、受信スレッド用のロックを行う
        /// </summary>
        /// <param name="bLock">trueでロック、falseでアンロック</param>
        /// <param name="lockType">ロック種別</param>
        private void Lock(Boolean bLock, LockType lockType)
        {
            const bool locked = true;
            // Types at or above Max are ignored.
            if (LockType.Max <= lockType)
            {
                return;
            }
            // Lock(true) waits until the event is set, then resets it so the next waiter blocks
            // until the next Set; Lock(false) only sets it.
            if (bLock == locked)
            {
                _lockEventTable[(int)lockType].WaitOne();
                _lockEventTable[(int)lockType].Reset();     //直近の送受信完了まで待ち指定
            }
            else
            {
                _lockEventTable[(int)lockType].Set();       //送受信完了を通知
            }
        }
        #endregion
        #region 送受信
        //--------------------
        /// <summary>
        /// 文字列送信
        /// 送信文字列の末尾にCRとNULを付与して送信する。
        /// </summary>
        /// <param name="strText">送信文字列</param>
        /// <returns>AcErrCode参照</returns>
        private int Send(String strText)
        {
            // Builds text + CR + NUL, so "ls" is sent as 6C 73 0D 00. Encoding.ASCII turns any
            // non-ASCII character into '?'.
            byte[] arry = null;
            //=======文字列の最後を揃える。
            strText += "\r";
            arry = Encoding.ASCII.GetBytes(strText);
            // NULLの付与
            Array.Resize<byte>(ref arry, (arry.Length + 1));
            arry[(arry.Length - 1)] = 0x00;
            //---
            return Send(arry);
        }
        //--------------------
        /// <summary>
        /// telnet通信データ送信
        /// </summary>
        /// <param name="sendBuf">送信データ</param>
        /// <returns></returns>
        private int Send(byte[] sendBuf)
        {
            // Returns NG_NOTCONNECT when the TcpClient reports no connection; _socket itself must
            // already have been created by Connect.
            if (false == _socket.Connected)
            {
                return (int)AcErrCode.NG_NOTCONNECT;
            }
            // One send at a time: the receive thread's answers and the commands share one event.
            lock (_lockEventTable)
            {
                // BeginSend hands the callback the TcpClient. The code then blocks on the
                // SendPacket event until CallbackSendAsync sets it, and resets the event for the
                // next send while it still holds the lock.
                _socket.Client.BeginSend(sendBuf, 0, sendBuf.Length, SocketFlags.None,
                        new AsyncCallback(this.CallbackSendAsync), _socket);

                //---
                _lockEventTable[(int)LockType.SendPacket].WaitOne();
                _lockEventTable[(int)LockType.SendPacket].Reset();
            }
            //------
            return (int)AcErrCode.OK;
        }
        //--------------------
        /// <summary>
        /// telnet通信データ受信
        /// </summary>
        /// <param name="recvBuf">受信データ</param>
        /// <returns></returns>
        /// <remarks>
        /// 受信成功時のみ受信データを設定する。
        /// </remarks>
        private int Recv(ref byte[] recvBuf)
        {
            byte[] recvBuff = null;
            const int nRecvPoint = 0;

            // telnet受信
            var socket = _socket;
            if (null != socket && true == socket.Connected)
            {
                // Only bytes the socket already holds are read, so the call normally returns
                // without waiting; when none are available the result is NG_TELNET_NORECVDATA.
                int nSizeAvail = _socket.Available;
                if (0 >= nSizeAvail)
                {
                    // 受信データなし
                    return (int)AcErrCode.NG_TELNET_NORECVDATA;
                }
                recvBuff = new byte[_socket.Available];
                try
                {
                    // Receive may return fewer bytes than requested; the array is trimmed to the
                    // count actually read, so 120 bytes read into a 128-byte buffer leave a
                    // 120-byte array.
                    int nGetSize = _socket.Client.Receive(recvBuff,
                                        nRecvPoint, _socket.Available, SocketFlags.None);
                    if (0 >= nGetSize)
                    {
                        return (int)AcErrCode.NG_TELNET_RECV;
                    }
                    else
                    {
                        // サイズ合わせ
                        Array.Resize<byte>(ref recvBuff, nGetSize);
                    }
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    System.Diagnostics.Debug.WriteLine(ex.ToString());
                    // タイムアウトなどで取れない場合再試行
                    return (int)AcErrCode.NG_TELNET_RECV;
                }
                // recvBuf is assigned only on success; on any error the caller's array is left as
                // it was.
                recvBuf = recvBuff;
                return (int)AcErrCode.OK;
            }
            // 切断
            return (int)AcErrCode.NG_NOTCONNECT;
        }
        #endregion
        #region ネゴシエーション
        /// <summary>
        /// オプションネゴシエーション処理
        /// </summary>
        /// <param name="buf">受信バッファ データ配列</param>
        /// <param name="validLen">データ配列のサイズ</param>
        /// <remarks>
        /// オプションネゴシエーション処理を実行。
        /// </remarks>
        private void DoNegotiation(byte[] buf, int validLen)
        {
            byte btInp;
            int pos;

            // -- 送信対象は _neg_buf に格納する。
            pos = 0;
            // _optsts is a field, so the state reached at the end of one call carries over to the
            // next call.
            if (0 < validLen)
            {
                do
                {
                    btInp = buf[pos];
                    // Each byte is handled by the state that the byte before it set.
                    switch (_optsts)
                    {
                    case StateOptionNegotiate.STS_IDLE:
                        // アイドル状態
                        if (0xff == btInp)
                        {
                            // in negotiate command
                            _neg_buf.Clear();
                            _optsts = StateOptionNegotiate.STS_IAC;
                        }
                        else
                        {
                            // -- 通常のキーストローク
                            _neg_buf.Add(btInp);
                        }
                        break;
                    case StateOptionNegotiate.STS_IAC:
                        // The byte after IAC selects the command; that command's handler then
                        // receives the option byte that follows.
                        do_opt_iac(btInp);
                        break;
                    case StateOptionNegotiate.STS_DONT:
                        // Don't応答処理
                        do_opt_dont(btInp);
                        break;
                    case StateOptionNegotiate.STS_DO:
                        // Do応答処理
                        do_opt_do(btInp);
                        break;
                    case StateOptionNegotiate.STS_WONT:
                        // Won't応答処理
                        do_opt_wont(btInp);
                        break;
                    case StateOptionNegotiate.STS_WILL:
                        // Will応答処理
                        do_opt_will(btInp);
                        break;
                    case StateOptionNegotiate.STS_SB:
                        // Inside SB only byte 24 is acted on. Other bytes are consumed until
                        // do_opt_type or the closing IAC SE returns the state to IDLE.
                        if (24 == btInp)    // Cypher独自のネゴシエーション
                        {
                            // do_opt_type looks ahead in buf from pos and sets the state to IDLE
                            // itself; the outer loop still steps through the bytes it looked at.
                            do_opt_type(buf, pos, validLen);
                        }
                        else if ((0xf0 == btInp) && (0 < pos) && (0xff == buf[pos - 1]))
                        {
                            _optsts = StateOptionNegotiate.STS_IDLE;
                        }
                        break;
                    }
                    pos++;
                } while (pos < validLen);
            }

            //=======================
            if (0 < _neg_buf.Count)
            {
                // Data bytes collected in IDLE are added to the received list as one new chunk
                // after any chunks already there, so text that shared a packet with negotiation
                // still reaches the command methods.
                int nLen = _neg_buf.Count;
                byte[] tmpArry = _neg_buf.ToArray();
                lock (_recvBufList)
                {
                    // 複写して受信バッファに積む
                    byte[] recvArry = new byte[nLen];
                    Array.Copy(tmpArry, recvArry, nLen);
                    //--
                    _recvBufList.Add(recvArry);
                }
                // 送信ネゴシエーション後は、消して良い
                _neg_buf.Clear();
            }
        }
        /// <summary>
        /// オプションネゴシエーション処理
        /// </summary>
        /// <param name="buf">受信バッファ データ配列</param>
        /// <remarks>
        /// オプションネゴシエーション処理を実行。
        /// </remarks>
        private void DoNegotiation(byte[] buf)
        {
            // The receive thread and the fixed-wait SendCommand both come here: one at a time.
            lock (_neg_buf)
            {
                DoNegotiation(buf, buf.Length);
            }
        }
        //--------------------
        /// <summary>
        /// 受信No.0のTELNET処理
        /// </summary>
        /// <param name="c">受信データ</param>
        /// <returns>常時false</returns>
        private bool do_opt_idle(byte c)
        {
            // in negociate command
            if (0xFF == c)
            {
                // in negotiate command
                _neg_buf.Clear();
                // Same handling as the IDLE branch of DoNegotiation.
                _optsts = StateOptionNegotiate.STS_IAC;
            }
            else
            {
                // -- 通常のキーストローク
                _neg_buf.Add(c);
            }
            return false;
        }
        private void do_opt_iac(byte c)
        {
            // 0xfe DONT, 0xfd DO, 0xfc WONT, 0xfb WILL and 0xfa SB each set their state, and the
            // next byte is then treated as the option.
            if (0xfe == c)      // Don't 
            {
                _optsts = StateOptionNegotiate.STS_DONT;
            }
            else if (0xfd == c)  // Do
            {
                _optsts = StateOptionNegotiate.STS_DO;
            }
            else if (0xFC == c)  // Won't
            {
                _optsts = StateOptionNegotiate.STS_WONT;
            }
            else if (0xFB == c)  // Will
            {
                _optsts = StateOptionNegotiate.STS_WILL;
            }
            else if (0xFA == c)  // SB
            {
                _optsts = StateOptionNegotiate.STS_SB;
            }
            else
            {
                // Any other byte after IAC, including a second 0xff, is dropped.
                _optsts = StateOptionNegotiate.STS_IDLE;    // 後は確定して、IDLEに戻す
            }
        }
        /// <summary>
        /// ネゴシエーション Don't応答受信
        /// </summary>
        /// <param name="c">受信データ</param>
        /// <returns></returns>
        private int do_opt_dont(byte c)
        {
            {
                // Any DONT, whatever its option, marks the pending offer in _telnetOption as
                // refused and answered, which ends the wait in SendOptionWILL.
                TelnetOption telnetOption = _telnetOption;
                if (null != telnetOption)
                {
                    lock (telnetOption)
                    {
                        _telnetOption._allowOption = false;
                        _telnetOption._responsed = true;
                    }
                }
            }
            // Replies IAC WONT with the same option: DONT 24 is answered FF FC 18.
            byte[] setArry = new byte[3];
            {
                setArry[0] = 0xff;
                setArry[1] = 0xfc;
                setArry[2] = c;
            }
            // 返信
            int nRes = Send(setArry);      //Wont
            if ((int)AcErrCode.OK != nRes)
            {
                return nRes;
            }
            // The state goes back to IDLE only after the reply has been sent.
            _optsts = StateOptionNegotiate.STS_IDLE;
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// ネゴシエーション Do応答受信
        /// </summary>
        /// <param name="c">受信データ</param>
        /// <returns></returns>
        private int do_opt_do(byte c)
        {
            int nRes;
            // ""IAC + WILL + オプション"" Requestに対する Doの応答
            List<byte> optionArry = new List<byte>();
            // The reply starts with IAC; a command byte is added below only when this DO needs an
            // answer.
            optionArry.Add(0xff);
            TelnetOption telnetOption = _telnetOption;
            if (null != telnetOption)
            {
                Monitor.Enter(telnetOption);
            }
            // Option 1 is refused with WONT, while options 3, 24 and 31 are accepted with WILL;
            // for example IAC DO 31 is answered FF FB 1F.
            if (0x01 == c)
            {
                // 好きにさせないスイッチ
                optionArry.Add(0xfc);
            }
            else if(0x03 == c)
            {
                optionArry.Add(0xfb);
            }
            else if(0x18==c)
            {
                optionArry.Add(0xfb);
            }
            else if(0x1f==c)
            {
                optionArry.Add(0xfb);
            }
            else
            {
                // The object locked above, also when Connect has put a new one in the field.
                if ((null != telnetOption) && (c == telnetOption._option))
                {
                    // A DO for the option last offered by SendOptionWILL marks it allowed and
                    // answered.
                    // 許可するとき
                    telnetOption._allowOption = true;
                    telnetOption._responsed = true;
                }
                else
                {
                    // A DO for any other option that was not offered is refused with WONT.
                    optionArry.Add(0xfc);
                }
            }
            //-------------
            if (null != telnetOption)
            {
                Monitor.Exit(telnetOption);
            }
            if (1 == optionArry.Count)
            {
                // The DO acknowledges our own WILL, so it is not answered again (RFC 854).
                _optsts = StateOptionNegotiate.STS_IDLE;
                return (int)AcErrCode.OK;
            }
            // The option byte completes the three-byte reply.
            optionArry.Add(c);  // 返事をする。
            // 返信
            nRes = Send(optionArry.ToArray());            //WILL
            if ((int)AcErrCode.OK != nRes)
            {
                return nRes;
            }
            _optsts = StateOptionNegotiate.STS_IDLE;
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// ネゴシエーション Won't受信
        /// </summary>
        /// <param name="c">受信データ</param>
        /// <returns></returns>
        private int do_opt_wont(byte c)
        {
            // IAC DON'T 
            List<byte> optionArry = new List<byte>();
            // A WONT is always acknowledged with IAC DONT for the same option, such as FF FE 03
            // for WONT 3; a failed send returns NG_TELNET_SENDOPT without resetting the state.
            optionArry.Add(0xff);
            optionArry.Add(0xfe);
            optionArry.Add(c);
            // 返信
            int nRes = Send(optionArry.ToArray());      //Don't
            if ((int)AcErrCode.OK != nRes)
            {
                return (int)AcErrCode.NG_TELNET_SENDOPT;
            }
            _optsts = StateOptionNegotiate.STS_IDLE;
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// ネゴシエーション Will受信処理
        /// </summary>
        /// <param name="c">受信データ</param>
        /// <returns></returns>
        //--------------
        private int do_opt_will(byte c)
        {
            // IAC + DO + オプション
            List<byte> optionArry = new List<byte>();
            optionArry.Add(0xff);
            // All three branches add DO, so every WILL from the server is accepted: IAC WILL 1 is
            // answered FF FD 01. The option record is not touched here.
            if(c== 0x01)
            {
                optionArry.Add(0xfd);
            }
            else if(c==0x03)
            {
                optionArry.Add(0xfd);
            }
            else
            {
                optionArry.Add(0xfd);
            }
            optionArry.Add(c);
            int nRes = Send(optionArry.ToArray());             //Do	
            if ((int)AcErrCode.OK != nRes)
            {
                return (int)AcErrCode.NG_TELNET_SENDOPT;
            }
            _optsts = StateOptionNegotiate.STS_IDLE;
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// 文字コードセット要求処理
        /// IAC SB CHARSET REQUEST 13sp[20h] 21h:! 25h:% 22h:"
        /// </summary>
        /// <param name="buf">受信バッファ全体</param>
        /// <param name="pos">処理対象の配列参照位置</param>
        /// <param name="len">配列のデータ数</param>
        /// <returns></returns>
        private int do_opt_type(byte[] buf, int pos, int len)
        {
            int nRes;
            //---
            int p1 = (pos + 3);
            // The reply is sent only when the three bytes after 24 are 0x01, IAC, SE and all lie
            // inside this buffer; a sequence cut short by the end of the packet gets no reply.
            if (p1 < len)
            {
                if ((0x01 == buf[(pos + 1)]) && (0xff == buf[(pos + 2)]) && (0xf0 == buf[p1]))
                {
                    //-------------
                    byte[] sendHeaderText = new byte[11];
                    // A fixed 11-byte subnegotiation reply for option 24, framed by IAC SB and IAC
                    // SE.
                    sendHeaderText[0] = 0xff;
                    sendHeaderText[1] = 0xfa;
                    sendHeaderText[2] = 0x18;
                    sendHeaderText[3] = 0x00;
                    sendHeaderText[4] = 0x56;
                    sendHeaderText[5] = 0x54;
                    sendHeaderText[6] = 0x31;
                    sendHeaderText[7] = 0x30;
                    sendHeaderText[8] = 0x30;
                    sendHeaderText[9] = 0xff;
                    sendHeaderText[10] = 0xf0;

                    // 文字コードコードセットの要求
                    nRes = Send(sendHeaderText);
                    if ((int)AcErrCode.OK != nRes)
                    {
                        return (int)AcErrCode.NG_TELNET_SENDOPT;
                    }
                }
            }
            // The state returns to IDLE whether or not a reply was sent. The outer loop then reads
            // the rest of the sequence: 0x01 goes into _neg_buf as data, the following IAC clears
            // _neg_buf, and SE after IAC returns the state to IDLE, so nothing from the sequence
            // reaches the received list.
            _optsts = StateOptionNegotiate.STS_IDLE;
            // ここで終わりじゃない
            _telsts = StateTelnet.Negosiated;
            return (int)AcErrCode.OK;
        }
        #endregion
        #region テキスト変換
        /// <summary>
        /// エスケープ処理
        /// 0x1bに続くバイト列のテーブルで知られている部分はキャンセル
        /// </summary>
        /// <param name="buf">デコード実行済データ</param>
        /// <returns></returns>
        private int DoEscapeSequence(ref byte[] buf)
        {
            const byte escchar = 0x1b;
            const bool numsts = true;
            //------------
            int selpos;
            int sptpos;

            // buf is compacted in place: sptpos is the write index and never passes the read index
            // selpos, so a kept byte never overwrites one not yet read.
            sptpos = 0;
            byte byData;
            // A null buffer returns ILLEGAL and stays null.
            if (null == buf)
            {
                return (int)AcErrCode.ILLEGAL;
            }
            Boolean escape = false;

            selpos = 0;
            if (0 < buf.Length)
            {
                do
                {
                    byData = buf[selpos];
                    // ESC itself is never copied; it only marks the next byte as the start of a
                    // sequence.
                    if (escchar == byData)
                    {
                        escape = true;
                    }
                    else
                    {
                        switch (byData)
                        {
                            // Bytes in this list are kept when they stand alone. After ESC, the
                            // listed byte and the one after it are both dropped: ESC ( B loses all
                            // three bytes, and ESC M x also loses the x.
                            case 0x01:
                            case 0x02:
                            case 0x03:
                            case 0x04:
                            case 0x06:
                            case 0x07:
                            case 0x08:
                            case 0x09:
                            case (byte)'(':
                            case (byte)')':
                            case (byte)'*':
                            case (byte)'+':
                            case (byte)',':
                            case (byte)'-':
                            case (byte)'.':
                            case (byte)'/':
                            case (byte)'<':
                            case (byte)'A':
                            case (byte)'B':
                            case (byte)'C':
                            case (byte)'D':
                            case (byte)'E':
                            case (byte)'F':
                            case (byte)'G':
                            case (byte)'H':
                            case (byte)'I':
                            case (byte)'J':
                            case (byte)'K':
                            case (byte)'L':
                            case (byte)'M':
                            case (byte)'N':
                            case (byte)'O':
                            case (byte)'P':
                            case (byte)'V':
                            case (byte)'W':
                            case (byte)'Y':
                            case (byte)'Z':
                            case (byte)'\\':
                            case (byte)']':
                            case (byte)'c':
                            case (byte)'l':
                            case (byte)'m':
                            case (byte)'n':
                            case (byte)'o':
                            case (byte)'|':
                            case (byte)'}':
                            case (byte)'~':
                                {
                                    // エスケープ中は続く1バイトを読み飛ばす
                                    if (false == escape)
                                    {
                                        buf[sptpos] = byData;
                                        sptpos += 1;
                                    }
                                    else
                                    {
                                        // Each ++selpos in a sequence branch moves the read
                                        // position onto the next byte, and the ++selpos at the
                                        // bottom of the loop then steps past it, so every advance
                                        // drops one more input byte.
                                        ++selpos;
                                    }
                                    break;
                                }
                            // After ESC only this byte is dropped, and the next byte is handled
                            // normally.
                            case 0x0c: //  FF 改ページ
                            case 0x20:
                            case (byte)'#':
                                {
                                    // エスケープ中は除去
                                    if (false == escape)
                                    {
                                        buf[sptpos] = byData;
                                        sptpos += 1;
                                    }
                                    break;
                                }
                            case (byte)'$':
                                {
                                    if (false == escape)
                                    {
                                        buf[sptpos] = byData;
                                        sptpos += 1;
                                    }
                                    else
                                    {
                                        ++selpos;
                                        // After ESC $ the next byte is dropped, and if that byte
                                        // is not a digit the one after it is dropped too: ESC $ (
                                        // B removes all four bytes, while in ESC $ 1 x the x is
                                        // kept.
                                        if ((selpos < buf.Length) && (numsts != char.IsDigit((char)buf[selpos])))
                                        {
                                            ++selpos;
                                        }
                                    }
                                    break;
                                }
                            case (byte)'%':
                                {
                                    if (false == escape)
                                    {
                                        buf[sptpos] = byData;
                                        sptpos += 1;
                                    }
                                    else
                                    {
                                        // After ESC % the next byte is dropped; if that byte is
                                        // '!' one more is dropped, and if the byte then reached is
                                        // a digit, one more again. ESC % G removes three bytes.
                                        ++selpos;
                                        if ((selpos < buf.Length) && (33 == buf[selpos]))
                                        {
                                            ++selpos;
                                        }
                                        if ((selpos < buf.Length) && (numsts == char.IsDigit((char)buf[selpos])))
                                        {
                                            ++selpos;
                                        }
                                    }
                                    break;
                                }
                            case (byte)'[':
                                { // ESC [ 数字 ; 数字
                                    if (false == escape)
                                    {
                                        buf[sptpos] = byData;
                                        sptpos += 1;
                                    }
                                    else
                                    {
                                        // ESC [ takes up to two digits, an optional ';' and up to
                                        // two more digits, then the bottom of the loop skips the
                                        // final byte. ESC [ 1 2 ; 3 4 m and ESC [ K are removed
                                        // whole, while in ESC [ 1 2 3 m the '3' is dropped as the
                                        // final byte and 'm' is kept.
                                        ++selpos;
                                        if ((selpos < buf.Length) && (numsts == char.IsDigit((char)buf[selpos])))
                                        {
                                            ++selpos;
                                        }
                                        if ((selpos < buf.Length) && (numsts == char.IsDigit((char)buf[selpos])))
                                        {
                                            ++selpos;
                                        }
                                        if ((selpos < buf.Length) && (';' == buf[selpos]))
                                        {
                                            ++selpos;
                                            if ((selpos < buf.Length) && (numsts == char.IsDigit((char)buf[selpos])))
                                            {
                                                ++selpos;
                                            }
                                            if ((selpos < buf.Length) && (numsts == char.IsDigit((char)buf[selpos])))
                                            {
                                                ++selpos;
                                            }
                                        }
                                    }
                                    break;
                                }
                            // default出力
                            default:
                                {
                                    // Any other byte is kept, even directly after ESC, in which
                                    // case only the ESC is lost.
                                    buf[sptpos] = byData;
                                    sptpos += 1;
                                    break;
                                }
                        }
                        // Every non-ESC byte ends the escape, so only the byte right after ESC can
                        // start a sequence.
                        escape = false;
                    }
                    ++selpos;
                } while (selpos < buf.Length);//-----ここまで
            }

            // 配列は縮小する。
            Array.Resize<byte>(ref buf, sptpos);
            //NULLは、残したまま返す
            return (int)AcErrCode.OK;
        }
        /// <summary>
        /// 検索優先順位指定配列の先頭から順に検索バッファ内を探して、
        /// 最初にヒットした要素の検索バッファ内の位置を返却する。
        /// 
        /// 例)
        /// bufArryに 1,2,5,7,3,8,9を設定し
        /// findByteAryの配列に、2,4,7を指定したとき
        /// 返却する式の値を1にする。
        /// 
        /// </summary>
        /// <param name="bufArry">検索バッファ</param>
        /// <param name="nStartPos">検索開始位置</param>
        /// <param name="findByteArry">検索優先順位指定配列</param>
        /// <returns>見つかった位置。見つからなかった場合-1</returns>
        private int FindByteArray(byte[] bufArry, int nStartPos, byte[] findByteArry)
        {
            // Search bytes are tried in array order, each over the whole buffer from index 0, so
            // priority beats position: with buffer 1,2,5,7 and search bytes 7,2 the result is 3,
            // not 1.
            int findPos = findByteArry.Length;
            int nRevPos = bufArry.Length;
            for (int i3 = 0; i3 < findPos; i3++)
            {
                byte byFindMask = findByteArry[i3];
                for (int i4 = 0; i4 < nRevPos; i4++)
                {
                    if (byFindMask == bufArry[i4])
                    {
                        return i4;      // 見つけた
                    }
                }
            }
            return -1;          // 見つからない場合
        }
        /// <summary>
        /// 配列内の要素で、ある値を検索して、最初に見つかった位置を返却する。<br/>
        /// 
        /// 例)
        /// bufArryに 1,2,5,7,3,8,9を設定し
        /// findByteAryの値として 2 を範囲指定したとき
        /// 返却する式の値を1にする。
        /// </summary>
        /// <param name="bufArry">検索バッファ配列</param>
        /// <param name="nStartPos">検索対象開始位置</param>
        /// <param name="findByte">検索対象データ</param>
        /// <returns>返却値 見つかった位置。見つからない場合は-1</returns>
        private int FindByteArray(byte[] bufArry, int nStartPos, byte findByte)
        {
            // Plain linear scan from index 0; a byte that occurs twice returns its first index.
            int nRevPos = bufArry.Length;
            for (int pos = 0; pos < nRevPos; pos++)
            {
                if (findByte == bufArry[pos])
                {
                    return pos;
                }
            }
            // 見つからない場合
            return -1;
        }
        /// <summary>
        /// 受信バッファ配列を取得
        /// </summary>
        /// <returns></returns>
        private byte[] GetRecvBufArray()
        {
            // The list's lock is held for the whole copy, so the receive thread cannot add a chunk
            // between sizing and copying.
            Monitor.Enter(_recvBufList);
            try
            {
                // サイズの決定
                int nCopySize; //=合計の配列数
                int nBefCnt;        //配列数カウンタ
                int nInfo;          //一時配列サイズ

                nCopySize = 0;
                //--------------
                byte[] pBuff;
                {
                    foreach (var arryRecvBuf in _recvBufList)
                    {
                        if (null != arryRecvBuf)
                        {
                            nCopySize = arryRecvBuf.Length + nCopySize;
                        }
                    }
                    // An empty list, or one with only empty chunks, gives null rather than a
                    // zero-length array; callers test for null.
                    if (0 >= nCopySize)
                    {
                        return null;
                    }
                }

                // 配列にコピー
                {
                    nBefCnt = 0;          // 格納配列のカウンタ
                    nInfo = 0;            // 一時配列格納クリア
                    pBuff = new byte[nCopySize];

                    {
                        // Chunks are joined in arrival order: chunks of 3 and 5 bytes give an
                        // 8-byte array with the second chunk at offset 3. The list is not cleared
                        // here; ClearRecvBuffer does that.
                        foreach (var arryRecvBuf in _recvBufList)
                        {
                            nInfo = arryRecvBuf.Length;
                            Array.Copy(arryRecvBuf, 0, pBuff, nBefCnt, nInfo);
                            nBefCnt = nInfo + nBefCnt;
                        }
                    }
                }
                return pBuff;
            }
            finally
            {
                Monitor.Exit(_recvBufList);
            }
        }
        /// <summary>
        /// 受信バッファ初期化
        /// </summary>
        private void ClearRecvBuffer()
        {
            lock (_recvBufList)
            {
                _recvBufList.Clear();
            }
        }
        #endregion
        #region 変数
        /// <summary>
        /// Received data chunks in arrival order; the receive thread, DoNegotiation and the command
        /// methods all access the list under a lock on the list itself.
        /// </summary>
        List<byte[]> _recvBufList = null;       // 受信バッファ
        /// <summary>NegotiateState</summary>
        private StateOptionNegotiate _optsts;
        /// <summary>TelState</summary>
        private StateTelnet _telsts;
        //--------------
        private TcpClient _socket;                  // 通信オブジェクト
        //----------
        private int _portNo;                    // 接続先ポート番号(CC)
        //--------
        private Thread _threadRecv;     // 受信スレッド
        /// <summary>
        /// Read by the receive thread on every pass; Disconnect sets it, and Connect clears it
        /// before starting a new thread.
        /// </summary>
        private bool _threadRecvStopFlag;               // 受信スレッド停止

        // コマンド
        private string _lastErrorMessage;
        //==============================
        private object _lockRecv;

        // バッファの定義宣言
        private List<byte> _neg_buf;                // ネゴシエーション情報を格納するデータバッファ
        // オプションの情報
        private TelnetOption _telnetOption;
        //-----------------
        private AsyncCallback _CallAsyncRecvFunc;
        // オプション設定値
        private object[] _optionTelnetArry;

        //--------------------
        /// <summary>
        /// 文字コード変換処理
        /// </summary>
        /// <param name="srcBuf">入力文字データ</param>
        /// <returns>出力文字データ</returns>
        private String ConvertCharset(byte[] srcBuf)
        {
            const byte nul = 0;
            int i;
            int j;
            byte[] workBuf;

            char[] endBuf = null;
            // The charset comes from the CharCode option slot, which is UTF-8 after construction;
            // a value other than the three handled below gives an empty string.
            var charset = (OptionCharset)_optionTelnetArry[(int)OptionTelnet.CharCode];
            var len = srcBuf.Length;
            String result = string.Empty;

            if (OptionCharset.UTF8 == charset)
            {
                // NUL文字を取り除く
                char byData;
                // この後に正しいサイズにして返す
                char[] cBuf = Encoding.UTF8.GetString(srcBuf).ToCharArray();
                // U+0000 characters are dropped after decoding, so bytes 41 00 42 give "AB".
                int lenOut = cBuf.Length;
                endBuf = new char[lenOut];
                // ゼロリセット
                j = 0;
                i = 0;
                if (0 < lenOut)
                {
                    do
                    {
                        byData = cBuf[i];
                        if (0 != byData)
                        {
                            endBuf[j] = byData;
                            j++;
                        }
                        i++;
                    } while (i < lenOut);
                }
                Array.Resize<char>(ref endBuf, j);
                result = new string(endBuf);
            }
            else if (OptionCharset.Shift_JIS == charset)
            {
                // The loop below steps one or two bytes at a time and copies every non-zero byte,
                // so 82 A0 00 41 becomes 82 A0 41.
                workBuf = new byte[len];
                // Output room is twice the input length; only the cntEndPt characters the decoder
                // writes are kept.
                endBuf = new char[workBuf.Length << 1];
                j = 0;
                i = 0;


                // ヌル文字を削る
                if (0 < len)
                {
                    var nextPos = 1;
                    do
                    {
                        byte read1 = srcBuf[i];
                        if (nul != read1)
                        {
                            workBuf[j] = read1;
                            j++;
                            if (nextPos < len)
                                if (nul != srcBuf[nextPos])
                                {
                                    i++;
                                    nextPos++;
                                    workBuf[j] = srcBuf[i];
                                    j++;
                                }
                        }
                        i++;
                        nextPos++;
                    } while (i < len);
                }

                // Decodes only the j bytes copied.
                int cntEndPt = System.Text.Encoding.GetEncoding("shift_jis").GetDecoder().GetChars(workBuf, 0, j, endBuf, 0);
                Array.Resize(ref endBuf, cntEndPt);
                result = new string(endBuf);
            }
            else if (OptionCharset.EUC == charset)
            {
                // EUC-JP is decoded directly, with NUL characters left in.
                result = Encoding.GetEncoding("EUC-JP").GetString(srcBuf);
            }
            return result;
        }
        //--------------------
        private void StockRecvBuffer(byte[] byRecvBuf, int bufLen)
        {
            lock (_recvBufList)
            {
                //------
                byte[] arryBuff = new byte[bufLen];
                //＃ここでコピーしないとバッファが書き換わる
                Array.Copy(byRecvBuf, arryBuff, bufLen);
                // The copy is appended as a new chunk at the end of the list.
                _recvBufList.Add(arryBuff);
            }
        }
        //----
        // 送信・受信スレッドをブロックするためのイベントオブジェクト
        private ManualResetEvent[] _lockEventTable;

        #endregion
        #endregion
    }
    //======================================
}
