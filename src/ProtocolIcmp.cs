using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// Summary description for ProtocolIcmp.
    /// </summary>
    ///
    public class ProtocolIcmp : StdProtocolCommon
    {
        /// <summary>
        /// Limits used by the range ping; PING_CNT caps how many ping threads run at once.
        /// </summary>
        public enum eMaxSize
        {
            Dummy = 0,
            /// <summary>
            /// Also the semaphore maximum, so releasing more than this would throw
            /// SemaphoreFullException.
            /// </summary>
            PING_CNT = 50,      // Max pinging count of current circumstances.
            NO_OF_IP_CNT = 255,
        }

        static Semaphore s_pingSemaphore;
        static Mutex     s_pingPrepareMutex;
        static readonly object s_pingCallLock = new object();
        int              m_nTimeout;
        int              m_nIcmpState;
        string           m_lastErrorText;

        public int Timeout
        {
            get
            {
                    return (m_nTimeout);
            }
            set
            {
                m_nTimeout = value;
            }
        }

        public int IcmpState
        {
            get
            {
                return(m_nIcmpState);
            }
        }

        public string LastErrorText
        {
            get
            {
                return(m_lastErrorText);
            }
        }


        public ProtocolIcmp()
        {
            try
            {
                m_nTimeout = (int)eTimeout.Default;

            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        //--- M E M O ---
        //
        // Range Ping. (for example. {127.0.0.1-127.0.0.2})
        //
        // ipV4Address ex. 0xC0A80001 : 192.168.0.1
        // subnetMask  ex. 0xFFFFFF00 : 255.255.255.0
        // nIpHostFrom ex. 2          : Host part of the first address.
        // nIpHostTo   ex. 4          : Host part of the last address.
        // ex. -> ( 192.168.0.2 ping 
        //         ,192.168.0.3 ping 
        //         ,192.168.0.4 ping )
        //
        // pingRes See "PingData".
        //
        public int Ping(  
                           int      ipV4Address
                          ,int      subnetMask
                          ,int      nIpHostFrom
                          ,int      nIpHostTo
                          ,int      pingTimeout
                          ,ref PingData[] pingRes)
        {
            int         nCntPing;
            uint        i;
            int         index = 0;
            int         ipAddr;
            PingData[]  pingDataArry;

            // Only the network part of ipV4Address survives the mask; the host part comes from the
            // loop. Both are packed with the first octet in the lowest byte: 192.168.0.1 (0x0100A8C0)
            // with mask 255.255.255.0 (0x00FFFFFF) leaves 0x0000A8C0, and host i goes to the top byte.
            int         nSegNwAddr = ipV4Address & subnetMask;

                // If nIpHostTo is below nIpHostFrom the count is zero or negative, and a negative
                // count makes the array allocation throw.
                nCntPing    =   nIpHostTo - nIpHostFrom + 1;
                pingDataArry=   new PingData[nCntPing];
                index       =   0;
            for(i=(uint)nIpHostFrom; i<=nIpHostTo; i++)
            {
                ipAddr      =   (int)((i << 24) | ((i & 0xFF00) << 8) | ((i >> 8) & 0xFF00) | (i >> 24)) | nSegNwAddr;

                // Addresses rejected by IpValid are dropped, so the result can hold fewer entries
                // than nIpHostTo - nIpHostFrom + 1.
                if (0 == AcCommon.CheckParam.IpValid(ipAddr, 0,0,1))
                {
                    // Store valid data only.
                    pingDataArry[index] =   new PingData(ipAddr, pingTimeout);
                    ++index;
                }
            }
                
                // Shrink someting for valid PingData.
                //      (The nCountPing similar isn't accurate because there is a case including ip ~.0 , ip ~.255.)
                //
                Array.Resize(ref pingDataArry, index);

                // Blocks until every address has been tried; the entries are updated in place by
                // the worker threads.
                Ping(ref pingDataArry, pingTimeout);

                pingRes     =   pingDataArry;

            // Always 200 once the loop completes; per-host outcomes are only in pingRes.
            return (200);

        }

        // Start
        //----------------------------------------------------------------------------------------------------
        /// <summary>
        /// Ping. (Re-entrant method.)
        /// </summary>
        /// 
        /// <param name="pingDataArry">
        /// By ref PingData[] pingDataArry.
        /// Result. PingData[].
        ///     PingData。PingReply and Result can be obtained.
        /// ex.  IpAddress := (_byteArryADDR[0]<<24) + (_byteArryADDR[1]<<16) + (_byteArryADDR[2]<<8) + _byteArryADDR[3];
        ///     var strIP = (( IpAddress >> 24) & 0xff).ToString()
        ///               + (( IpAddress >> 16) & 0xff).ToString()
        ///               + (( IpAddress >> 8 ) & 0xff).ToString()
        ///               + (( IpAddress >> 0 ) & 0xff).ToString();
        ///     pingDataArry[i].Result
        ///     pingDataArry[i].Param
        ///     pingDataArry[i].IcmpState == (int)System.Net.NetworkInformation.IPStatus.Success
        ///     etc.
        /// </param>
        /// 
        public void Ping(ref PingData[] pingDataArry, int pingTimeout)
        {
            Thread[]    pingThreadArry;
            int         i;
            int         nWkPingCnt;


            // A null or empty array leaves the sync objects untouched and starts no thread.
            if (null == pingDataArry || 0 == pingDataArry.Length)
            {
                return;
            }
            // Per-call timeout replaces the instance value; the threads themselves use each
            // PingData's own Timeout.
            m_nTimeout = pingTimeout;

            // Initialize threads.
            pingThreadArry = new Thread[pingDataArry.Length];
            i = 0;
            if (0 < pingDataArry.Length)
            {
                do
                {
                    pingThreadArry[i] = new Thread(new ParameterizedThreadStart(PingThread));
                    ++i;
                }
                while (i < pingDataArry.Length);
            }

            // One array ping at a time: its threads share the static semaphore and mutex,
            // which a second call would replace and dispose under them.
            Monitor.Enter(s_pingCallLock);
            try
            {
                // Initialize sync objects.
                s_pingSemaphore = new Semaphore(0, (int)eMaxSize.PING_CNT);
                // A named mutex is shared by every process that opens the same name, so Ping
                // construction is serialized machine-wide.
                s_pingPrepareMutex = new Mutex(false, "SYSTEMADMIN_PING_PREPARE_MUTEX");


                // Start threads.
                i = 0;
                if (0 < pingDataArry.Length)
                {
                    do
                    {
                        pingThreadArry[i].Start(pingDataArry[i]);
                        ++i;
                    }
                    while (i < pingDataArry.Length);
                }


                // Unlock semaphore thread.
                System.Threading.Thread.Sleep(300);                     // Launch of thread is left waiting for a while.
                nWkPingCnt = pingDataArry.Length;  // Number of pings.

                if (0 < nWkPingCnt)
                {
                    // At most PING_CNT threads run at once; each releases its slot on finishing,
                    // letting the next waiting thread proceed.
                    if ((int)eMaxSize.PING_CNT < nWkPingCnt)
                    {
                        //
                        // at thread is for less than the number of pings.
                        //
                        nWkPingCnt = (int)eMaxSize.PING_CNT;
                    }
                    s_pingSemaphore.Release(nWkPingCnt);    // Semaphore unlock thread by count of ping.
                }

                //  Wait for all pigin finised.
                i = 0;
                if (0 < pingDataArry.Length)
                {
                    do
                    {
                        // Join must finish before the semaphore and mutex are disposed, since every
                        // thread still uses them.
                        pingThreadArry[i].Join();
                        ++i;
                    }
                    while (i < pingDataArry.Length);
                }

                if (null != s_pingSemaphore)
                {
                    s_pingSemaphore.Dispose();
                }
                if (null != s_pingPrepareMutex)
                {
                    s_pingPrepareMutex.Dispose();
                }
                // Cleared so a later call builds new objects instead of touching disposed ones.
                s_pingSemaphore = null;
                s_pingPrepareMutex = null;
            }
            finally
            {
                Monitor.Exit(s_pingCallLock);
            }
        }
        
        /// <summary>
        /// Ping a node, and wait for the response (blocking call)
        /// Your application will block until the ping attempt is complete.
        /// A 'successful' ping (issuing the request) does not mean the node is up. Rather, is simply signifies that the request was sucessfully sent.
        /// Receiving the ping response is the important part.
        /// </summary>
        ///
        /// <param name="ipAddress">
        /// The IP Address, or name of the host to ping
        /// </param>
        ///
        /// <param name="pingTimeout">
        /// How long to wait for a reply (in milliseconds)
        /// </param>
        ///
        /// <returns>
        /// Int32. Return value
        /// 
        ///     200  : Success.
        /// 
        ///     2002 : Address 0.0.0.0, System.ArgumentOutOfRangeException
        ///     2003 : System.Net.NetworkInformation.PingReply.Status != System.Net.NetworkInformation.IPStatus.Success, other exceptions
        /// 
        /// See Also. IcmpState, LastErrorText
        /// </returns>
        public int Ping(System.Net.IPAddress ipAddress, int pingTimeout)
        {
            System.Net.NetworkInformation.Ping  pinger      = null;
            byte[]          byteWk;
            int             nByteIndex;
            int             nAddrSum;

            if (null == ipAddress)
            {
                throw new System.ArgumentNullException("ipAddress");
            }

            // Summing the address bytes is zero only when every byte is zero, which identifies the
            // unspecified address for IPv4 and IPv6 alike.
            byteWk = ipAddress.GetAddressBytes();

            nAddrSum = 0;
            nByteIndex = 0;
            int cnt = byteWk.Length;
            if(0 < cnt)
            {
                do
                {
                    nAddrSum += byteWk[nByteIndex];
                    ++nByteIndex;
                }
                while(nByteIndex < cnt);
            }


            if (0 == nAddrSum)
            {
                // address 0.0.0.0 is ignored.
                return (2002);
            }

            //
            m_lastErrorText = string.Empty;

            try
            {
                // Create a Ping instance.
                pinger = new System.Net.NetworkInformation.Ping();

                // Send ping and get PingReplay.
                System.Net.NetworkInformation.PingReply pingRet = pinger.Send(ipAddress, pingTimeout);
                // The status is kept even when it is not Success so callers can read the exact
                // IPStatus through IcmpState.
                m_nIcmpState = (int)pingRet.Status;

                if (System.Net.NetworkInformation.IPStatus.Success != pingRet.Status)
                {
                    // Any reply status other than Success, for example TimedOut, maps to 2003.
                    return (2003);
                }
            }
            catch (System.ArgumentNullException ex)
            {
                // Exception. Parameter ipAddress is null reference.
                m_lastErrorText = ex.ToString();
                return (2003);
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                // Exception. Parameter timeout < -1
                m_lastErrorText = ex.ToString();
                // The only exception mapped to 2002, as with the all-zero address.
                return (2002);
            }
            catch (System.ObjectDisposedException ex)
            {
                // InException. Object has been desposed.
                m_lastErrorText = ex.ToString();
                return (2003);
            }
            catch (System.InvalidOperationException ex)
            {
                // InException. Ping synchronously is asynchronously or in progress.
                m_lastErrorText = ex.ToString();
                return (2003);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Attempt to socket error occurs in unresolvable cause for ping retransmission.
                m_lastErrorText = ex.ToString();
                return (2003);
            }
            finally
            {
                if (null != pinger)
                {
                    // Ping holds native resources, so it is disposed on every path including early
                    // returns.
                    pinger.Dispose();
                }
            }
    
            return (200);
        }

        /// <summary>
        /// Ping a node, and wait for the response (blocking call)
        /// Your application will block until the ping attempt is complete.
        /// A 'successful' ping (issuing the request) does not mean the node is up. Rather, is simply signifies that the request was sucessfully sent.
        /// Receiving the ping response is the important part.
        /// </summary>
        /// <param name="ipAddress">
        /// The IP Address, or name of the host to ping
        /// </param>
        ///
        /// <returns>
        /// Int32. Return value
        /// 
        ///     200  : Success.
        /// 
        ///     2002 : Address 0.0.0.0, System.ArgumentOutOfRangeException
        ///     2003 : System.Net.NetworkInformation.PingReply.Status != System.Net.NetworkInformation.IPStatus.Success, other exceptions
        /// </returns>
        /// 
        /// <remarks>
        /// This functions is overload method.
        /// Ping timeout is set default valude of this class member.
        /// </remarks>
        public int Ping(System.Net.IPAddress ipAddress)
        {
            // Uses a fixed 15000 ms, not the Timeout property.
            return (Ping(ipAddress, (int)eTimeout.Default));
        }


        /// <summary>
        /// Ping a node, and wait for the response (blocking call)
        /// Your application will block until the ping attempt is complete.
        /// A 'successful' ping (issuing the request) does not mean the node is up. Rather, is simply signifies that the request was sucessfully sent.
        /// Receiving the ping response is the important part.
        /// </summary>
        ///
        /// <param name="ipV4Address">
        /// IPv4 address pinging on a host byte sequence format.  ex. 192.168.0.1 := 0xC0A80001
        /// </param>
        ///
        /// <param name="pingTimeout">
        /// How long to wait for a reply (in milliseconds)
        /// </param>
        ///
        /// <returns>
        /// Int32. Return value
        /// 
        ///     200  : Success.
        /// 
        ///     2002 : Address 0.0.0.0, System.ArgumentOutOfRangeException
        ///     2003 : System.Net.NetworkInformation.PingReply.Status != System.Net.NetworkInformation.IPStatus.Success, other exceptions
        /// 
        /// See Also. IcmpState, LastErrorText
        /// </returns>
        public int Ping(int ipV4Address, int pingTimeout)
        {
            // Zero is rejected before conversion so it gives 2002 without creating an IPAddress.
            if (0 == ipV4Address)
            {
                return (2002);
            }

            System.Net.IPAddress ipAddress = new IPAddress(Network.IntIPv4AddrToByteArry(ipV4Address));
            int nRetCode = Ping(ipAddress, pingTimeout);

            return(nRetCode);
        }

        /// <summary>
        /// Ping a node, and wait for the response (blocking call)
        /// Your application will block until the ping attempt is complete.
        /// A 'successful' ping (issuing the request) does not mean the node is up. Rather, is simply signifies that the request was sucessfully sent.
        /// Receiving the ping response is the important part.
        /// </summary>
        ///
        /// <param name="ipV4Address">
        /// IPv4 address pinging on a host byte sequence format.  ex. 192.168.0.1 := 0xC0A80001
        /// </param>
        /// 
        /// <returns>
        /// Int32. Return value
        /// 
        ///     200  : Success.
        /// 
        ///     2002 : Address 0.0.0.0, System.ArgumentOutOfRangeException
        ///     2003 : System.Net.NetworkInformation.PingReply.Status != System.Net.NetworkInformation.IPStatus.Success, other exceptions
        /// </returns>
        /// 
        /// <remarks>
        /// This functions is overload method.
        /// Ping timeout is set default valude of this class member.
        /// </remarks>
        public int Ping(int ipV4Address)
        {
            int nRetCode;

            if (0 == ipV4Address)
            {
                return (2002);
            }

            System.Net.IPAddress ipAddress = new IPAddress(Network.IntIPv4AddrToByteArry(ipV4Address));
            // Uses a fixed 15000 ms, not the Timeout property.
            nRetCode = Ping(ipAddress, (int)eTimeout.Default);

            return(nRetCode);
        }



        // ------ Internal ------

        /// <summary>
        /// Thread procedure of ping.
        /// </summary>
        /// <param name="threadParameter">
        /// bject. Must be set PingData.
        /// ex. pingThreadArry[i].Start(pingDataArry[i]);
        /// </param>
        static void PingThread(object threadParameter)
        {
            const bool      HAS_MUTEX_LOCK = true;

            ProtocolIcmp    pinger  =   null;
            PingData        pingData;
            bool            bHasMutexLock;

            // Blocks until Ping(ref PingData[], int) releases slots; the semaphore must already
            // exist when the thread starts.
            s_pingSemaphore.WaitOne();      //  Wait lock.
            pingData        =   (PingData)threadParameter;
            bHasMutexLock   =   false;

            try
            {
                // Only the creation of the pinger is held under the mutex; the send itself runs
                // unlocked so pings still overlap.
                bHasMutexLock   =   s_pingPrepareMutex.WaitOne(); // Wait lock. - - Lock : s_PingPrepareMutex.
                //      Because, S.Net.NetworkInformation.Ping constructor sometimes hung up, put excluded process with this.

                pinger          =   new ProtocolIcmp();

                // Released as soon as construction finishes, and the flag is cleared so finally
                // does not release it a second time.
                if(bHasMutexLock == HAS_MUTEX_LOCK)
                {
                    s_pingPrepareMutex.ReleaseMutex();  //  Release lock.   - - UnuLock : s_PingPrepareMutex.
                    bHasMutexLock   = false;
                }
            
                // Each thread uses its own ProtocolIcmp, so LastErrorText and IcmpState are never
                // shared between threads.
                int r = pinger.Ping(pingData.IpAddr, pingData.Timeout);

                // Result is 200 (OK) or 2003 (failed).
                if (200 != r)
                {
                    pingData.Result  =  2003;
                }
                else
                {
                    pingData.Result  =  200;
                }
                pingData.IcmpState = pinger.m_nIcmpState;

                pinger.Dispose();
            }
            catch(Exception e)
            {
                // An exception leaves Result at 2001 and IcmpState at -1; it is logged rather than
                // rethrown so the thread ends and Join returns.
                AcCommon.SharedInstance.AppLog.Write(string.Format("Ping Start.{0:s} text:={1:s}"
                                                                  ,AcCommon.ConvertIp.ToString(pingData.IpAddr)
                                                                  ,e.Message
                                                                  ));
            }
            finally
            {
                if (bHasMutexLock == HAS_MUTEX_LOCK)
                {
                    s_pingPrepareMutex.ReleaseMutex();  //  Release lock.
                }
            }
            // Released after finally so the slot is returned even when the ping threw, letting
            // waiting threads continue.
            s_pingSemaphore.Release();      // Release lock.
        }
    }

    /// <summary>
    /// Ping result information.
    ///
    /// 1. IP
    /// 2. Result (200: success, 2003: failed)
    /// 3. IcmpState (System.Net.NetworkInformation.IPStatus of the reply, -1 if not pinged)
    /// </summary>
    public class PingData
    {
        int m_nIpAddr;
        int m_nResult;
        int m_nIcmpState;
        int m_nTimeout;
        object m_parm;

        public int IpAddr
        {
            get
            {
                return(m_nIpAddr);
            }
        }

        public int Result
        {
            get
            {
                return(m_nResult);
            }
            set
            {
                m_nResult = value;
            }
        }

        public int IcmpState
        {
            get
            {
                return(m_nIcmpState);
            }
            set
            {
                m_nIcmpState = value;
            }
        }

        public int Timeout
        {
            get
            {
                return(m_nTimeout);
            }
        }

        public object Param
        {
            get
            {
                return(m_parm);
            }
            set
            {
                m_parm = value;
            }
        }

        /// <summary>
        /// Result starts at 2001 and IcmpState at -1, meaning not yet pinged; both stay so if the
        /// thread fails before pinging.
        /// </summary>
        public PingData(int nIpAddr, int nTimeout)
        {
            m_nResult   = 2001;
            m_nIcmpState= -1;
            m_nIpAddr   = nIpAddr;
            m_nTimeout  = nTimeout;
            m_parm = null;
        }

        /// <summary>
        /// Waits up to 15000 ms for the host.
        /// </summary>
        public PingData(int nIpAddr)
        {
            m_nResult   = 2001;
            m_nIcmpState= -1;
            m_nIpAddr   = nIpAddr;
            m_nTimeout  = (int)StdProtocolCommon.eTimeout.Default;
            m_parm      =   null;
        }
    }
}
