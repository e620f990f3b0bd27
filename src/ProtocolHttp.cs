/*
 * Sends HTTP GET and POST requests to one host through the StdProtocolCommon base. Every request
 * starts in CreateBaseWebRequest, which applies timeouts, Basic credentials, the optional header
 * values and the proxy held by the instance. The URI comes from CreateRequestUri, using the base
 * host and PortNo. Request bodies go through SendBody and the SendSplit overloads, which write
 * them in 2048-byte blocks, and SendRequest then collects the reply. HttpGet retries failed
 * attempts, the text POST sends one body, and the multipart POST assembles form parts described by
 * HttpContent objects; success codes are reported as 200.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolHttp : StdProtocolCommon
    {
        /// <summary>
        /// RandLen is the length of the multipart boundary string; HttpPostSendSize is the block
        /// size used by SendSplit.
        /// </summary>
        protected enum MaxSize
        {
            Dummy = 0,
            RandLen = 12,
            HttpPostSendSize = 2048,
        }

        /// <summary>
        /// Kind of a multipart part: None sends ContentData as a text field, the file kinds read
        /// the file whose path is ContentData, and ZipFileNoContents sends only the part header,
        /// with no file bytes.
        /// </summary>
        public enum ContentType
        {
            None = 0,
            BinFile = 1,
            ZipFile = 2,
            ZipFileNoContents = 3,
        }

        /// <summary>
        /// Only Base64 changes the part body, which becomes the Base64 text of the file; the other
        /// values change only the part headers.
        /// </summary>
        public enum EncryptType
        {
            None = 0,
            Base64 = 1,
            Text = 2,
        }
        
        private string m_strAccept;
        private string m_strHdrRefer;
        private string m_strHdrAcceptLang;
        private string m_strHdrAcceptEncoding;
        private string m_strHdrConnection;
        /// <summary>
        /// Number of extra attempts HttpGet makes after the first, and the pause in milliseconds
        /// before each one; both start at 0, so by default one attempt is made.
        /// </summary>
        private int m_nRetryCnt;
        private int m_nRetryInterval;

        public ProtocolHttp(IPAddress iPAddr, int nPortNo, string strUser, string strPass) :
            base(Uri.UriSchemeHttp, iPAddr, nPortNo, (int)eTimeout.Default, strUser, strPass)
        {
            // If InitMember throws, the finally disposes the object and the exception still
            // reaches the caller; the other constructors follow the same pattern.
            bool bSuccessConstructor = false;
            try
            {
                InitMember();
                bSuccessConstructor = true;
            }
            finally 
            {
                if (false == bSuccessConstructor)
                {
                    Dispose();
                }
            }
        }

        public ProtocolHttp(int nIP, int nPortNo, string strUser, string strPass) :
            base(Uri.UriSchemeHttp, nIP, nPortNo, (int)eTimeout.Default, strUser, strPass)
        {
            bool bSuccessConstructor = false;
            try
            {
                InitMember();
                bSuccessConstructor = true;
            }
            finally 
            {
                if (false == bSuccessConstructor)
                {
                    Dispose();
                }
            }
        }

        public ProtocolHttp(int nIP, int nPortNo, int nTimeout, string strUser, string strPass) :
            base(Uri.UriSchemeHttp, nIP, nPortNo, nTimeout, strUser, strPass)
        {
            bool bSuccessConstructor = false;
            try
            {
                InitMember();
                bSuccessConstructor = true;
            }
            finally
            {
                if (false == bSuccessConstructor)
                {
                    Dispose();
                }
            }
        }

        public ProtocolHttp(string strHost, int nPortNo, string strUser, string strPass)
            : base(Uri.UriSchemeHttp, strHost, nPortNo, (int)eTimeout.Default, strUser, strPass)
        {
            bool bSuccessConstructor = false;
            try
            {
                InitMember();
                // A port written in strHost wins over nPortNo; without one, nPortNo holds.
                PortNo = m_BaseUri.IsDefaultPort ? nPortNo : m_BaseUri.Port;
                bSuccessConstructor = true;
            }
            finally
            {
                if (false == bSuccessConstructor)
                {
                    Dispose();
                }
            }
        }

        public ProtocolHttp(string strHost, int nPortNo, int nTimeout, string strUser, string strPass)
            : base(Uri.UriSchemeHttp, strHost, nPortNo, nTimeout, strUser, strPass)
        {
            bool bSuccessConstructor = false;
            try
            {
                InitMember();
                PortNo = m_BaseUri.IsDefaultPort ? nPortNo : m_BaseUri.Port;
                bSuccessConstructor = true;
            }
            finally
            {
                if (false == bSuccessConstructor)
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Header values default to empty strings; CreateBaseWebRequest adds a header only when its
        /// value is non-empty.
        /// </summary>
        public string RequestHeaderAccept
        {
            get
            {
                return m_strAccept;
            }
            set
            {
                m_strAccept = value;
            }
        }

        public string RequestHeaderReferer
        {
            get
            {
                return m_strHdrRefer;
            }
            set
            {
                m_strHdrRefer = value;
            }
        }

        public string RequestHeaderAcceptLanguage
        {
            get
            {
                return m_strHdrAcceptLang;
            }
            set
            {
                m_strHdrAcceptLang = value;
            }
        }

        public string RequestHeaderAcceptEncoding
        {
            get
            {
                return m_strHdrAcceptEncoding;
            }
            set
            {
                m_strHdrAcceptEncoding = value;
            }
        }

        public string RequestHeaderConnection
        {
            get
            {
                return m_strHdrConnection;
            }
            set
            {
                m_strHdrConnection = value;
            }
        }

        /// <summary>
        /// Text of the base URI; requests themselves use PortNo through CreateRequestUri, not the
        /// port in this text.
        /// </summary>
        public string UriText
        {
            get
            {
                return m_BaseUri.AbsoluteUri;
            }
        }

        public int RetryCnt
        {
            get
            {
                return m_nRetryCnt;
            }
            set
            {
                m_nRetryCnt = value;
            }
        }

        public int RetryInterval
        {
            get
            {
                return m_nRetryInterval;
            }
            set
            {
                m_nRetryInterval = value;
            }
        }

        /// <summary>
        /// Raises the process-wide ServicePointManager connection limit to 100 so that many
        /// requests to one host can run at once. If the setting fails, it returns false and writes
        /// the exception to the shared application log when one exists.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Init()
        {
            bool b = true;
            try
            {
                ServicePointManager.DefaultConnectionLimit = 100;
            }
            catch (Exception e)
            {
                if (null != AcCommon.SharedInstance.AppLog)
                {
                    AcCommon.SharedInstance.AppLog.Write(e.ToString());
                }
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Fetches relPath and decodes the whole body as UTF-8 text; no file is written because the
        /// destination path is empty. Any non-200 code from the full HttpGet is returned, and
        /// strResponse is left as it was.
        /// </summary>
        public int HttpGet(string relPath, ref int httpState, ref string strResponse)
        {
            int ret;
            byte[] bytesRet = null;
            string strDestPathFile = String.Empty;
            string strPassword = null;

            ret = HttpGet(relPath, ref httpState, ref bytesRet, ref strDestPathFile, ref strPassword);
            if (200 != ret)
            {
                return ret;
            }
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bytesRet));
            return 200;
        }

        /// <summary>
        /// Same request as above with the body and status discarded; only the code is returned.
        /// </summary>
        public int HttpGet(string relPath)
        {
            int ret;
            byte[] recvBytes = null;
            string strDestPathFile = String.Empty;
            int httpState = 0;
            string strpassword = null;

            ret = HttpGet(relPath, ref httpState, ref recvBytes, ref strDestPathFile, ref strpassword);
            if (200 != ret)
            {
                return ret;
            }
            string sRet = new string(System.Text.Encoding.UTF8.GetChars(recvBytes));
            return 200;
        }

        /// <summary>
        /// Multipart POST that reports the reply status in nHttpState and the reply as text, both
        /// set before the check. The status itself is returned when IsSuccess rejects it, else 200.
        /// </summary>
        public int HttpPost(string strRelPath, ReadOnlyCollection<HttpContent> contentList, ref int nHttpState, ref string strResponse)
        {
            WebResult wr = HttpPost(strRelPath, contentList, StdProtocolCommon.ResponseTypes.String);
            nHttpState = wr.StatusCode;
            strResponse = wr.ResponseString;
            if (false == IsSuccess(wr.StatusCode))
            {
                return wr.StatusCode;
            }
            return 200;
        }

        /// <summary>
        /// Shorthand for the contentType overload, with text/plain; as the type.
        /// </summary>
        public int HttpPost(string relPath, string postDataText, ref int httpState, ref string httpResponseText)
        {
            return HttpPost(relPath, "text/plain;", postDataText, ref httpState, ref httpResponseText);
        }

        /// <summary>
        /// GETでrelPathの内容を取得する。strDestPathFileが指定されていれば内容をそのファイルにも書き込む。
        /// 失敗した要求はRetryCnt回までRetryInterval(ms)間隔で再試行する。2xxは200を返す。
        /// </summary>
        public int HttpGet(string relPath, ref int httpState, ref byte[] body, ref string strDestPathFile, ref string strPassword)
        {
            // Starts at 2001, so a negative RetryCnt, which skips the loop, returns 2001. With
            // RetryCnt 2, the loop makes up to three attempts and sleeps RetryInterval ms before
            // the second and third.
            int ret = 2001;
            for (int nTry = 0; nTry <= m_nRetryCnt; nTry++)
            {
                if (0 < nTry)
                {
                    Thread.Sleep(m_nRetryInterval);
                }
                WebRequest webReq = null;
                // A request that cannot be built counts as a failed attempt, and the loop moves on
                // to the next try.
                ret = CreateBaseWebRequest(CreateRequestUri(relPath), TimeoutSend, ref webReq);
                if (200 != ret)
                {
                    continue;
                }
                WebResult wr = null;
                ret = SendRequest(webReq, ResponseTypes.ByteArray, ref wr);
                // Every attempt that got a WebResult refreshes httpState, so after a final failure
                // it shows the last attempt's status.
                if (null != wr)
                {
                    httpState = wr.StatusCode;
                }
                if (IsSuccess(ret))
                {
                    // body is set only on a successful attempt; a failed call leaves the caller's
                    // array untouched.
                    body = wr.ResponseByteArray;
                    break;
                }
            }
            if (false == IsSuccess(ret))
            {
                return ret;
            }
            // With a destination path, the body is also written to that file, replacing any
            // existing one; a write failure gives 2006 even though the download succeeded.
            if (!String.IsNullOrEmpty(strDestPathFile))
            {
                try
                {
                    File.WriteAllBytes(strDestPathFile, body);
                }
                catch (Exception ex)
                {
                    m_strLastOsErr = ex.Message;
                    return 2006;
                }
            }
            return 200;
        }

        /// <summary>
        /// multipart/form-dataでPOSTする。応答はresTypeの形式でWebResultに入る。
        /// </summary>
        public WebResult HttpPost(string relPath, ReadOnlyCollection<HttpContent> contentList, ResponseTypes resType)
        {
            WebRequest webReq = null;
            int ret = CreateBaseWebRequest(CreateRequestUri(relPath), TimeoutSend, ref webReq);
            if (200 != ret)
            {
                return new WebResult(ret);
            }
            // The boundary separates the parts and is also placed in the Content-Type header
            // below, so the server can find them.
            string strBoundary = CreateRandString((int)MaxSize.RandLen);
            MemoryStream body = new MemoryStream();
            try
            {
                // Each part is written as a boundary line, the headers from
                // CretaeContentHeaderText ending in a blank line, the data, then CRLF. The whole
                // body is built in memory before anything is sent.
                foreach (HttpContent httpCont in contentList)
                {
                    WriteText(body, "--" + strBoundary + "\r\n" + CretaeContentHeaderText(httpCont));
                    if (ContentType.None == httpCont.ContentType)
                    {
                        // For a text field, ContentData is converted to a string and written as
                        // UTF-8.
                        WriteText(body, Convert.ToString(httpCont.ContentData));
                    }
                    else if (ContentType.ZipFileNoContents != httpCont.ContentType)
                    {
                        // For file parts, ContentData must be a path string, and the file is read
                        // whole. Base64 writes the encoded text; every other EncryptType writes
                        // the raw bytes.
                        byte[] fileData = File.ReadAllBytes((string)httpCont.ContentData);
                        if (EncryptType.Base64 == httpCont.EncryptType)
                        {
                            WriteText(body, Convert.ToBase64String(fileData));
                        }
                        else
                        {
                            body.Write(fileData, 0, fileData.Length);
                        }
                    }
                    WriteText(body, "\r\n");
                }
                // The closing boundary carries the trailing -- that marks the end of the multipart
                // body.
                WriteText(body, "--" + strBoundary + "--\r\n");
            }
            catch (Exception ex)
            {
                m_strLastOsErr = ex.Message;
                // File errors such as a missing file are IOExceptions and give 2006; other
                // failures, for example a ContentData that is not a string, give 2002.
                return new WebResult((ex is IOException) ? 2006 : 2002);
            }

            HttpWebRequest hReq = (HttpWebRequest)webReq;
            hReq.Method = "POST";
            hReq.ContentType = "multipart/form-data; boundary=" + strBoundary;
            int nHttpState = 0;
            string strResponse = null;
            // The body goes out first through SendBody; a failed write returns its code without
            // reading any reply.
            ret = SendBody(hReq, body.ToArray(), ref nHttpState, ref strResponse);
            if (false == IsSuccess(ret))
            {
                return new WebResult(ret);
            }
            WebResult wr = null;
            // SendRequest collects the reply in the resType form; if it yields no WebResult, one
            // is made from the code.
            ret = SendRequest(hReq, resType, ref wr);
            return (null == wr) ? new WebResult(ret) : wr;
        }

        /// <summary>
        /// contentTypeのテキストをPOSTする。2xxは200を返す。
        /// </summary>
        public int HttpPost(string relPath, string contentType, string text, ref int httpState, ref string responseText)
        {
            // Sends text as the request body with the given Content-Type. A null text is sent as
            // an empty body, which SendSplit skips, leaving ContentLength at 0.
            WebRequest webReq = null;
            int ret = CreateBaseWebRequest(CreateRequestUri(relPath), TimeoutSend, ref webReq);
            if (200 != ret)
            {
                return ret;
            }
            HttpWebRequest hReq = (HttpWebRequest)webReq;
            hReq.Method = "POST";
            hReq.ContentType = contentType;
            ret = SendBody(hReq, (null == text) ? string.Empty : text, ref httpState, ref responseText);
            if (false == IsSuccess(ret))
            {
                return ret;
            }
            WebResult wr = null;
            ret = SendRequest(hReq, ResponseTypes.String, ref wr);
            // The status and text from SendRequest overwrite any values that SendBody put there.
            if (null != wr)
            {
                httpState = wr.StatusCode;
                responseText = wr.ResponseString;
            }
            return IsSuccess(ret) ? 200 : ret;
        }

        // http://<host>:<PortNo>/<relPath>
        private string CreateRequestUri(string relPath)
        {
            return m_BaseUri.Scheme + Uri.SchemeDelimiter + m_BaseUri.Host + ":" + PortNo + "/" + relPath.TrimStart('/');
        }

        /// <summary>
        /// Writes the text as UTF-8 bytes with no byte order mark.
        /// </summary>
        private static void WriteText(Stream stm, string strText)
        {
            byte[] data = Encoding.UTF8.GetBytes(strText);
            stm.Write(data, 0, data.Length);
        }

        // 要求本文(byte[]またはstring)をSendSplitで書き込む
        private int SendBody(HttpWebRequest hReq, object sendData, ref int nHttpState, ref string strResponse)
        {
            Stream stm = null;
            try
            {
                // ContentLength must be set before GetRequestStream. For a string it is the UTF-8
                // byte count, which matches what SendSplit writes, so a text of é is 2 bytes, not
                // 1.
                hReq.ContentLength = (sendData is string) ? Encoding.UTF8.GetByteCount((string)sendData) : ((byte[])sendData).Length;
                stm = hReq.GetRequestStream();
                return SendSplit(hReq, stm, sendData, ref nHttpState, ref strResponse);
            }
            catch (WebException we)
            {
                WriteLog(hReq.RequestUri, we);
                // Only WebExceptions are caught here: a timeout maps to eErrorCode.Timeout, and
                // other statuses return their WebExceptionStatus number. Exceptions of other types
                // propagate to the caller.
                return (WebExceptionStatus.Timeout == we.Status) ? (int)eErrorCode.Timeout : (int)we.Status;
            }
            finally
            {
                if (null != stm)
                {
                    // The request stream is closed on every path, success or failure.
                    stm.Close();
                }
            }
        }

        /// <summary>
        /// Resets header values to empty strings and retry settings to 0; every constructor calls
        /// it first.
        /// </summary>
        protected void InitMember()
        {
            m_strAccept = string.Empty;
            m_strHdrRefer = string.Empty;
            m_strHdrAcceptLang = string.Empty;
            m_strHdrAcceptEncoding = string.Empty;
            m_strHdrConnection = string.Empty;
            m_nRetryCnt = 0;
            m_nRetryInterval = 0;
        }

        /// <summary>
        /// Builds a request for a full URI and applies the instance settings. The request is stored
        /// in destHttpReq before the options are set, so the caller gets it even when a later
        /// setting fails. The return value then gives 2004 for argument and URI errors, 2007 for
        /// security errors, or 2001 for others.
        /// </summary>
        protected int CreateBaseWebRequest(string HttpUri, int nSendTimeout, ref WebRequest destHttpReq)
        {
            int nStatus = 200;

            WebRequest wReq = WebRequest.Create(HttpUri);
            wReq.Timeout = nSendTimeout;
            destHttpReq = wReq;
            HttpWebRequest hReq = wReq as HttpWebRequest;
            try
            {
                hReq.ReadWriteTimeout = TimeoutRecv;
                hReq.KeepAlive = false;
                
                // ユーザ認証
                if (!String.IsNullOrEmpty(UserName))
                {
                    System.Net.CredentialCache cache = new System.Net.CredentialCache();
                    // Credentials are offered for the Basic scheme only and keyed on this
                    // request's URI; none are set when UserName is empty.
                    cache.Add(hReq.RequestUri, "Basic", new System.Net.NetworkCredential(UserName, Password));
                    hReq.Credentials = cache;
                    hReq.PreAuthenticate = true;
                }
                if (!String.IsNullOrEmpty(m_strAccept))
                {
                    hReq.Accept = m_strAccept;
                }
                if (!String.IsNullOrEmpty(m_strHdrRefer))
                {
                    hReq.Referer = m_strHdrRefer;
                }
                if (!String.IsNullOrEmpty(m_strHdrAcceptLang))
                {
                    // These headers go in as Name:value strings through the header collection,
                    // because HttpWebRequest has no property for them.
                    hReq.Headers.Add("Accept-Language:" + m_strHdrAcceptLang);
                }
                if (!String.IsNullOrEmpty(m_strHdrAcceptEncoding))
                {
                    hReq.Headers.Add("Accept-Encoding:" + m_strHdrAcceptEncoding);
                }
                if (!String.IsNullOrEmpty(m_strHdrConnection))
                {
                    hReq.Connection = m_strHdrConnection;
                }
                if (null != Proxy)
                {
                    hReq.Proxy = Proxy;
                }
            }
            catch (NotSupportedException)
            {
                nStatus = 2004;
            }
            catch (ArgumentNullException)
            {
                nStatus = 2004;
            }
            catch (System.Security.SecurityException)
            {
                nStatus = 2007;
            }
            catch (UriFormatException)
            {
                nStatus = 2004;
            }
            catch (Exception)
            {
                nStatus = 2001;
            }
            return nStatus;
        }

        /// <summary>
        /// Builds a Basic Authorization value from user:pass, ASCII-encoded so non-ASCII characters
        /// become '?', then Base64-encoded. Example: u and p give Basic dTpw.
        /// </summary>
        protected static string CreateAuthorizationBasicAccountString(string userName, string password)
        {
            string strUserPass, szBase64Text;
            strUserPass = userName + ":" + password;
            szBase64Text = Convert.ToBase64String(Encoding.ASCII.GetBytes(strUserPass));
            return string.Format(null, "{0:s} {1:s}", "Basic", szBase64Text);
        }

        /// <summary>
        /// Builds the header block of one multipart part, ending with the blank line that separates
        /// headers from data. Text fields get only a Content-Disposition with the field name; the
        /// file kinds add a filename taken from ContentData, the path as given. A null part or an
        /// unknown ContentType gives an empty string.
        /// </summary>
        protected static string CretaeContentHeaderText(HttpContent httpCont)
        {
            if (null == httpCont)
            {
                return string.Empty;
            }
            StringBuilder strContHeader = new StringBuilder();
            if (ContentType.None == httpCont.ContentType)
            {
                strContHeader.Append(string.Format(null, "Content-Disposition: form-data; name=\"{0:s}\"{1:s}",
                    httpCont.ContentName, "\r\n"));
            }
            else if ((ContentType.BinFile == httpCont.ContentType) ||
                    (ContentType.ZipFile == httpCont.ContentType) || (ContentType.ZipFileNoContents == httpCont.ContentType))
            {
                strContHeader.Append(string.Format(null, "Content-Disposition: form-data; name=\"{0:s}\"; filename=\"{1:s}\"{2:s}",
                    httpCont.ContentName, httpCont.ContentData, "\r\n"));
            }
            else
            {
                return string.Empty;
            }

            // For BinFile, the second header depends on EncryptType: octet-stream for None, a
            // base64 transfer encoding for Base64, and text/plain for Text. Example: name fw, path
            // a.bin and Base64 give the form-data disposition with filename a.bin, then
            // Content-Transfer-Encoding: base64 and a blank line.
            if (ContentType.BinFile == httpCont.ContentType)
            {
                if (EncryptType.None == httpCont.EncryptType)
                {
                    strContHeader.Append("Content-Type: application/octet-stream");
                }
                else if (EncryptType.Base64 == httpCont.EncryptType)
                {
                    strContHeader.Append("Content-Transfer-Encoding: base64");
                }
                else if (EncryptType.Text == httpCont.EncryptType)
                {
                    strContHeader.Append("Content-Type: text/plain");
                }
                strContHeader.Append("\r\n");
                strContHeader.Append("\r\n");
            }
            else
            {
                // Here ContentType is None or a zip kind; None needs only the blank line after its
                // Content-Disposition line.
                if ((ContentType.ZipFile != httpCont.ContentType) && (ContentType.ZipFileNoContents != httpCont.ContentType))
                {
                    strContHeader.Append("\r\n");
                }
                else
                {
                    // For zip parts, None marks the data as gzip-compressed and Base64 as
                    // base64-encoded; Text adds no second header.
                    if (EncryptType.None == httpCont.EncryptType)
                    {
                        strContHeader.Append("Content-Type: application/x-gzip-compressed");
                    }
                    else
                    {
                        if (EncryptType.Base64 == httpCont.EncryptType)
                        {
                            strContHeader.Append("Content-Transfer-Encoding: base64");
                        }
                    }
                    strContHeader.Append("\r\n");
                    strContHeader.Append("\r\n");
                }
            }
            return strContHeader.ToString();
        }

        /// <summary>
        /// A null or empty string counts as success with nothing written; other text goes to the
        /// char[] overload for UTF-8 encoding.
        /// </summary>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream, string sendData, ref int nHttpState, ref string strResponse)
        {
            if (string.IsNullOrEmpty(sendData))
            {
                return 200;
            }
            else
            {
                return SendSplit(reqHttp, httpFileStream, sendData.ToCharArray(), ref nHttpState, ref strResponse);
            }
        }

        /// <summary>
        /// Writes sendData to the request stream in blocks of HttpPostSendSize bytes; for example,
        /// 5000 bytes go out as 2048, 2048 and 904. A null request, stream or data gives 2002.
        /// Failures map by exception type: 2012 for a disposed stream, 2008 for an unsupported
        /// operation, 2006 for I/O, 2000 for other system errors, and the response's protocol
        /// status for a WebException.
        /// </summary>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream, byte[] sendData, ref int nHttpState, ref string strResponse)
        {
            if ((null != reqHttp) && (null != sendData) && (null != httpFileStream))
            {
                int nPosition = 0;
                int nHttpPostSendSize, nDataLen;
                HttpWebResponse httpResCode;

                int nRetCode = 200;

                try
                {
                    nDataLen = sendData.Length;
                    while (nPosition < nDataLen)
                    {
                        if ((nPosition + (int)MaxSize.HttpPostSendSize) >= nDataLen)
                        {
                            nHttpPostSendSize = nDataLen - nPosition;
                        }
                        else
                        {
                            nHttpPostSendSize = (int)MaxSize.HttpPostSendSize;
                        }
                        httpFileStream.Write(sendData, nPosition, nHttpPostSendSize);
                        nPosition = nHttpPostSendSize + nPosition;
                    }
                }
                catch (ObjectDisposedException ode)
                {
                    WriteLog(reqHttp.RequestUri, ode);
                    nRetCode = 2012;
                }
                catch (NotSupportedException nse)
                {
                    WriteLog(reqHttp.RequestUri, nse);
                    nRetCode = 2008;
                }
                catch (IOException ioe)
                {
                    WriteLog(reqHttp.RequestUri, ioe);
                    nRetCode = 2006;
                }
                catch (WebException we)
                {
                    WriteLog(reqHttp.RequestUri, we);
                    nRetCode = GetProtocolStatusCode(we.Response);
                    nHttpState = nRetCode;
                    // When GetProtocolStatusCode yields eErrorCode.InternalError, the
                    // WebExceptionStatus number replaces it as the result.
                    if (nRetCode == (int)eErrorCode.InternalError)
                    {
                        if (WebExceptionStatus.Timeout == we.Status)
                        {
                            nRetCode = (int)WebExceptionStatus.Timeout;
                        }
                        else
                        {
                            nRetCode = (int)we.Status;
                        }
                    }
                    // The reply, if any, comes with the exception; there is none to ask for again.
                    httpResCode = we.Response as HttpWebResponse;
                    // When the exception carries an HTTP reply, its text and status code are
                    // handed back through the ref parameters.
                    if (null != httpResCode)
                    {
                        strResponse = GetProtocolResponseText(httpResCode);
                        nHttpState = GetProtocolStatusCode(httpResCode);
                    }
                }
                catch (SystemException se)
                {
                    WriteLog(reqHttp.RequestUri, se);
                    nRetCode = 2000;
                }

                return nRetCode;
            }
            return 2002;
        }

        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream, char[] sendData, ref int nHttpState, ref string strResponse)
        {
            if (null == sendData)
            {
                return 2002;
            }

            // The text goes out as UTF-8, so characters outside Latin-1 are kept intact.
            byte[] bcBody = Encoding.UTF8.GetBytes(sendData);
            return SendSplit(reqHttp, httpFileStream, bcBody, ref nHttpState, ref strResponse);
        }

        /// <summary>
        /// Dispatches on the exact runtime type of sendData: char[], byte[] or string. Any other
        /// type gives 2002, as does null.
        /// </summary>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream, object sendData, ref int nHttpState, ref string strResponse)
        {
            if (null == sendData)
            {
                return 2002;
            }
            if (typeof(char[]) == sendData.GetType())
            {
                return SendSplit(reqHttp, httpFileStream, (char[])sendData, ref nHttpState, ref strResponse);
            }
            else if (typeof(byte[]) == sendData.GetType())
            {
                return SendSplit(reqHttp, httpFileStream, (byte[])sendData, ref nHttpState, ref strResponse);
            }
            else if (typeof(String) == sendData.GetType())
            {
                return SendSplit(reqHttp, httpFileStream, (string)sendData, ref nHttpState, ref strResponse);
            }
            else
            {
                return 2002;
            }
        }
    }

    /// <summary>
    /// Description of one multipart part for HttpPost: its kind, form field name, data (the field
    /// value, or a file path for the file kinds) and body encoding. The values are set once in the
    /// constructor and only read afterwards.
    /// </summary>
    public class HttpContent
    {
        private ProtocolHttp.ContentType m_contentType;
        private string m_strContentName;
        private object m_ContentData;
        private ProtocolHttp.EncryptType m_EncryptType;

        public ProtocolHttp.ContentType ContentType { get { return m_contentType; } }
        public string ContentName { get { return m_strContentName; } }
        public object ContentData { get { return m_ContentData; } }
        public ProtocolHttp.EncryptType EncryptType { get { return m_EncryptType; } }

        public HttpContent(ProtocolHttp.ContentType contentType, string strContentName, object contentData, ProtocolHttp.EncryptType encryptType)
        {
            m_contentType = contentType;
            m_strContentName = strContentName;
            m_ContentData = contentData;
            m_EncryptType = encryptType;
        }
    }
}
