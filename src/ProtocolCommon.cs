/*
 * Keeps one socket and one received-packet list that are static, so every ProtocolCommon instance
 * shares them. InitProtocol binds the socket and starts a background thread that copies each
 * datagram into the list under a lock. Readers of the list must take the same lock through
 * RecvDataLock. TermProtocol closes the socket, waits for that thread and empties the list. Pinned
 * arrays, by contrast, belong to each instance and stay pinned until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// プロトコル共通クラス
    /// ソケットと受信パケットリストは全インスタンスで共有する
    /// </summary>
    public abstract class ProtocolCommon : IDisposable
    {
        // 共有ソケット
        protected static Socket m_pSocket = null;
        // 受信パケットリスト
        protected static List<byte[]> m_RecvPacketList = new List<byte[]>();
        // 受信スレッド
        private static Thread m_pRecvThread = null;
        /// <summary>
        /// Shared by the receive thread and list readers; entered and left only through
        /// RecvDataLock.
        /// </summary>
        private static object m_pRecvLock = new object();

        // ConvertToBytePtrで固定した配列
        private Dictionary<byte[], GCHandle> m_pPinnedPackets = new Dictionary<byte[], GCHandle>();
        /// <summary>
        /// When no adapter reports this number, as with the default -1, InitProtocol binds to all
        /// local addresses.
        /// </summary>
        private int m_nNicNo = -1;
        private string m_strLastOsErrorText = string.Empty;

        public Socket SocketObj
        {
            get { return m_pSocket; }
        }

        public int NicNo
        {
            get { return m_nNicNo; }
            set { m_nNicNo = value; }
        }

        public string LastOsErrorText
        {
            get { return m_strLastOsErrorText; }
            set { m_strLastOsErrorText = value; }
        }

        /// <summary>
        /// 2xx を成功とする
        /// </summary>
        public virtual bool IsSuccess(int nRetCode)
        {
            return Network.IsSuccess(nRetCode);
        }

        protected int InitProtocol(int nSocketType, int nProtocolType, int nRecvPortNo, int nMaxRecvPacketSize)
        {
            return InitProtocol(nSocketType, nProtocolType, nRecvPortNo, nMaxRecvPacketSize, true);
        }

        /// <summary>
        /// ソケットを生成し、NicNoのアダプタ(該当なしは全アドレス)のnRecvPortNoにバインドして受信を開始する
        /// </summary>
        protected virtual int InitProtocol(int nSocketType, int nProtocolType, int nRecvPortNo, int nMaxRecvPacketSize, bool bEnableRecvBroadcast)
        {
            Socket socket = null;
            try
            {
                IPAddress bindAddr = IPAddress.Any;
                NetworkInterfaceInfo[] pInterfaceInfoArry = null;
                // 200 is the success code; if the adapter query fails, the socket binds to
                // IPAddress.Any. If several adapters share the NicNo, the last one found wins.
                if (200 == Network.GetNetworkCardInfo(ref pInterfaceInfoArry))
                {
                    foreach (NetworkInterfaceInfo nic in pInterfaceInfoArry)
                    {
                        if (nic.NicNo == m_nNicNo)
                        {
                            bindAddr = new IPAddress(Network.IntIPv4AddrToByteArry(nic.IPv4Address));
                        }
                    }
                }
                socket = new Socket(AddressFamily.InterNetwork, (SocketType)nSocketType, (ProtocolType)nProtocolType);
                socket.EnableBroadcast = bEnableRecvBroadcast;
                // If socket creation or binding fails, for example because the port is in use, the
                // catch closes any half-made socket and returns 2017, with the OS message in
                // LastOsErrorText.
                socket.Bind(new IPEndPoint(bindAddr, nRecvPortNo));
            }
            catch (Exception ex)
            {
                if (null != socket)
                {
                    socket.Close();
                }
                m_strLastOsErrorText = ex.Message;
                SharedInstance.AppLog.Write(ex.ToString());
                return 2017;
            }
            // Set only after a successful bind. This replaces the socket for every instance, and
            // any earlier receive thread stops at its next loop check because its socket no longer
            // matches.
            m_pSocket = socket;
            m_pRecvThread = new Thread(RecvThread);
            m_pRecvThread.IsBackground = true;
            // The socket is passed in rather than read from the field, so the thread can tell when
            // the field has moved on.
            m_pRecvThread.Start(new object[] { socket, nMaxRecvPacketSize });
            return 200;
        }

        /// <summary>
        /// ソケットを閉じ、受信を終了する
        /// </summary>
        protected void TermProtocol()
        {
            Socket socket = m_pSocket;
            Thread thread = m_pRecvThread;
            // Clearing the static fields before closing makes the receive thread's loop end, and
            // its catch skips logging the error that the close causes.
            m_pSocket = null;
            m_pRecvThread = null;
            if (null != socket)
            {
                socket.Close();
            }
            // The join is skipped when called from the receive thread itself, which would
            // otherwise wait on itself forever.
            if (null != thread && Thread.CurrentThread != thread)
            {
                thread.Join();
            }
            // Leftover packets are dropped under the lock, so a later InitProtocol starts with an
            // empty list.
            RecvDataLock(true);
            m_RecvPacketList.Clear();
            RecvDataLock(false);
        }

        // 受信スレッド: ソケットが閉じられるまで受信パケットをリストに追加する
        private static void RecvThread(object threadParm)
        {
            Socket socket = (Socket)((object[])threadParm)[0];
            // One reusable buffer of the maximum size; each datagram is then copied to an array of
            // its exact length, so list entries never share it.
            byte[] byBuf = new byte[(int)((object[])threadParm)[1]];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (socket == m_pSocket)
                {
                    // Poll takes microseconds, so this waits at most 100 ms before rechecking
                    // m_pSocket instead of blocking in ReceiveFrom.
                    if (!socket.Poll(100 * 1000, SelectMode.SelectRead))
                    {
                        continue;
                    }
                    int nLen = socket.ReceiveFrom(byBuf, ref remote);
                    byte[] pPacket = new byte[nLen];
                    Array.Copy(byBuf, pPacket, nLen);
                    RecvDataLock(true);
                    m_RecvPacketList.Add(pPacket);
                    RecvDataLock(false);
                }
            }
            catch (Exception ex)
            {
                // ソケットが閉じられた
                if (socket == m_pSocket)
                {
                    // Only an error on the still-current socket is logged; a close by TermProtocol
                    // ends the thread silently.
                    SharedInstance.AppLog.Write(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Each true must be matched by a false on the same thread, since Monitor.Exit throws when
        /// the lock is not held.
        /// </summary>
        protected static void RecvDataLock(bool bLock)
        {
            if (bLock)
            {
                Monitor.Enter(m_pRecvLock);
            }
            else
            {
                Monitor.Exit(m_pRecvLock);
            }
        }

        /// <summary>
        /// 配列を固定してポインタを返す。固定はDisposeまで続く。
        /// </summary>
        protected unsafe byte* ConvertToBytePtr(byte[] pData)
        {
            // Null or empty arrays give a null pointer and pin nothing.
            if (null == pData || 0 == pData.Length)
            {
                return null;
            }
            lock (m_pPinnedPackets)
            {
                GCHandle handle;
                // The dictionary compares arrays by reference, so one array is pinned once and
                // always gives the same pointer. Another array with equal contents gets its own
                // pin.
                if (!m_pPinnedPackets.TryGetValue(pData, out handle))
                {
                    handle = GCHandle.Alloc(pData, GCHandleType.Pinned);
                    m_pPinnedPackets.Add(pData, handle);
                }
                return (byte*)handle.AddrOfPinnedObject();
            }
        }

        protected static bool IsMatchMacAddr(byte[] pMacAddr1, byte[] pMacAddr2)
        {
            if (null == pMacAddr1 || null == pMacAddr2 || pMacAddr1.Length != pMacAddr2.Length)
            {
                return false;
            }
            for (int i = 0; i < pMacAddr1.Length; i++)
            {
                if (pMacAddr1[i] != pMacAddr2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static unsafe byte[] ConvertMacByte2Arry(byte* pMacAddr)
        {
            byte[] pMac = new byte[6];
            Marshal.Copy((IntPtr)pMacAddr, pMac, 0, pMac.Length);
            return pMac;
        }

        /// <summary>
        /// ホスト名またはアドレス文字列からIPv4アドレス(int値)を得る。得られなければ0。
        /// </summary>
        protected int GetIPv4AddrByHost(string strHostName)
        {
            try
            {
                foreach (IPAddress addr in Dns.GetHostAddresses(strHostName))
                {
                    if (AddressFamily.InterNetwork == addr.AddressFamily)
                    {
                        return BitConverter.ToInt32(addr.GetAddressBytes(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed lookup saves the message and returns 0, the same value as a host with
                // no IPv4 address, which sets no message.
                m_strLastOsErrorText = ex.Message;
            }
            return 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Frees every pin this instance made, after which pointers from ConvertToBytePtr are
            // invalid. Clearing makes a second call do nothing, and the shared socket is left to
            // TermProtocol.
            lock (m_pPinnedPackets)
            {
                foreach (GCHandle handle in m_pPinnedPackets.Values)
                {
                    handle.Free();
                }
                m_pPinnedPackets.Clear();
            }
        }
    }
}
