/*
 * Base for device clients that talk to a device through WebRequest. A constructor fixes the
 * scheme, host, port, timeouts and credentials, and HostAddress can later swap the host while
 * keeping the scheme. A derived class builds a request with CreateBaseWebRequest from a Uri and a
 * port, then calls SendRequest. SendRequest gets the reply, converts its body to bytes, a string
 * or an image as ResponseTypes asks, wraps it with status and headers in a WebResult, and closes
 * the reply. Failures come back as int codes: eErrorCode values, a protocol status code or a
 * WebExceptionStatus number. m_strLastOsErr keeps the last exception message and m_strErrResponce
 * keeps the last error body.
 */
using System;
using System.Text;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcProtocol.WebProtocol;


namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// Every constructor does its setup inside try/finally with a success flag. If any step throws,
    /// such as a Uri that does not parse, Dispose(true) runs before the exception reaches the
    /// caller, so no half-built object is handed back.
    /// </summary>
    public abstract class StdProtocolCommon : ProtocolCommon
    {

//通信タイムアウト
        public enum eTimeout
        {
            /// <summary>
            /// Milliseconds, the unit of WebRequest.Timeout and Stream.ReadTimeout. 15000 gives 15
            /// seconds, which the parameterless constructor applies to both sending and receiving.
            /// </summary>
            Default = 15000,
            Dummy = 0
        }

        /// <summary>
        /// Chooses which form the reply body takes inside the WebResult that SendRequest returns:
        /// byte[], string or Image.
        /// </summary>
        public enum ResponseTypes
        {
            ByteArray,
            String,
            Image
        }

        public enum  MaxSize
        {
            /// <summary>
            /// Each Read in ConvertWebResponseToByteArray asks for at most 3 * 1024 = 3072 bytes.
            /// Times 32 (98304 bytes), it is also the starting buffer for a reply of unknown length
            /// and the step by which the buffer grows.
            /// </summary>
            ReadBytes = 3 * 1024,
            Dummy = 0
        }

        #region メンバー変数
        //Uri
        protected Uri m_BaseUri = null;

        // プロキシー
        protected WebProxy m_Proxy = null;
        //OSエラーメッセージ
        protected string m_strLastOsErr = null;
        protected string m_UserName = null;
        protected string m_UserPass = null;

        /// <summary>
        /// m_nTimeoutRecv becomes the ReadTimeout of the reply stream in
        /// ConvertWebResponseToByteArray. A send timeout reaches a request only through the
        /// nSendTimeout argument of CreateBaseWebRequest.
        /// </summary>
        protected int m_nTimeoutSend;
        protected int m_nTimeoutRecv;
        /// <summary>
        /// CreateBaseWebRequest takes the port as an argument and ignores any port inside the Uri,
        /// so this value and m_BaseUri.Port can differ.
        /// </summary>
        protected int m_nPortNo;
        /// <summary>
        /// Refilled by ConvertWebErrResponseToString on each WebException caught in SendRequest,
        /// and emptied when that exception carries no reply.
        /// </summary>
        protected string m_strErrResponce = null;
        #endregion

        #region プロパティ
        /// <summary>
        /// ホストアドレス
        /// </summary>
        public string HostAddress
        {
            get
            {
                return m_BaseUri.AbsoluteUri;
            }
            // The scheme stays the one the object was built with (http when there is none yet).
            // A "host:port" value, or a port still unset, also sets m_nPortNo from the Uri.
            set
            {
                //デバイスのホスト名:ポート
                m_BaseUri = new Uri(((null != m_BaseUri) ? m_BaseUri.Scheme : Uri.UriSchemeHttp) + System.Uri.SchemeDelimiter + value);
                // With m_nPortNo at 0 and value "dev", the default port 80 is copied. With
                // "dev:8080" the port becomes 8080. With "dev" while m_nPortNo is already 8443,
                // 8443 is kept.
                if ((false == m_BaseUri.IsDefaultPort) || (0 == m_nPortNo))
                {
                    m_nPortNo = m_BaseUri.Port;
                }
            }
        }

        /// <summary>
        /// 送信タイムアウト
        /// </summary>
        public int TimeoutSend
        {
            get { return m_nTimeoutSend; }
            set { m_nTimeoutSend = value; }
        }

        /// <summary>
        /// 受信タイムアウト
        /// </summary>
        public int TimeoutRecv
        {
            get { return m_nTimeoutRecv; }
            set { m_nTimeoutRecv = value; }
        }

        /// <summary>
        /// ポートの変更
        /// </summary>
        public int PortNo
        {
            get { return m_nPortNo; }
            set { m_nPortNo = value; }
        }

        /// <summary>
        /// ユーザー設定
        /// </summary>
        public string UserName
        {
            get { return m_UserName; }
            set { m_UserName = value; }
        }

        /// <summary>
        /// パスワード設定
        /// </summary>
        public string Password
        {
            get { return m_UserPass; }
            set { m_UserPass = value; }
        }

        /// <summary>
        /// 最後のOSエラーメッセージ
        /// </summary>
        public string LastOsError
        {
            get { return m_strLastOsErr; }
        }

        /// <summary>
        /// プロキシーの設定
        /// </summary>
        public WebProxy Proxy
        {
            // Null until SetProxy is called; every constructor resets it to null.
            get { return m_Proxy; }
        }

        /// <summary>
        /// エラー応答の内容
        /// </summary>
        public string ErrResponce
        {
            get { return m_strErrResponce; }
            set { m_strErrResponce= value;}
        }


        #endregion プロパティ

        /// <summary>
        /// Proxyの設定
        /// </summary>
        public void SetProxy(string strHost, int nProxyPort)
        {
            // Each call builds a new WebProxy that replaces the previous one.
            m_Proxy = new WebProxy(strHost, nProxyPort);
            return;
        }

        #region テストプログラム用
        /// <summary>
        /// 英数字によるランダムな文字列の生成
        /// </summary>
        /// <param name="nRandLen"></param>
        /// <returns></returns>
        public static string CreateRandString(int nRandLen)
        {
            // One byte of pseudo-random data per output character, so a length of 0 gives an empty
            // string.
            byte[] byRnd = new byte[nRandLen];
            System.DateTime dt = System.DateTime.Now;
            // The seed is the clock's tick count cast to int, so two calls that read the same tick
            // value produce the same string.
            Random rnd = new Random((int)dt.Ticks);	//乱数準備
            //乱数を求める
            rnd.NextBytes(byRnd);

            //英数文字配列準備
            System.Text.StringBuilder strSB = new System.Text.StringBuilder();
            string strRnd = "1234567890abcdef";
            int nRndLen = strRnd.Length;
            for (int i = 0; i < nRandLen; i++)
            {
                // Each byte picks a character by remainder. Since 256 is a multiple of 16, each of
                // the 16 characters covers exactly 16 byte values. For example, byte 31 gives 31 %
                // 16 = 15, which is 'f'.
                strSB.Append(strRnd[byRnd[i] % nRndLen]);
            }
            return strSB.ToString();
        }//public static string CreateRandString(int nRandLen)

        #endregion テストプログラム用
        #region コンストラクター

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="strHost">デバイスのホスト名</param>
        /// <param name="nPortNo">デバイスのポート番号</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, string strHost, int nPortNo
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                // A null or empty host falls back to the loopback address 127.0.0.1.
                if (true == String.IsNullOrEmpty(strHost))
                {
                    strHost = "127.0.0.1";
                }
                // The host string may carry its own ":port", but this constructor stores nPortNo
                // as the port regardless.
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + strHost);
                m_Proxy = null;
                m_nPortNo = nPortNo;
                // One value sets both timeouts; TimeoutSend and TimeoutRecv can set them
                // separately later.
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="strHost">デバイスのホスト名</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, string strHost
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                if (true == String.IsNullOrEmpty(strHost))
                {
                    strHost = "127.0.0.1";
                }
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + strHost);
                m_Proxy = null;
                // Without a port argument the port comes from the Uri. That is the scheme default,
                // such as 80 for http or 21 for ftp, or the port written in strHost, as in
                // "dev:8080".
                m_nPortNo = m_BaseUri.Port;
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="nIPv4Addr">デバイスのIPアドレス</param>
        /// <param name="nPortNo">デバイスのポート番号</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, int nIPv4Addr, int nPortNo
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                // Network.IntIPv4AddrToByteArry turns the int into address bytes, and IPAddress
                // prints them as dotted IPv4 text for the Uri host.
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + new IPAddress(Network.IntIPv4AddrToByteArry(nIPv4Addr)));
                m_Proxy = null;
                m_nPortNo = nPortNo;
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="nIPv4Addr">デバイスのIPアドレス</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, int nIPv4Addr
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + new IPAddress(Network.IntIPv4AddrToByteArry(nIPv4Addr)));
                m_Proxy = null;
                // A dotted address carries no port, so this always takes the scheme's default
                // port.
                m_nPortNo = m_BaseUri.Port;
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }


        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="iPAddr">デバイスのIPアドレス</param>
        /// <param name="nPortNo">デバイスのポート番号</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, IPAddress iPAddr, int nPortNo
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                // An IPv6 address goes in brackets, as a URI host needs.
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + ((System.Net.Sockets.AddressFamily.InterNetworkV6 == iPAddr.AddressFamily) ? "[" + iPAddr + "]" : iPAddr.ToString()));
                m_Proxy = null;
                m_nPortNo = nPortNo;
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }


        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="strUriScheme">プロトコル 例。http ftp</param>
        /// <param name="iPAddr">デバイスのIPアドレス</param>
        /// <param name="nTimeout">送信、受信タイムアウト</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, IPAddress iPAddr
                                  , int nTimeout, string strUser, string strPass)
        {
            bool bNoErr = false;
            try
            {
                // A null iPAddr throws NullReferenceException inside the try, so Dispose(true)
                // runs before the exception leaves.
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + ((System.Net.Sockets.AddressFamily.InterNetworkV6 == iPAddr.AddressFamily) ? "[" + iPAddr + "]" : iPAddr.ToString()));
                m_Proxy = null;
                // The address text never carries a port, so the port is the scheme default, such
                // as 80 for http.
                m_nPortNo = m_BaseUri.Port;
                m_nTimeoutSend = nTimeout;
                m_nTimeoutRecv = nTimeout;
                m_UserName = strUser;
                m_UserPass = strPass;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        protected StdProtocolCommon()
        {
            bool bNoErr = false;
            try
            {
                // No base Uri exists yet, and m_nPortNo keeps its default of 0. The first
                // HostAddress assignment therefore copies the Uri's port.
                m_BaseUri = null;
                m_Proxy = null;
                if (null != m_BaseUri)
                {
                    m_nPortNo = m_BaseUri.Port;
                }
                // Both directions start at 15000 ms. The credentials start as empty strings, not
                // null.
                m_nTimeoutSend = (int)eTimeout.Default;
                m_nTimeoutRecv = (int)eTimeout.Default;
                m_UserName = String.Empty;
                m_UserPass = String.Empty;
                m_strLastOsErr = String.Empty;
                bNoErr = true;
            }
            finally
            {
                if (false == bNoErr)
                {
                    Dispose(true);
                }
            }
        }

        #endregion コンストラクター

        #region 通信/プロトコル共通関数
        /// <summary>
        /// Null after the parameterless constructor until HostAddress is assigned.
        /// </summary>
        protected Uri BaseUri
        {
            get { return m_BaseUri; }
        }
        
        /// <summary>
        /// Webアクセス用のオブジェクトを作成する
        /// </summary>
        /// <param name="WebUri">Uri情報</param>
        /// <param name="nPortNo">ポート</param>
        /// <param name="nSendTimeout">送信タイムアウト</param>
        /// <param name="strRelPath">相対パス</param>
        /// <param name="DestWebReq">Webアクセスオブジェクト</param>
        /// <returns>エラーコードを返す</returns>
        protected virtual int CreateBaseWebRequest(Uri WebUri, int nPortNo, int nSendTimeout
                                                  , string strRelPath, ref WebRequest DestWebReq)
        {
            // Builds the URL from WebUri's scheme and host plus the explicit nPortNo, then lets
            // WebRequest.Create pick the handler by scheme. Failures return an eErrorCode value
            // with the exception message in m_strLastOsErr. If Create itself fails, DestWebReq
            // keeps the caller's value.
            int nCommState = (int)eErrorCode.Success;
            string strRelPathWork;
            WebRequest wqWebReq;
            try
            {
                strRelPathWork = strRelPath;
                //リソースパスの先頭が'/'で始まっている場合は、先頭の一文字を削除する
                if (0 < strRelPath.Length)
                {
                    if ('/' == strRelPath[0])
                    {
                        if (1 < strRelPath.Length)
                        {
                            strRelPathWork = strRelPath.Substring(1);
                        }
                        else
                        {
                            strRelPathWork = String.Empty;
                        }
                    }
                }

                //サーバーの絶対URIの作成
                //通信コネクションの作成
                string strUrlWork = WebUri.Scheme + Uri.SchemeDelimiter + WebUri.Host + ":" + nPortNo + "/"
                                  + strRelPathWork;
                wqWebReq = WebRequest.Create(strUrlWork);
                // DestWebReq is assigned before the timeout is set. If the Timeout setter rejects
                // the value, the caller holds the request while the code is InternalError.
                DestWebReq = wqWebReq;

                //送信タイムアウト
                wqWebReq.Timeout = nSendTimeout;
                //正常に終了

            }
            catch (NotSupportedException nspEx)
            {
                nCommState = (int)eErrorCode.ProtocolNotSupported;
                m_strLastOsErr = nspEx.Message;
            }
            catch (ArgumentNullException anpEx)
            {
                nCommState = (int)eErrorCode.BadParameter;
                m_strLastOsErr = anpEx.Message;
            }
            catch (System.Security.SecurityException sesEx)
            {
                nCommState = (int)eErrorCode.PermitNone;
                m_strLastOsErr = sesEx.Message;
            }
            catch (UriFormatException ufpEx)
            {
                // WebRequest.Create throws this when the assembled URL does not parse, for
                // instance because the host text is invalid.
                nCommState = (int)eErrorCode.ErrHostName;
                m_strLastOsErr = ufpEx.Message;
            }
            catch (Exception exEx)
            {
                nCommState = (int)eErrorCode.InternalError;
                m_strLastOsErr = exEx.Message;
            }

            return (nCommState);

        }//protected virtual int CreateBaseWebRequest(Uri WebUri, int nPortNo, int nSendTimeout...



        /// <summary>
        /// Webアクセス要求を行う
        /// </summary>
        /// <param name="webReq">Webアクセスのプロトコル</param>
        /// <param name="resType">データーの返答形式</param>
        /// <param name="webRes">返信内容</param>
        /// <returns></returns>
        protected int SendRequest(WebRequest webReq, ResponseTypes resType, ref WebResult webRes)
        {
            // Sends webReq through the overload below. It reads the reply body in the form resType
            // asks for and wraps the code, reply and data in a WebResult. The return value is the
            // transport code when no reply came, and otherwise the conversion code.
            int nRet;
            WebResponse webSendRes;
            string strResData;
            Image imgResData;

            if (null == webReq)
            {
                // A null request returns BadParameter and leaves webRes as the caller passed it.
                return (int)eErrorCode.BadParameter;
            }

            //ここでサーバーに対して処理要求を送信し返答をもらう。
            webSendRes = null;
            // webSendRes starts null and the overload assigns it only when GetResponse succeeds,
            // so null afterwards means no reply was obtained.
            nRet = this.SendRequest(webReq, ref webSendRes);
            // The WebResult then carries only the code, such as 404 from an HTTP error reply or
            // eErrorCode.Timeout. Its data accessors and Headers return null.
            if (null == webSendRes)
            {
                //送信エラー
                webRes = new WebResult(nRet);
            }
            else
            {
                //データーを得る
                switch (resType)
                {
                    case ResponseTypes.ByteArray:
                        {
                            byte[] resData = null;
                            nRet = ConvertWebResponseToByteArray(webSendRes, ref resData);
                            // If conversion fails, the method returns early with the reply
                            // closed; webRes is left unchanged.
                            if (this.IsSuccess(nRet) == false)
                            {
                                webSendRes.Close();
                                return (nRet);
                            }
                            // The WebResult copies ContentType, CharacterSet and Headers now,
                            // while the reply is still open; the reply is closed further down.
                            webRes = new WebResult(nRet, webSendRes, resData);
                            break;
                        }
                    case ResponseTypes.Image:
                        {
                            imgResData = null;
                            nRet = ConvertWebResponseToImage(webSendRes, ref imgResData);
                            if (this.IsSuccess(nRet) == false)
                            {
                                webSendRes.Close();
                                return (nRet);
                            }
                            webRes = new WebResult(nRet, webSendRes, imgResData);
                            break;
                        }
                    // ResponseTypes.String and any value the switch does not list land here.
                    default:
                        {
                            strResData = String.Empty;
                            nRet = ConvertWebResponseToString(webSendRes, ref strResData);
                            if (this.IsSuccess(nRet) == false)
                            {
                                webSendRes.Close();
                                return (nRet);
                            }
                            webRes = new WebResult(nRet, webSendRes, strResData);
                            break;
                        }

                }
            }

            //HttpWebRequestセッションの切断
            if (null != webSendRes)
            {
                // Each early return above closes the reply itself, so every path that obtained a
                // reply closes it exactly once.
                webSendRes.Close();
            }

            return (nRet);
        }//protected int SendRequest(WebRequest webReq, ResponseTypes resType, ref WebResult webRes)

        /// <summary>
        /// Webアクセス要求を行う
        /// </summary>
        /// <param name="webReq">Webアクセスのプロトコル</param>
        /// <param name="webRes">返信内容</param>
        /// <returns></returns>
        protected int SendRequest(WebRequest webReq, ref WebResponse webRes)
        {
            if (null == webReq)
            {
                return (int)eErrorCode.BadParameter;
            }

            // webRes is written only when GetResponse returns. On any exception it keeps the
            // caller's value, which is why the overload above sets it to null first.
            int nCommState = (int)eErrorCode.Success;
            try
            {
                //ここでサーバーに対して処理要求を送信し返答をもらう。
                webRes = webReq.GetResponse();
                nCommState = (int)eErrorCode.Success;
            }
            catch (System.IO.IOException ioEx)
            {
                // WriteLog stores the message only when an application log exists, so each catch
                // stores it again here.
                WriteLog(webReq.RequestUri, ioEx);
                m_strLastOsErr = ioEx.Message;
                nCommState = (int)eErrorCode.InputOutput;
            }
            catch (System.Net.ProtocolViolationException pvEx)
            {
                WriteLog(webReq.RequestUri, pvEx);
                m_strLastOsErr = pvEx.Message;
                nCommState = (int)eErrorCode.ProtocolViolation;
            }
            catch (NotSupportedException nsEx)
            {
                WriteLog(webReq.RequestUri, nsEx);
                m_strLastOsErr = nsEx.Message;
                nCommState = (int)eErrorCode.ProtocolNotSupported;
            }
            catch (WebException wEx)
            {
                // After the code is chosen, the body of the error reply is read into
                // m_strErrResponce; with no reply, that field is emptied.
                WriteLog(webReq.RequestUri, wEx);
                m_strLastOsErr = wEx.Message;

                // An HTTP or FTP error reply supplies its own status, such as 404 or 550. Only
                // when there is none does the WebExceptionStatus decide. Timeout maps to
                // eErrorCode.Timeout, and any other status, such as ConnectFailure, returns that
                // enum's numeric value.
                nCommState = GetProtocolStatusCode(wEx.Response);
                if ((int)eErrorCode.InternalError == nCommState)
                {
                    //プロトコルに応じてステートコードが取得できない場合
                    if (WebExceptionStatus.Timeout == wEx.Status)
                    {
                        //送受信タイムアウト
                        nCommState = (int)eErrorCode.Timeout;
                    }
                    else
                    {
                        nCommState = (int)wEx.Status;
                    }
                }

                //HTTPエラーメッセージからエラーの原因の内容を取得
                ConvertWebErrResponseToString(wEx.Response);
            }
            catch (Exception exEx)
            {
                WriteLog(webReq.RequestUri, exEx);
                m_strLastOsErr = exEx.Message;
                // Exception types not matched above all map to Unknown.
                nCommState = (int)eErrorCode.Unknown;
            }
            return (nCommState);
        }//protected int SendRequest(WebRequest webReq, ref WebResponse webRes)


        /// <summary>
        /// 返信内容から、プロトコルのステートコードを取得する
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <returns>エラーコードを返す</returns>
        protected static int GetProtocolStatusCode(WebResponse webRes)
        {
            // InternalError doubles as the marker for "no protocol code". Callers compare against
            // it to decide whether to fall back to the WebExceptionStatus.
            if (null == webRes)
            {
                return (int)eErrorCode.InternalError;
            }
            // The type test is exact. Any other response class, including one derived from
            // FtpWebResponse or HttpWebResponse, yields InternalError.
            if (typeof(FtpWebResponse) == webRes.GetType())
            {
                FtpWebResponse ftpWebRes = (FtpWebResponse)webRes;
                // FtpStatusCode and HttpStatusCode hold the protocol's own numbers, such as 550 or
                // 404.
                return (int)ftpWebRes.StatusCode;
            }
            else if (typeof(HttpWebResponse) == webRes.GetType())
            {
                HttpWebResponse httpWebRes = (HttpWebResponse)webRes;
                return (int)httpWebRes.StatusCode;
            }
            return (int)eErrorCode.InternalError;
        }//protected static int GetProtocolStatusCode(WebResponse webRes)

        /// <summary>
        /// FTPまたはHTTPの応答を文字列として取得する
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <returns>応答の文字列</returns>
        protected static string GetProtocolResponseText(WebResponse webRes)
        {
            System.IO.Stream webStm = null;
            string strResData = null;

            // Returns empty text for a null reply, a reply that is neither FTP nor HTTP, a missing
            // stream, or any read error. The body is decoded as UTF-8 whatever charset the reply
            // declares.
            if (null == webRes)
            {
                return String.Empty;
            }
            // Retrieve the message
            webStm = null;
            strResData = String.Empty;
            try
            {
                if (typeof(FtpWebResponse) == webRes.GetType())
                {
                    FtpWebResponse ftpWebRes = (FtpWebResponse)webRes;
                    webStm = ftpWebRes.GetResponseStream();
                    if (null != webStm)
                    {
                        System.IO.StreamReader objReader = new System.IO.StreamReader(webStm, System.Text.Encoding.UTF8);
                        // strResData changes only after ReadToEnd completes, so a read error
                        // leaves it empty rather than partly filled.
                        strResData = objReader.ReadToEnd();
                    }
                }
                else if (typeof(HttpWebResponse) == webRes.GetType())
                {
                    HttpWebResponse httpWebRes = (HttpWebResponse)webRes;
                    webStm = httpWebRes.GetResponseStream();
                    if (null != webStm)
                    {
                        System.IO.StreamReader objReader = new System.IO.StreamReader(webStm, System.Text.Encoding.UTF8);
                        strResData = objReader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }
            return strResData;
        }//protected static string GetProtocolResponseText(WebResponse webRes)


        /// <summary>
        /// エラーを出力先のログに書き込む
        /// </summary>
        /// <param name="requestUri">書込みに使用したIPアドレス情報</param>
        /// <param name="err">エラーオブジェクト</param>
        protected void WriteLog(Uri requestUri, Exception err)
        {
            // A null Uri or exception throws here instead of being logged. Callers pass
            // webReq.RequestUri or webRes.ResponseUri.
            if (null == requestUri)
            {
                throw new ArgumentNullException("requestUri");
            }

            if (null == err)
            {
                throw new ArgumentNullException("err");
            }

            //ログの出力先が存在するか
            if (null != AcCommon.SharedInstance.AppLog)
            {
                //Webエラーの場合
                if (typeof(WebException) == err.GetType())
                {
                    // For an exception whose type is exactly WebException, its status, such as
                    // Timeout or ProtocolError, is added to the log line. Subclasses take the
                    // plain branch.
                    WebException webExp = (WebException)err;
                    AcCommon.SharedInstance.AppLog.Write(
                         string.Format("URL:={0:s} HttpStatus={1:s} err={2:s}"
                         , requestUri.ToString()
                         , webExp.Status.ToString()
                         , webExp.ToString()));

                }
                else //それ以外のエラーの場合
                {
                    AcCommon.SharedInstance.AppLog.Write(
                        string.Format("URL:={0:s} err={1:s}"
                        , requestUri.ToString() ,err.ToString()));
                }
                // Reached only when a log exists; without one, m_strLastOsErr is left as it was.
                m_strLastOsErr = err.Message;
            }
        }//protected void WriteLog(Uri requestUri, Exception err)

        /// <summary>
        /// 返信内容の文字情報をバイト配列情報にする
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <param name="resData">バイト配列</param>
        /// <returns>エラーコードを返す</returns>
        private int ConvertWebResponseToByteArray(WebResponse webRes, ref byte[] resData)
        {
            // Reads the reply stream to its end into a growing buffer and returns an array trimmed
            // to the bytes actually read. resData is left unchanged on any failure.
            if (null == webRes)
            {
                return (int)eErrorCode.BadParameter;
            }
            byte[] byBuf = null;
            System.IO.Stream webStm = null;
            int nRcvPos;
            int nRet;

            try
            {
                // ContentLength is -1 when the reply gives none. The buffer then starts at 3072 *
                // 32 = 98304 bytes, and otherwise at the announced length.
                if (0 >= webRes.ContentLength)
                {
                    byBuf = new byte[(int)MaxSize.ReadBytes * 32];
                }
                else
                {
                    byBuf = new byte[(int)webRes.ContentLength];
                }

                webStm = webRes.GetResponseStream();

                //受信タイムアウト
                webStm.ReadTimeout = m_nTimeoutRecv;

                nRcvPos = 0;
                //ReadBytes毎に受信する
                while (true)
                {
                    // Grows the buffer before a Read could overrun it. With ContentLength 1000,
                    // the first pass sees 0 + 3072 >= 1000 and resizes to 98304. Later, at nRcvPos
                    // 96000, 99072 >= 98304 grows it to 96000 + 98304 = 194304.
                    if (nRcvPos + (int)MaxSize.ReadBytes >= byBuf.Length)
                    {
                        //サイズを拡張する
                        Array.Resize(ref byBuf, nRcvPos + (int)MaxSize.ReadBytes * 32);
                    }

                    // A Read may return fewer than 3072 bytes. Only a return of 0 ends the loop,
                    // and adding that 0 to nRcvPos first changes nothing.
                    nRet = webStm.Read(byBuf, nRcvPos, (int)MaxSize.ReadBytes);
                    nRcvPos += nRet;
                    if (0 >= nRet)
                    {
                        break;
                    }
                }

                // Drops the spare capacity, so the array length equals the bytes received, such as
                // 1000 in the example above.
                Array.Resize(ref byBuf, nRcvPos);
                resData = byBuf;
                //正常に終了
                nRet = (int)eErrorCode.Success;
            }
            catch (System.IO.IOException ioEx)
            {
                WriteLog(webRes.ResponseUri, ioEx);
                nRet = (int)eErrorCode.InputOutput;
            }
            catch (System.Net.ProtocolViolationException pvEx)
            {
                WriteLog(webRes.ResponseUri, pvEx);
                nRet = (int)eErrorCode.ProtocolViolation;
            }
            catch (NotSupportedException nsEx)
            {
                WriteLog(webRes.ResponseUri, nsEx);
                nRet = (int)eErrorCode.ProtocolNotSupported;
            }
            catch (WebException wEx)
            {
                WriteLog(webRes.ResponseUri, wEx);

                nRet = GetProtocolStatusCode(wEx.Response);
                if ((int)eErrorCode.InternalError == nRet)
                {
                    //プロトコルに応じてステートコードが取得できない場合
                    if (WebExceptionStatus.Timeout == wEx.Status)
                    {
                        //送受信タイムアウト
                        nRet = (int)eErrorCode.ReceiveTimeout;
                    }
                    else
                    {
                        nRet = (int)wEx.Status;
                    }
                }
            }
            catch (Exception exEx)
            {
                WriteLog(webRes.ResponseUri, exEx);
                nRet = (int)eErrorCode.Unknown;
            }
            finally
            {
                // The stream is closed on every path; the reply object itself is closed by
                // SendRequest.
                if (null != webStm)
                {
                    webStm.Close();
                }
            }

            return (nRet);
        }//private int ConvertWebResponseToByteArray(WebResponse webRes, ref byte[] resData)

        /// <summary>
        /// 返信内容の文字情報を文字列情報にする
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <param name="resData">文字列</param>
        /// <returns>エラーコードを返す</returns>
        private int ConvertWebResponseToString(WebResponse webRes, ref string resData)
        {
            if (null == webRes)
            {
                return (int)eErrorCode.BadParameter;
            }

            int nCommState = (int)eErrorCode.Success;
            System.IO.StreamReader streamReader = null;
            try
            {
                // A StreamReader built without an encoding reads UTF-8 and switches only on a byte
                // order mark, so the reply's charset is not consulted. resData keeps its old value
                // if reading fails.
                streamReader = new System.IO.StreamReader(webRes.GetResponseStream());
                resData = streamReader.ReadToEnd();
                //正常に終了
                nCommState = (int)eErrorCode.Success;
            }
            catch (System.IO.IOException ioEx)
            {
                WriteLog(webRes.ResponseUri, ioEx);
                nCommState = (int)eErrorCode.InputOutput;
            }
            catch (WebException wEx)
            {
                WriteLog(webRes.ResponseUri, wEx);

                // Same fallback as in SendRequest, except that a timeout while reading becomes
                // ReceiveTimeout.
                nCommState = GetProtocolStatusCode(wEx.Response);
                if ((int)eErrorCode.InternalError == nCommState)
                {
                    //プロトコルに応じてステートコードが取得できない場合
                    if (WebExceptionStatus.Timeout == wEx.Status)
                    {
                        //送受信タイムアウト
                        nCommState = (int)eErrorCode.ReceiveTimeout;
                    }
                    else
                    {
                        nCommState = (int)wEx.Status;
                    }
                }
            }
            catch (Exception exEx)
            {
                WriteLog(webRes.ResponseUri, exEx);
                nCommState = (int)eErrorCode.Unknown;
            }
            finally
            {
                if (null != streamReader)
                {
                    // Closing the reader also closes the reply stream it wraps.
                    streamReader.Close();
                }
            }

            return (nCommState);
        }//private int ConvertWebResponseToString(WebResponse webRes, ref string resData)

        /// <summary>
        /// 返信内容（エラー）の文字情報を文字列情報にする
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <returns>エラーコードを返す</returns>
        private int ConvertWebErrResponseToString(WebResponse webRes)
        {
            // Cleared first, so a missing or unreadable error body never leaves text from an
            // earlier failure.
            m_strErrResponce = string.Empty;
            if (null == webRes)
            {
                return (int)eErrorCode.BadParameter;
            }

            int nCommState = (int)eErrorCode.Success;
            System.IO.StreamReader streamReader = null;
            try
            {
                streamReader = new System.IO.StreamReader(webRes.GetResponseStream());
                m_strErrResponce = streamReader.ReadToEnd();
                //正常に終了
                nCommState = (int)eErrorCode.Success;
            }
            catch (System.IO.IOException ioEx)
            {
                WriteLog(webRes.ResponseUri, ioEx);
                nCommState = (int)eErrorCode.InputOutput;
            }
            catch (WebException wEx)
            {
                WriteLog(webRes.ResponseUri, wEx);

                // Uses the same status mapping as the other readers, with a timeout reported as
                // ReceiveTimeout.
                nCommState = GetProtocolStatusCode(wEx.Response);
                if ((int)eErrorCode.InternalError == nCommState)
                {
                    //プロトコルに応じてステートコードが取得できない場合
                    if (WebExceptionStatus.Timeout == wEx.Status)
                    {
                        //送受信タイムアウト
                        nCommState = (int)eErrorCode.ReceiveTimeout;
                    }
                    else
                    {
                        nCommState = (int)wEx.Status;
                    }
                }
            }
            catch (Exception exEx)
            {
                WriteLog(webRes.ResponseUri, exEx);
                nCommState = (int)eErrorCode.Unknown;
            }
            finally
            {
                if (null != streamReader)
                {
                    streamReader.Close();
                }
            }

            return (nCommState);
        }//private int ConvertWebErrResponseToString(WebResponse webRes)
        
        /// <summary>
        /// 返信内容を画像情報にする
        /// </summary>
        /// <param name="webRes">返信内容</param>
        /// <param name="resData">画像</param>
        /// <returns>エラーコードを返す</returns>
        private int ConvertWebResponseToImage(WebResponse webRes, ref Image resData)
        {
            if (null == webRes)
            {
                return (int)eErrorCode.BadParameter;
            }
            // Exact type test: FTP replies, and any class derived from HttpWebResponse, are
            // refused with BadParameter.
            if (typeof(HttpWebResponse) != webRes.GetType())
            {
                return (int)eErrorCode.BadParameter;
            }
            int nCommState = (int)eErrorCode.Success;
            System.IO.Stream webStm = null;
            try
            {
                webStm = ((HttpWebResponse)webRes).GetResponseStream();
                // Image.FromStream decodes the whole stream. Data that is not a supported image
                // throws ArgumentException, which is reported as BadParameter below.
                resData = Image.FromStream(webStm);
                //正常に終了
                nCommState = (int)eErrorCode.Success;
            }
            catch (WebException wEx)
            {
                WriteLog(webRes.ResponseUri, wEx);
                nCommState = GetProtocolStatusCode(wEx.Response);
                if ((int)eErrorCode.InternalError == nCommState)
                {
                    //プロトコルに応じてステートコードが取得できない場合
                    if (WebExceptionStatus.Timeout == wEx.Status)
                    {
                        //送受信タイムアウト
                        nCommState = (int)eErrorCode.ReceiveTimeout;
                    }
                    else
                    {
                        nCommState = (int)wEx.Status;
                    }
                }
            }
            catch (ArgumentException argEx)
            {
                WriteLog(webRes.ResponseUri, argEx);
                nCommState = (int)eErrorCode.BadParameter;
            }
            catch (SystemException exEx)
            {
                WriteLog(webRes.ResponseUri, exEx);
                nCommState = (int)eErrorCode.Unknown;
            }
            finally
            {
                if (null != webStm)
                {
                    webStm.Close();
                }
            }

            return (nCommState);
        }//private int ConvertWebResponseToImage(WebResponse webRes, ref Image resData)

        #endregion 通信/プロトコル共通関数
    }//public abstract class StdProtocolCommon : ProtocolCommon

    /// <summary>
    /// Web通信結果内容クラス
    /// </summary>
    public class WebResult
    {
        private int m_nStatusCode;		//!< ステータスコード
        private string m_ContentType;	//!< ContentType
        private string m_CharacterSet;	//!< CharacterSet
        private object m_Response;  //Reponseによってはbyte[]、string、Imageが入る。
        private WebHeaderCollection m_headerCollection;
        private WebResponse m_webResponse;

        /// <summary>
        /// ステータスコードを読み書きします
        /// </summary>
        public int StatusCode
        {
            get { return m_nStatusCode; }
            set { m_nStatusCode = value; }
        }

        /// <summary>
        /// ヘッダー内容を取得します
        /// </summary>
        public WebHeaderCollection Headers
        {
            // Null when the result was built from a status code alone.
            get { return m_headerCollection; }
        }

        /// <summary>
        /// タイプを取得します
        /// </summary>
        public string ContentType
        {
            get { return m_ContentType; }
        }

        /// <summary>
        /// 文字セットを取得します
        /// </summary>
        public string CharacterSet
        {
            get { return m_CharacterSet; }
        }
        /// <summary>
        /// バイナリーデータを取得します
        /// </summary>
        public byte[] ResponseByteArray
        {
            get
            {
                // Exact type test: returns data only when SendRequest stored a byte[], and null
                // after a string or image request.
                if ((null != m_Response) && (typeof(byte[]) == m_Response.GetType()))
                {
                    return (byte[])m_Response;
                }
                return null;
            }
        }

        /// <summary>
        /// 受け取った文字列を取得します
        /// </summary>
        public string ResponseString
        {
            get
            {
                if ((null != m_Response) && (typeof(string) == m_Response.GetType()))
                {
                    return (string)m_Response;
                }
                return null;
            }
        }

        /// <summary>
        /// Imageを取得します
        /// </summary>
        public Bitmap ResponseImage
        {
            get
            {
                // The stored object must be exactly Bitmap. Image.FromStream can return another
                // Image type, such as a Metafile, for which this returns null.
                if ((null != m_Response) && (typeof(Bitmap) == m_Response.GetType()))
                {
                    return (Bitmap)m_Response;
                }
                return null;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WebResult(int nStateCode)
        {
            // Used when no reply arrived: ContentType, CharacterSet and Headers all stay null.
            m_nStatusCode = nStateCode;
            m_Response = null;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WebResult(int nStateCode, WebResponse webRes, Object resData)
        {
            // The reply is stored as given. SendRequest closes it right after this constructor
            // returns, so the values copied here are taken while it is still open.
            m_nStatusCode = nStateCode;
            m_webResponse = webRes;
            m_Response = resData;
            if (null != webRes)
            {
                m_ContentType = webRes.ContentType;
                // The character set is read for http and https replies alike.
                if (m_webResponse is HttpWebResponse)
                {
                    m_CharacterSet = ((HttpWebResponse)m_webResponse).CharacterSet;
                }
            }
            else
            {
                // A null reply throws ArgumentNullException, with the name of
                // eErrClasses.ErrBadParm passed as the parameter name.
                throw new ArgumentNullException(eErrClasses.ErrBadParm.ToString());
            }
            // Read last, once the null check above has ruled out a missing reply.
            m_headerCollection = webRes.Headers;
        }
     }
}
