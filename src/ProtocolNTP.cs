using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.ServiceProcess;
using Lorvolin.Bus.AdminConsole.AcCommon;


namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// NTPサーバーから時刻情報を取得
    /// </summary>
    public partial class ProtocolNTP : StdProtocolCommon
    {
        public enum eMaxSize
        {
            Dummy   = 0,
            TTL     = 32,
            RECV_SZ = 240,
        }

        public enum ePort
        {
            Dummy = 0,
            SEND = 123,
            RECV = 123,
        }

        public enum eTimeout
        {
            Dummy = 0,
            SEND = 1000,       // milli sec.
            RECV = 1000,       // milli sec.
        };

        // True := I have stopped W32Time service this program.  False := No W32Time service this program.
        //         Term() restarts service stopped by this program.
        bool            m_bStopedWin32TimeService;
        //--------------------------------------------------------------------------------

                            
        //--------------------
        // Public methods.
        //--------------------
        //--------------------------------------------------------------------------------


        /// <summary>
        /// Conctructor.
        /// </summary>
        ///
        /// <param name="nNicNo">
        /// NIC no methods use. (1:=Primary NIC.   2:=Secondary NIC)
        /// </param>
        ///
        public ProtocolNTP(int nNicNo)
        {
            try
            {
                NicNo = nNicNo;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Conctructor.
        /// </summary>
        ///
        /// <remarks>
        /// Nic No to use is stored in SharedInstance.UseNicNo.
        /// </remarks>
        public ProtocolNTP()
        {
            try
            {
                NicNo = AcCommon.SharedInstance.UseNicNo;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        ///  Stop w32time system service and open RECV port.
        /// </summary>
        /// <returns>
        /// Int32 value. 200 := Success.
        /// </returns>
        /// <remarks>
        /// Please call pair include Term().
        /// </remarks>
        public int Init()
        {
            int nRetCode;

            // An existing socket means Init already succeeded, so the service check and socket
            // setup are skipped.
            if (null != SocketObj)
            {
                return (200);
            }


            m_bStopedWin32TimeService   =   false;

            ServiceController   scWin32Time = new ServiceController();

            // Stop windows system time service. (Launch automatically this)
            scWin32Time.ServiceName = "W32Time";
            // A stopping or stopped service is left alone and the flag stays false, so Term will
            // not start it.
            if (ServiceControllerStatus.Stopped != scWin32Time.Status
             && ServiceControllerStatus.StopPending != scWin32Time.Status)
            {
                try
                {
                    if (false == scWin32Time.CanStop)
                    {
                        // Returns 2030 when the service cannot be stopped, before any socket is
                        // opened.
                        scWin32Time.Dispose();
                        return (2030);
                    }

                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // In current context process right.
                    m_strLastOsErr = ex.Message;
                    scWin32Time.Dispose();
                    return (2030);
                }

                try
                {
                    // Stop only sends the request, so the Stopped state is waited for before the
                    // socket opens port 123.
                    scWin32Time.Stop();
                    m_bStopedWin32TimeService   =   true;
                    scWin32Time.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // In current context process right.
                    m_strLastOsErr = ex.Message;
                    scWin32Time.Dispose();
                    return (2030);
                }
                catch (System.InvalidOperationException ex)
                {
                    // Time service has disappeared or not enough right
                    m_strLastOsErr = ex.Message;
                    scWin32Time.Dispose();
                    return (2030);
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    // Still not stopped after the wait.
                    m_strLastOsErr = ex.Message;
                    scWin32Time.Dispose();
                    return (2030);
                }
            }
            scWin32Time.Dispose();

            // Open send recv.   client.
            nRetCode = InitProtocol((int)SocketType.Dgram,
                                    (int)ProtocolType.Udp, 
                                        (int)ePort.RECV,
                                            (int)eMaxSize.RECV_SZ,
                                                false             );
            // On failure the service may already be stopped and the flag set; Term restarts it and
            // releases any socket.
            if (200 != nRetCode)
            {
                // Term() surely releases socket is genereted by this time.
                //      Therefore excessive processing using term() is not done.
                return (nRetCode);
            }

            return (200);
        }
        //-------------------- Init

        /// <summary>
        /// Restart by this method service stopped by Init() method.
        /// </summary>
        public void Term()
        {
            const bool                  DO_STOP_SERVICE = true;

            // The socket is closed before the service is restarted so W32Time can bind port 123
            // again.
            TermProtocol();

            if (DO_STOP_SERVICE == m_bStopedWin32TimeService)
            {
                ServiceController   scWin32Time = new ServiceController();

                scWin32Time.ServiceName = "W32Time";

                // A service still stopping is waited for, then started.
                if (ServiceControllerStatus.Stopped == scWin32Time.Status
                 || ServiceControllerStatus.StopPending == scWin32Time.Status)
                {
                    try
                    {
                        scWin32Time.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        scWin32Time.Start();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // In current context process right.
                        m_strLastOsErr = ex.Message;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        // Time service has diasappeared or not enough right.
                        m_strLastOsErr = ex.Message;
                    }
                    catch (System.ServiceProcess.TimeoutException ex)
                    {
                        // Still stopping after the wait.
                        m_strLastOsErr = ex.Message;
                    }
                }
                scWin32Time.Dispose();
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// RequestTimeInfo : get time information timeInfo(ref parameter) from NTP server
        /// ref   :LI 2bit : 0=No warning, 1=the last manute has 61 seconds, 2=last_minute having 59 seconds, 3 = alarm or the unsynchronized state. 
        /// ref   :VN 2bit : VN represents the NTP version.
        /// </summary>
        ///
        /// <param name="strHostName">
        /// NTPサーバーのホスト名
        /// </param>
        ///
        /// <param name="pTimeInfo">
        /// 取得格納パラメータの参照渡し
        /// </param>
        ///
        /// <returns>
        /// Int32. Return value. 200 := Success.
        /// </returns>
        /// 
        public int RequestTimeInfo(string strHostName, ref TimeInfo pTimeInfo)
        {
            int nIpAddrV4 = GetIPv4AddrByHost(strHostName);
            return (RequestTimeInfo( nIpAddrV4, ref pTimeInfo));
        }

        /// <summary>
        /// Sends one NTP client request (LI 0, VN 3, mode 3) through the socket Init opened and
        /// waits up to TimeoutRecv for its reply, the packet whose originate timestamp is this
        /// request's transmit timestamp.
        /// </summary>
        /// <returns>
        /// 200 := Success. 2017 := no socket (Init not called) or send error. 2002 := address 0.
        /// 2005 := no reply in time. pTimeInfo is set only on 200.
        /// </returns>
        public int RequestTimeInfo(int ipAddr, ref TimeInfo pTimeInfo)
        {
            Socket socket = SocketObj;
            if (null == socket)
            {
                return (2017);
            }
            if (0 == ipAddr)
            {
                return (2002);
            }

            byte[] request = new byte[48];
            request[0] = (0 << 6) | ((int)TimeInfo.eVNs.V3 << 3) | 3;
            byte[] stamp = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            Array.Copy(stamp, 0, request, 40, stamp.Length);
            try
            {
                socket.SendTo(request, new System.Net.IPEndPoint(new System.Net.IPAddress(Network.IntIPv4AddrToByteArry(ipAddr)), (int)ePort.SEND));
            }
            catch (Exception e)
            {
                m_strLastOsErr = e.Message;
                return (2017);
            }

            DateTime dtStart = DateTime.Now;
            while (TimeoutRecv > (int)(DateTime.Now - dtStart).TotalMilliseconds)
            {
                RecvDataLock(true);
                byte[] reply = m_RecvPacketList.Find(p => 48 <= p.Length && BitConverter.ToInt64(p, 24) == BitConverter.ToInt64(stamp, 0));
                if (null != reply)
                {
                    m_RecvPacketList.Remove(reply);
                }
                RecvDataLock(false);
                if (null != reply)
                {
                    pTimeInfo = new TimeInfo(reply[0] >> 6, (reply[0] >> 3) & 0x07);
                    return (200);
                }
                System.Threading.Thread.Sleep(10);
            }
            return ((int)eErrorCode.Timeout);
        }
        
        public int CheckStartedNtpServer(string hostName)
        {
            int nRetCode;

            int nIpAddrV4 = GetIPv4AddrByHost(hostName);
            
            TimeInfo timeInfoWk = null;
            nRetCode = RequestTimeInfo(nIpAddrV4, ref timeInfoWk);
            // On failure timeInfoWk may stay null, so LI is read only after a 200 result.
            if (200 == nRetCode)
            {
                // Leap indicator 3 means the server answers but is not synchronized, reported as
                // 2029.
                if ((int)TimeInfo.eLIs.AlarmCondion == timeInfoWk.LI)
                {
                    // not synchronized with time information yet.
                    nRetCode = 2029;
                }
                else
                {
                    nRetCode = 200;
                }
            }

            return (nRetCode);
        }


        public int CheckStartedNtpServer(int ntpServerIpAddress)
        {
            int nRetCode;
           
            TimeInfo timeInfoWk = null;
            nRetCode = RequestTimeInfo(ntpServerIpAddress , ref timeInfoWk);
            if (200 != nRetCode)
            {
                return (nRetCode);
            }

            if ((int)TimeInfo.eLIs.AlarmCondion == timeInfoWk.LI)
            {
                // not synchronized with time information yet.
                nRetCode = 2029;
            }
            else
            {
                nRetCode = 200;
            }

            return (nRetCode);
        }

        protected override
        int InitProtocol(   int     nSocketType
                           ,int     nProtocolType
                           ,int     nRecvPortNo
                           ,int     nMaxRecvPacketSize
                           ,bool    bEnableRecvBroadcast
                            )
        {
            int nRetCode = base.InitProtocol(        nSocketType
                                                    ,nProtocolType
                                                    ,nRecvPortNo
                                                    ,nMaxRecvPacketSize
                                                    ,bEnableRecvBroadcast
                                                );
            if (200 != nRetCode)
            {
                return (nRetCode);
            }

            try
            {
                TimeoutSend = (int)eTimeout.SEND;
                // Both directions wait at most 1000 ms, so an unreachable server fails in about a
                // second.
                TimeoutRecv = (int)eTimeout.RECV;

                // Need this, when you are going to call this method frequently.
                SocketObj.SetSocketOption(SocketOptionLevel.Socket
                                    , SocketOptionName.ReuseAddress
                                    , (int)eMaxSize.TTL
                                            );
            }
            catch (Exception    e)
            {
                m_strLastOsErr = e.Message;
                return (2017);
            }

            return (200);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Term runs first so a stopped W32Time is restarted, and base disposal runs in
                    // finally even if Term throws.
                    Term();
                }
                finally
                {
                    base.Dispose(true);
                }

                return;
            }
            base.Dispose(false);
        }

    }
}
