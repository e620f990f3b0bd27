/*
 * Wraps file transfer against one FTP host. Downloads and uploads each use a fresh ProtocolFtpExt
 * socket client per call, while deletes use an FtpWebRequest built by the CreateBaseWebRequest
 * override. Each transfer connects with the host, port, timeouts and credentials held by the base
 * class, changes to the remote directory, moves the file in the UseBinary mode, and disconnects
 * before returning once connected. The full-path overloads normalise separators and split the
 * paths, then defer to the four-argument forms. Results are int codes: 200 for success, the
 * client's own code when a step fails, and fixed codes such as 2001 and 2002 for exceptions and
 * empty arguments.
 */
using System;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolFtp : StdProtocolCommon
    {
        /// <summary>
        /// Read only in CreateBaseWebRequest, so it steers the FtpWebRequest used by DeleteFile;
        /// the socket client in GetFile and PutFile is not given it. Starts false.
        /// </summary>
        protected bool m_bPassive;
        /// <summary>
        /// Copied into each ProtocolFtpExt before a transfer; the constructor sets it to true.
        /// </summary>
        protected bool m_bBinary;
        public ProtocolFtp(String hostName, int portNo, int timeout, String userName, string password)
            : base(Uri.UriSchemeFtp, hostName, portNo, timeout, userName, password)
        {
            // Stays false if anything in the try throws, so the finally disposes the half-built
            // object while the exception still reaches the caller.
            bool bSuccessConstructor = false;
            try
            {
                m_bBinary = true;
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
        /// Downloads ftpPath/ftpFile into localSavePath/localSaveFile. All four strings must be
        /// non-empty, else 2002 is returned without connecting. The connection lives only for this
        /// call.
        /// </summary>
        public int GetFile(string ftpPath, string ftpFile, string localSavePath, string localSaveFile, ref int ftpStatusCode)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(ftpPath) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(ftpFile) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(localSavePath) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(localSaveFile) == c_notNullOrEmpty))
            {
                ProtocolFtpExt ftpClient = new ProtocolFtpExt();
                ftpClient.TimeoutSend = TimeoutSend;
                ftpClient.TimeoutRecv = TimeoutRecv;
                ftpClient.PortNo = PortNo;
                // A failed connect returns the client's code at once, without calling Disconnect.
                int ret = ftpClient.Connect(AcCommon.ConvertIp.ToInt(m_BaseUri.Host), UserName, Password);
                if (!ftpClient.IsSuccess(ret))
                {
                    return ret;
                }
                if (!string.IsNullOrEmpty(ftpPath))
                {
                    // FTP paths take '/', also where the directory came from a Windows path.
                    ret = ftpClient.ChangeDirectory(ftpPath.Replace('\\', '/'));
                    if (!ftpClient.IsSuccess(ret))
                    {
                        ftpClient.Disconnect();
                        return ret;
                    }
                }

                // Example: localSavePath C:\tmp and a.bin give C:/tmp/a.bin.
                string localPathFile = ConcatPathFileName(localSavePath, localSaveFile);
                ftpClient.UseBinary = m_bBinary;
                try
                {
                    // Any exception from the download gives 2001, with its message kept in
                    // m_strLastOsErr; the finally disconnects on every path out of the try.
                    ret = ftpClient.DownloadFile(ftpFile, localPathFile, true);
                }
                catch (Exception ex)
                {
                    m_strLastOsErr = ex.Message;
                    ftpClient.Disconnect();
                    return 2001;
                }
                finally
                {
                    ftpClient.Disconnect();
                }

                // A non-success code from DownloadFile is passed through; any success code is
                // reported as 200.
                if (!ftpClient.IsSuccess(ret))
                {
                    return ret;
                }
                return 200;
            }
            return 2002;
        }

        /// <summary>
        /// Splits full paths into directory and name for the overload above. The doubled-backslash
        /// replace runs first, so a doubled backslash becomes one slash, not two. A path with no
        /// directory part, such as f.bin, yields an empty directory and so 2002 from that overload.
        /// </summary>
        public int GetFile(string ftpPathFile, string localSavePathFile, ref int ftpStatusCode)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(ftpPathFile) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(localSavePathFile) == c_notNullOrEmpty))
            {
                ftpPathFile = ftpPathFile.Replace("\\\\", "/");
                ftpPathFile = ftpPathFile.Replace("\\", "/");
                localSavePathFile = localSavePathFile.Replace("\\\\", "/");
                localSavePathFile = localSavePathFile.Replace("\\", "/");
                return GetFile(Path.GetDirectoryName(ftpPathFile), Path.GetFileName(ftpPathFile),
                    Path.GetDirectoryName(localSavePathFile), Path.GetFileName(localSavePathFile), ref ftpStatusCode);
            }
            return 2002;
        }
        /// <summary>
        /// Uploads localPath/localFile to ftpSaveFile inside ftpSavePath, with the same rules as
        /// GetFile: 2002 for any empty argument, one connection per call, disconnect before return.
        /// ftpStatusCode gets the raw UploadFile result when the call does not throw.
        /// </summary>
        public int PutFile(string localPath, string localFile, string ftpSavePath, string ftpSaveFile, ref int ftpStatusCode)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(localPath) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(localFile) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(ftpSavePath) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(ftpSaveFile) == c_notNullOrEmpty))
            {
                ProtocolFtpExt ftpClient = new ProtocolFtpExt();
                ftpClient.TimeoutSend = TimeoutSend;
                ftpClient.TimeoutRecv = TimeoutRecv;
                ftpClient.PortNo = PortNo;
                int ret = ftpClient.Connect(AcCommon.ConvertIp.ToInt(m_BaseUri.Host), UserName, Password);
                if (!ftpClient.IsSuccess(ret))
                {
                    return ret;
                }
                if (!string.IsNullOrEmpty(ftpSavePath))
                {
                    // FTP paths take '/', also where the directory came from a Windows path.
                    ret = ftpClient.ChangeDirectory(ftpSavePath.Replace('\\', '/'));
                    if (!ftpClient.IsSuccess(ret))
                    {
                        ftpClient.Disconnect();
                        return ret;
                    }
                }

                string localPathFile = ConcatPathFileName(localPath, localFile);
                ftpClient.UseBinary = m_bBinary;
                try
                {
                    ret = ftpClient.UploadFile(localPathFile, ftpSaveFile, false);
                    ftpStatusCode = ret;
                }
                catch (Exception ex)
                {
                    // The exception sets ret to 2001, which then goes through the same IsSuccess
                    // check below as a normal result, after the finally has disconnected.
                    m_strLastOsErr = ex.Message;
                    ret = 2001;
                }
                finally
                {
                    ftpClient.Disconnect();
                }

                if (!ftpClient.IsSuccess(ret))
                {
                    return ret;
                }
                return 200;
            }
            return 2002;
        }

        /// <summary>
        /// Splits paths the same way as the full-path GetFile, with the local path first and the
        /// remote path second to match the four-argument PutFile.
        /// </summary>
        public int PutFile(string localPathFile, string ftpPathFile, ref int ftpStatusCode)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(localPathFile) == c_notNullOrEmpty) &&
                (!string.IsNullOrEmpty(ftpPathFile) == c_notNullOrEmpty))
            {
                ftpPathFile = ftpPathFile.Replace("\\\\", "/");
                ftpPathFile = ftpPathFile.Replace("\\", "/");
                localPathFile = localPathFile.Replace("\\\\", "/");
                localPathFile = localPathFile.Replace("\\", "/");
                return PutFile(Path.GetDirectoryName(localPathFile), Path.GetFileName(localPathFile),
                    Path.GetDirectoryName(ftpPathFile), Path.GetFileName(ftpPathFile), ref ftpStatusCode);
            }
            return 2002;
        }

        /// <summary>
        /// Joins path and name with ConcatPathFileName, so pub\logs and a.txt give pub/logs/a.txt,
        /// then deletes through the single-path overload.
        /// </summary>
        public int DeleteFile(String ftpPath, string ftpFile, ref int ftpStatusCode)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(ftpPath) == c_notNullOrEmpty) && (!string.IsNullOrEmpty(ftpFile) == c_notNullOrEmpty))
            {
                string ftpPathFile = ConcatPathFileName(ftpPath, ftpFile);
                return DeleteFile(ftpPathFile, ref ftpStatusCode);
            }
            return 2002;
        }

        /// <summary>
        /// Deletes one remote file with an FtpWebRequest. ftpStatusCode receives the FTP status
        /// (250 when deleted, 550 for a missing file); the result is 200 when deleted, else the
        /// code.
        /// </summary>
        public int DeleteFile(string ftpPathFile, ref int ftpStatusCode)
        {
            if (string.IsNullOrEmpty(ftpPathFile))
            {
                return 2002;
            }
            WebRequest ftpRequest = null;
            // The override below adds credentials, timeouts and passive mode to the request; any
            // code other than 200 stops here before anything is sent.
            int ret = CreateBaseWebRequest(m_BaseUri, PortNo, TimeoutSend, ftpPathFile, ref ftpRequest);
            if (200 != ret)
            {
                return ret;
            }
            ftpRequest.Method = WebRequestMethods.Ftp.DeleteFile;
            WebResponse ftpResponse = null;
            ret = SendRequest(ftpRequest, ref ftpResponse);
            // With no response object, the code from SendRequest is both the result and the status
            // code.
            if (null == ftpResponse)
            {
                ftpStatusCode = ret;
                return ret;
            }
            // Whenever a response object comes back, the method returns 200 and leaves the
            // server's own status in ftpStatusCode for the caller to inspect; the response is
            // closed first.
            ftpStatusCode = GetProtocolStatusCode(ftpResponse);
            ftpResponse.Close();
            return 200;
        }

        /// <summary>
        /// Joins a directory and a file name with exactly one '/' between them and turns
        /// backslashes in the directory into '/'. Examples: a\b with c.txt gives a/b/c.txt; a/ with
        /// c.txt gives a/c.txt. The file name is not altered, and a null or empty argument gives an
        /// empty string.
        /// </summary>
        public static string ConcatPathFileName(string pathName, string fileName)
        {
            const bool c_notNullOrEmpty = true;
            if ((!string.IsNullOrEmpty(pathName) == c_notNullOrEmpty) && (!string.IsNullOrEmpty(fileName) == c_notNullOrEmpty))
            {
                pathName = pathName.Replace('\\', '/');
                String strFullPath = String.Empty;
                if ('/' == pathName[pathName.Length - 1])
                {
                    strFullPath = pathName + fileName;
                }
                else
                {
                    strFullPath = pathName + "/" + fileName;
                }
                return strFullPath;
            }
            return string.Empty;
        }

        /// <summary>
        /// Passive flag applied only to requests made by CreateBaseWebRequest; the U1 attributes
        /// marshal the bool as a single byte across interop.
        /// </summary>
        public bool UsePassive
        { 
            [return: MarshalAs(UnmanagedType.U1)]
            get
            { 
                return m_bPassive; 
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            { 
                m_bPassive = value; 
            }
        }

        /// <summary>
        /// Transfer mode handed to ProtocolFtpExt.UseBinary in GetFile and PutFile; it defaults to
        /// true.
        /// </summary>
        public bool UseBinary
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bBinary; 
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            { 
                m_bBinary = value; 
            }
        }

        /// <summary>
        /// Lets the base class build the request, then sets FTP-only options; a failure code from
        /// the base is returned unchanged. Exceptions while setting options give 2004 for argument
        /// and URI errors, 2007 for security errors and 2001 otherwise, with the message kept in
        /// m_strLastOsErr.
        /// </summary>
        protected override int CreateBaseWebRequest(Uri ftpUri, int portNo, int sendTimeout, string relPath, ref WebRequest ftpRequest)
        {
            int ret = base.CreateBaseWebRequest(ftpUri, portNo, sendTimeout, relPath, ref ftpRequest);
            if (200 != ret)
            {
                return ret;
            }
            FtpWebRequest ftpReq = ftpRequest as FtpWebRequest;
            try
            {
                ftpReq.ReadWriteTimeout = TimeoutRecv;
                ftpReq.Credentials = new NetworkCredential(UserName, Password);
                ftpReq.UsePassive = m_bPassive;
                // KeepAlive false closes the control connection after each request, so every
                // delete logs in afresh.
                ftpReq.KeepAlive = false;
                if (null != Proxy)
                {
                    ftpReq.Proxy = Proxy;
                }
            }
            catch (NotSupportedException nse)
            {
                ret = 2004;
                m_strLastOsErr = nse.Message;
            }
            catch (ArgumentNullException ane)
            {
                ret = 2004;
                m_strLastOsErr = ane.Message;
            }
            catch (System.Security.SecurityException sece)
            {
                ret = 2007;
                m_strLastOsErr = sece.Message;
            }
            catch (UriFormatException ufee)
            {
                ret = 2004;
                m_strLastOsErr = ufee.Message;
            }
            catch (Exception e)
            {
                ret = 2001;
                m_strLastOsErr = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Holds no resources of its own; both branches forward the disposing flag to the base
        /// class.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
