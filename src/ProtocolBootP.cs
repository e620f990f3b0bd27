/*
 * Provides the shared groundwork for discovering recorders and cameras over UDP and for tracking
 * IP-address change requests, built on ProtocolCommon. StartDetectDevice opens a datagram socket
 * on IPCONF_PORT_SRV, leaves a single callback in a static list and starts a background thread
 * with a small parameter array. StopDetectDevice raises the cancel flag, joins that thread,
 * disposes the recorder and camera helpers and resets the shared task state to idle. Static
 * members hold the callback list, the pending IP-change table, the task state and the thread, so
 * every instance in the process sees the same values. GetFirstBootpPacket picks the newest
 * received packet whose MAC matches a device, using validation hooks whose base versions return
 * false and must be overridden before anything can match.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Net.Sockets;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcCommon.SystemAdmin;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolBootP : ProtocolCommon
    {
        //---------------------------------------------------------------
        // 定数
        //---------------------------------------------------------------
        #region 定数
        /// <summary>
        /// コールバック引数用
        /// 0:検出機器情報
        /// 1:コールバックメソッド
        /// 2:登録数
        /// </summary>
        protected enum ThreadParmRealtimeDetectDevice : int
        {
            /// <summary>
            /// Index of the DetectDeviceType flags in the object array that StartDetectDevice hands
            /// to the detection thread.
            /// </summary>
            DetectDeviceType = 0,        // 検出機器タイプ
            CallbackDetectDevice = 1,    // 検出結果通知コールバック

            /// <summary>
            /// Used as the length of that array, so it must stay one past the last index; adding a
            /// slot means raising it.
            /// </summary>
            MAX = 2,    // 最大登録数
        }
        /// <summary>ポート番号</summary>
        public enum BootpPort : int
        {
            IPCONF_PORT_CLI = 10670,	// クライアント側のポート番号
            /// <summary>
            /// StartDetectDevice passes this port to InitProtocol when it creates the UDP socket.
            /// </summary>
            IPCONF_PORT_SRV = 10669,	// サーバー側のポート番号
            Dummy = 0
        }
        /// <summary>要求数</summary>
        public enum BoopRequestCount : int
        {
            IPEasyMax = 16,     // IPEasy用の最大要求数
            MAX = 5,            // 最大要求数
            Dummy = 0
        }
        /// <summary>IPアドレス変更のタイムアウト秒数</summary>
        public enum IPChangeTimeout : int
        {
            TimeoutCamera = 200000,  // カメラ : max 20秒
            TimeoutRecorder = 60000,  // レコーダ : max 6秒
            Dummy = 0
        }
        /// <summary>接続デバイス検出時間(秒)</summary>
        public enum DetectDeviceTime : int
        {
            /// <summary>
            /// The DetectDeviceThreadParm constructor that takes only a NIC number uses this as its
            /// detection time.
            /// </summary>
            Default = 5,		// デフォルト値
            Dummy = 0
        }
        /// <summary>通知間隔</summary>
        public enum NoticeInterval : int
        {
            DetectDevices = 1000,	// 接続デバイス検出時の通知時間(秒)
            Dummy = 0
        }
        /// <summary>
        /// Bit flags: ALL is Recorder | Camera (0x001 | 0x002 = 0x003). StartDetectDevice tests the
        /// Camera bit with a mask, so both Camera and ALL trigger camera initialization.
        /// </summary>
        public enum DetectDeviceType : int
        {
            None = 0x000,
            Recorder = 0x001,
            Camera = 0x002,
            ALL = 0x003,
        }
        /// <summary>
        /// Stored in the static m_nTaskState, so one state is shared by every instance. A failed
        /// socket setup in StartDetectDevice and every StopDetectDevice reset it to idle.
        /// </summary>
        public enum TaskStatus : int
        {
            TaskStateIdle = 0,                  // アイドル
            TaskStateDetectDevices = 1,         // 接続デバイス検出中
            TaskStateChangeIPAddress = 2,       // IPアドレス設定中
        }
        /// <summary>
        /// 最大サイズ
        /// </summary>
        public enum eMaxSize : int
        {
            DetectProgressStep = 10000,     // 接続デバイス検出進捗表示ステップ
            Dummy = 0
        }
        #endregion 定数

        //----------------------------------------------------------------
        // メンバ変数
        //----------------------------------------------------------------
        #region メンバ変数
        private static Mutex m_pBootpLockMutex = null;
        protected EventWaitHandle m_hBootpEvent = null;
        /// <summary>
        /// Created signaled with auto-reset, so the first wait passes at once and each later Set
        /// releases a single waiter.
        /// </summary>
        protected EventWaitHandle m_LockDeviceCollectionsTable = null;
        // 探しているデバイス
        protected Hashtable m_pDeviceInfoCollection = null;
        /// <summary>
        /// Static and created lazily by StartDetectDevice. The Add, Remove, Clear and invoke
        /// helpers lock on the list object itself, so it must exist before any of them runs.
        /// </summary>
        protected static List<DelegateCallbackRealtimeDetectDevice> m_callbackRealtimeDetectDeviceList = null;

        /// <summary>
        /// Pending IP-change requests keyed by a caller-supplied key. The table is static and
        /// created eagerly, and every access in this class happens under Monitor on the table
        /// itself.
        /// </summary>
        protected static Hashtable m_pChangeIpInfoCollection = new Hashtable();

        protected DetectDeviceThreadParm m_pDetectDeviceThreadParm = null;		// 接続デバイス検出データ

        /// <summary>
        /// Backs the TaskState property. Because it is static, setting it through one instance
        /// changes it for all instances.
        /// </summary>
        private static int m_nTaskState = (int)TaskStatus.TaskStateIdle;
        /// <summary>
        /// Set by Cancel, IsCancel and StopDetectDevice and cleared by StartDetectDevice before it
        /// starts a new thread.
        /// </summary>
        protected bool m_bCancel = false;			// スレッド終了フラグ

        // データをロックするオブジェクト初期化
        protected Mutex m_pDataLockMutex = null;

        protected int m_nRet;
        /// <summary>
        /// -1 after the parameterless constructor. The value is also appended to the data mutex
        /// name, so instances with the same device type share one named mutex.
        /// </summary>
        protected int m_nDeviceType;
        protected int m_nDetectTime;
        /// <summary>
        /// Tracks only whether this instance holds the data mutex, as set by DataLock and
        /// GetFirstBootpPacket.
        /// </summary>
        protected bool m_bDataLock = false; // ロック状態


        /// <summary>
        /// リアルタイム接続検出用スレッド
        /// </summary>
        protected static Thread m_threadRealtimeDetect = null;
        /// <summary>
        /// Built by StartDetectDevice with the slots named in ThreadParmRealtimeDetectDevice and
        /// passed to Thread.Start.
        /// </summary>
        protected static object[] m_threadParmRealtimeDetect = null;
        /// <summary>
        /// Helpers used by Hello, HelloRec and HelloCam; StopDetectDevice disposes both and clears
        /// these fields.
        /// </summary>
        protected ProtocolBootP m_realtimeDetectRec = null;
        protected ProtocolBootP m_realtimeDetectCam = null;
        #endregion メンバ変数

        #region プロパティ部
        /// <summary>
        /// プロパティ：状態
        /// </summary>
        public int TaskState
        {
            get { return m_nTaskState; }
            set { m_nTaskState = value; }
        }
        /// <summary>
        /// プロパティ：デバイス検出結果の取得
        /// </summary>
        public Hashtable DetectDevicesCollection { get { return m_pDeviceInfoCollection; } }

        /// <summary>
        /// プロパティ：キャンセルフラグ
        /// </summary>
        public bool Canceled { get { return m_bCancel; } protected set { m_bCancel = value; } }

        /// <summary>
        /// プロパティ：検出時間
        /// </summary>
        public int DetectTime { get { return m_nDetectTime; } set { m_nDetectTime = value; } }
        /// <summary>
        /// True from the moment StartDetectDevice stores the thread until StopDetectDevice's
        /// finally block clears it. It does not check whether the thread is still running.
        /// </summary>
        public static bool IsRealtimeDeviceDetecting
        {
            get { return (null != m_threadRealtimeDetect); }
        }
        #endregion プロパティ部

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProtocolBootP()
        {
            // bRes turns true only after every step succeeds; if a step throws, the finally block
            // disposes the half-built instance and the exception still propagates.
            bool bRes = false;
            try
            {
                try
                {
                    // Opens the machine-wide named mutex if some instance or process already
                    // created it. The not-found exception is swallowed so that the creation branch
                    // below can run instead.
                    m_pBootpLockMutex = Mutex.OpenExisting("LORVOLIN_PROTOCOL_BOOTP");
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException) { }
                if (null == m_pBootpLockMutex)
                {
                    m_pBootpLockMutex = new Mutex(false, "LORVOLIN_PROTOCOL_BOOTP");
                }
                m_pDetectDeviceThreadParm = null;
                m_pDeviceInfoCollection = new Hashtable();
                m_LockDeviceCollectionsTable = new EventWaitHandle(true, EventResetMode.AutoReset);
                m_ExecParallelSemaphore = null;

                // CreateDataLockMutex reads this field to build the mutex name, so it must be
                // assigned before that call; with -1 the name ends in "-1".
                m_nDeviceType = -1;
                m_bDataLock = false;
                CreateDataLockMutex();
                bRes = true;
            }
            finally
            {
                if (!bRes) Dispose(true);
            }
        }

        /// <summary>
        /// Same setup as the parameterless constructor, except that the device type chooses which
        /// named data mutex this instance shares.
        /// </summary>
        public ProtocolBootP(int nDeviceType)
        {
            bool bRes = false;
            try
            {
                try
                {
                    m_pBootpLockMutex = Mutex.OpenExisting("LORVOLIN_PROTOCOL_BOOTP");
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException) { }
                if (null == m_pBootpLockMutex)
                {
                    m_pBootpLockMutex = new Mutex(false, "LORVOLIN_PROTOCOL_BOOTP");
                }
                m_pDetectDeviceThreadParm = null;
                m_pDeviceInfoCollection = new Hashtable();
                m_LockDeviceCollectionsTable = new EventWaitHandle(true, EventResetMode.AutoReset);
                m_ExecParallelSemaphore = null;
                // Set before CreateDataLockMutex for the same ordering reason as in the other
                // constructor.
                m_nDeviceType = nDeviceType;
                m_bDataLock = false;
                CreateDataLockMutex();
                bRes = true;
            }
            finally
            {
                if (!bRes) Dispose(true);
            }
        }

        #endregion コンストラクタ
        public virtual int HelloCam()
        {
            // Copies the field to a local so that the null check and the call use the same
            // reference even if StopDetectDevice clears the field meanwhile. The result is 200
            // whether or not a camera helper exists.
            ProtocolBootP camera = m_realtimeDetectCam;
            if (null != camera)
            {
                camera.Hello();
            }
            return 200;
        }

        public virtual int HelloRec()
        {
            // Recorder-only counterpart of HelloCam, with the same local copy and fixed return
            // value.
            ProtocolBootP rec = m_realtimeDetectRec;
            if (null != rec)
            {
                rec.Hello();
            }
            return 200;
        }

        /// <summary>
        /// 死活確認(HELLO送信)
        /// </summary>
        /// <returns>(200:成功した)</returns>
        public virtual int Hello()
        {
            // Forwards Hello to the recorder helper and then to the camera helper. The helpers'
            // own return values are ignored, and 200 is returned even when neither helper exists.
            ProtocolBootP rec = m_realtimeDetectRec;
            if (null != rec)
            {
                rec.Hello();
            }
            ProtocolBootP cam = m_realtimeDetectCam;
            if (null != cam)
            {
                cam.Hello();
            }
            return 200;
        }

        /// <summary>
        /// デバイス検出のキャンセル
        /// </summary>
        public void Cancel()
        {
            // Only raises the flag; unlike StopDetectDevice it does not wait for the thread or
            // release anything.
            m_bCancel = true;
        }
        /// <summary>
        /// キャンセル状態を設定する
        /// </summary>
        /// <param name="bIsCancel"></param>
        public void IsCancel([MarshalAs(UnmanagedType.Bool)]bool bIsCancel)
        {
            m_bCancel = bIsCancel;
        }

        public virtual void ClearAllChangeIpRequest()
        {
            // The table is static, so this drops requests added through any instance.
            if (null != m_pChangeIpInfoCollection)
            {
                Monitor.Enter(m_pChangeIpInfoCollection);
                m_pChangeIpInfoCollection.Clear();
                Monitor.Exit(m_pChangeIpInfoCollection);
            }
        }

        /// <summary>
        /// ip変更リストが空かどうかを確認する。
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        public virtual bool ChackChangeIpRequest()
        {
            // true means no pending request, and a missing table counts as empty; with two
            // entries, Count is 2 and the result is false.
            bool ret = true;
            if (null == m_pChangeIpInfoCollection)
            {
                return true;
            }
            Monitor.Enter(m_pChangeIpInfoCollection);
            if (0 < m_pChangeIpInfoCollection.Count)
            {
                ret = false;
            }
            Monitor.Exit(m_pChangeIpInfoCollection);
            return ret;
        }

        public int StartDetectDevice(int nicNo, DetectDeviceType detectType, DelegateCallbackRealtimeDetectDevice callbackDetectDevice)
        {
            int nRet;

            // A null callback is rejected with 2002 before any state is touched.
            if (null == callbackDetectDevice)
            {
                return 2002;
            }

            // Clears any flag left over from an earlier Cancel or StopDetectDevice before the new
            // thread starts.
            m_bCancel = false;
            try
            {
                // The Camera bit is tested by mask, so both Camera and ALL run
                // DetectedDeviceInfoCamera.Initialize; a false result returns 2041 before any
                // socket is created.
                if (DetectDeviceType.Camera == (detectType & DetectDeviceType.Camera)
                    && false == DetectedDeviceInfoCamera.Initialize()
                    )
                {
                    return 2041;
                }
                //ソケットの生成
                NicNo = nicNo;      // このNICを使ってソケット通信を行う

                // The socket is created only when none exists, so a later start reuses the
                // existing one. Any InitProtocol result other than 200 resets the task state and
                // is returned as is.
                if (null == m_pSocket)
                {
                    nRet = InitProtocol((int)SocketType.Dgram, (int)ProtocolType.Udp, (int)BootpPort.IPCONF_PORT_SRV, 1536);
                    if (nRet != 200)
                    {
                        m_nTaskState = (int)TaskStatus.TaskStateIdle;
                        return nRet;
                    }
                }

                // Created here because the Clear and Add calls below lock on this object.
                if (null == m_callbackRealtimeDetectDeviceList)
                {
                    m_callbackRealtimeDetectDeviceList = new List<DelegateCallbackRealtimeDetectDevice>();
                }

                // Clear followed by Add leaves only the given callback registered, so calling
                // StartDetectDevice again replaces the listener rather than adding one.
                ClearCallbackRealtimeDetectDevice();
                AddCallbackRealtimeDetectDevice(callbackDetectDevice);

                m_threadParmRealtimeDetect = new object[(int)ThreadParmRealtimeDetectDevice.MAX];
                m_threadParmRealtimeDetect[(int)ThreadParmRealtimeDetectDevice.DetectDeviceType] = detectType;
                m_threadParmRealtimeDetect[(int)ThreadParmRealtimeDetectDevice.CallbackDetectDevice] = callbackDetectDevice;
                // The thread is stored before Start, so IsRealtimeDeviceDetecting reports true
                // from this point on.
                m_threadRealtimeDetect = new Thread(ThreadRealtimeDetectDevice);
                m_threadRealtimeDetect.Start(m_threadParmRealtimeDetect);

                nRet = 200;
            }
            catch (Exception e)
            {
                // Any exception during setup is logged and reported as 2039 instead of
                // propagating.
                SharedInstance.AppLog.Write(e.ToString());

                nRet = 2039;
            }
            return nRet;

        }

        public void StopDetectDevice()
        {
            try
            {
                // Runs only when a thread exists: it raises the cancel flag, and Join blocks until
                // the thread returns, so the helpers are disposed only after it has ended.
                if (null != m_threadRealtimeDetect)
                {
                    m_bCancel = true;
                    m_threadRealtimeDetect.Join();
                    ProtocolBootP rec = m_realtimeDetectRec;
                    if (null != rec)
                    {
                        rec.Dispose();
                    }
                    ProtocolBootP cam = m_realtimeDetectCam;
                    if (null != cam)
                    {
                        cam.Dispose();
                    }
                }
                // Runs whether or not a thread existed, emptying the shared list for all
                // instances.
                ClearCallbackRealtimeDetectDevice();
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.Write(e.ToString());
            }
            finally
            {
                // The finally block resets the thread, the helpers and the task state even after
                // an exception. TermProtocol pairs with the InitProtocol call made in
                // StartDetectDevice.
                m_threadRealtimeDetect = null;
                m_realtimeDetectRec = null;
                m_realtimeDetectCam = null;
                TermProtocol();
                m_nTaskState = (int)TaskStatus.TaskStateIdle;
                Debug.WriteLine("Stop device detect.");
            }
        }

        /// <summary>
        /// The base version accepts nothing, so unless a derived class overrides it,
        /// GetFirstBootpPacket discards every received packet.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        public virtual unsafe bool IsValidReceivePacket(byte* pReceiveBuffer, int receiveBufferLength, [MarshalAs(UnmanagedType.Bool)]bool bIsChangeIPPacket)
        {
            return false;
        }

        /// <summary>
        /// Passes true for bIsChangeIPPacket, which is the form GetFirstBootpPacket uses to
        /// validate each packet.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        public virtual unsafe bool IsValidReceivePacket(byte* pReceiveBuffer, int receiveBufferLength)
        {
            return IsValidReceivePacket(pReceiveBuffer, receiveBufferLength, true);
        }

        #region リアルタイム検出用コールバック制御
        /// <summary>
        /// No duplicate check is made, so adding the same delegate twice makes
        /// CallbackRealtimeDetectDevice call it twice.
        /// </summary>
        public static void AddCallbackRealtimeDetectDevice(DelegateCallbackRealtimeDetectDevice callback)
        {
            try
            {
                Monitor.Enter(m_callbackRealtimeDetectDeviceList);
                m_callbackRealtimeDetectDeviceList.Add(callback);
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.Write(e.ToString());
            }
            finally
            {
                Monitor.Exit(m_callbackRealtimeDetectDeviceList);
            }
        }
        /// <summary>
        /// List.Remove drops only the first matching entry, so a delegate added twice needs two
        /// calls to disappear.
        /// </summary>
        public static void RemoveCallbackRealtimeDetectDevice(DelegateCallbackRealtimeDetectDevice callback)
        {
            try
            {
                Monitor.Enter(m_callbackRealtimeDetectDeviceList);
                m_callbackRealtimeDetectDeviceList.Remove(callback);
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.Write(e.ToString());
            }
            finally
            {
                Monitor.Exit(m_callbackRealtimeDetectDeviceList);
            }
        }
        #endregion リアルタイム検出用コールバック制御

        #region ロック制御
        /// <summary>
        /// Sleeps 50 ms before each wait. WaitOne without a timeout blocks until the mutex is
        /// owned, so the loop normally runs once. Ownership is per thread, so UnlockBootP must run
        /// on the thread that locked.
        /// </summary>
        protected static void LockBootP()
        {
            bool bLockStatus;
            do
            {
                Thread.Sleep(50);
                bLockStatus = m_pBootpLockMutex.WaitOne();
                if (true == SharedInstance.EnableLog)
                {
                    SharedInstance.AppLog.Write(String.Format(null, "Lock {0:s}.", (bLockStatus) ? "TRUE" : "FALSE"));
                }
            } while (!bLockStatus);
        }
        protected static void UnlockBootP()
        {
            if (true == SharedInstance.EnableLog)
            {
                SharedInstance.AppLog.Write("Bootp Unlock.");
            }
            // ReleaseMutex throws if the calling thread does not own the named mutex, so every
            // UnlockBootP must follow a LockBootP on the same thread.
            m_pBootpLockMutex.ReleaseMutex();
        }
        #endregion ロック制御


        //---------------------------------------------------------------
        //
        //	byte array copy
        //
        //---------------------------------------------------------------
        protected static unsafe void CopyArray(byte[] destArry, byte* bySrcArry, uint dwSrcArryLen)
        {
            // Zeroes the whole destination first, so bytes past the copied length end up 0, and
            // the copy is capped at the destination length. For example, a 6-byte destination gets
            // 6 of 10 source bytes, or 4 source bytes followed by two zeros.
            Array.Clear(destArry, 0, destArry.Length);

            int nSrcArryLen = (int)dwSrcArryLen;
            int nDestArryLen = destArry.Length;

            if (nSrcArryLen > nDestArryLen) nSrcArryLen = nDestArryLen;
            for (int i = 0; i < nSrcArryLen; i++)
            {
                destArry[i] = bySrcArry[i];
            }
        }
        /// <summary>
        /// true waits for the per-device-type named mutex and sets the flag, while false releases
        /// it and clears the flag. Lock and unlock must pair on the same thread, and both do
        /// nothing when no mutex was created.
        /// </summary>
        protected void DataLock([MarshalAs(UnmanagedType.Bool)] bool bLock)
        {
            Mutex mutex = this.m_pDataLockMutex;
            if (null != mutex)
            {
                if (true == bLock)
                {
                    mutex.WaitOne();
                    this.m_bDataLock = true;
                }
                else
                {
                    mutex.ReleaseMutex();
                    this.m_bDataLock = false;
                }
            }
        }

        [return: MarshalAs(UnmanagedType.Bool)]
        protected bool IsDataLock()
        {
            // Reflects only this instance; another instance holding the same named mutex does not
            // change this flag.
            return this.m_bDataLock;
        }

        protected void CreateDataLockMutex()
        {
            // The device type becomes a name suffix: type 1 gives
            // "SYSTEM_ADMIN_BOOTP_FIELD_MEMBER_MUTEX1", and the parameterless constructor gives
            // "...MUTEX-1". Any instance or process that builds the same name shares this mutex.
            string strFieldMutexName = "SYSTEM_ADMIN_BOOTP_FIELD_MEMBER_MUTEX" + this.m_nDeviceType;
            this.m_pDataLockMutex = new Mutex(false, strFieldMutexName);
        }

        [return: MarshalAs(UnmanagedType.Bool)]
        protected virtual unsafe bool GetFirstBootpPacket(byte[] pDeviceMacAddress, byte** ppReceiveBuffer, int* receiveBufferLength)
        {
            // Compared with the result of IsTerminatedChangeIP to decide whether another device's
            // packet is dropped.
            const bool TERMINATE = true;
            int i;
            int receivePacketLength;
            byte* receiveBuffer;
            byte[] receivedMacAddress = null;
            Mutex mutex;
            bool bRes;
            // Used only to log how long the lookup waited for the locks and scanned the list.
            DateTime dtBegine = DateTime.Now;
            TimeSpan dtSpan;

            bRes = false;
            Debug.WriteLine(String.Format(null, "GetFirstBootpPacket Waiting for recv data lock. MAC:{0}", ConvertMAC.ToString(pDeviceMacAddress)));
            // Takes the receive-data lock first and then the data mutex, and releases them below
            // in reverse order; keeping that order wherever both are taken prevents each of two
            // threads from holding one lock and waiting for the other.
            RecvDataLock(true);

            Debug.WriteLine(String.Format(null, "GetFirstBootpPacket Waiting for data lock. MAC:{0}", ConvertMAC.ToString(pDeviceMacAddress)));
            mutex = this.m_pDataLockMutex;
            if (null != mutex)
            {
                mutex.WaitOne();
                this.m_bDataLock = true;
            }

            Debug.WriteLine(String.Format(null, "GetFirstBootpPacket before Recv Pakcet count:{0:d}", m_RecvPacketList.Count));
            receivedMacAddress = null;
            // Scans from the newest packet at the end back to the oldest, so RemoveAt(i) never
            // shifts an entry that is still to be visited. Packets that fail conversion or
            // validation, or carry no MAC, are removed from the shared list.
            for (i = m_RecvPacketList.Count - 1; 0 <= i; --i)
            {
                byte[] pPacket = m_RecvPacketList[i];
                if (null == (receiveBuffer = ConvertToBytePtr(pPacket)))
                {
                    m_RecvPacketList.RemoveAt(i);
                    continue;
                }
                receivePacketLength = pPacket.Length;
                if (!IsValidReceivePacket(receiveBuffer, receivePacketLength))
                {
                    m_RecvPacketList.RemoveAt(i);
                    continue;
                }

                if (!GetMacAddressInReceivePacket(receiveBuffer, receivePacketLength, ref receivedMacAddress))
                {
                    m_RecvPacketList.RemoveAt(i);
                    continue;
                }

                // The match is taken off the list, and its buffer and length are returned through
                // the pointers. The scan stops at the newest match, so older packets from the same
                // device stay in the list.
                if (IsMatchMacAddr(pDeviceMacAddress, receivedMacAddress))
                {
                    m_RecvPacketList.RemoveAt(i);
                    *ppReceiveBuffer = receiveBuffer;
                    *receiveBufferLength = pPacket.Length;
                    bRes = true;
                    break;   // 対象となるデバイスからの応答を検出した
                }
                else if (TERMINATE == IsTerminatedChangeIP(receivedMacAddress))
                {
                    // Packets from other devices stay for later callers unless
                    // IsTerminatedChangeIP reports that device finished, in which case they are
                    // dropped here.
                    m_RecvPacketList.RemoveAt(i);
                    continue;
                }
            }
            Debug.WriteLine(String.Format(null, "GetFirstBootpPacket after Recv Pakcet count:{0:d}", m_RecvPacketList.Count));

            // Releases the data mutex before the receive-data lock, the reverse of the order in
            // which they were taken.
            mutex = this.m_pDataLockMutex;
            if (null != mutex)
            {
                mutex.ReleaseMutex();
                this.m_bDataLock = false;
            }

            RecvDataLock(false);
            dtSpan = DateTime.Now - dtBegine;
            Debug.WriteLine("GetFirstBootpPacket MAC:" + ConvertMAC.ToString(pDeviceMacAddress) + " WaitTime:" + dtSpan.TotalSeconds);
            // false when no packet matched; in that case the two pointers are left untouched.
            return bRes;
        }

        [return: MarshalAs(UnmanagedType.Bool)]
        protected virtual unsafe bool GetMacAddressInReceivePacket(byte* pReceiveBuffer, int receiveBufferLength, ref byte[] deviceMacAddress)
        {
            // The base version finds no MAC, so a derived class has to override this together with
            // IsValidReceivePacket before any packet can match.
            return false;
        }
        [return: MarshalAs(UnmanagedType.Bool)]
        protected virtual bool IsTerminatedChangeIP(byte[] deviceMacAddress)
        {
            // Returning false keeps other devices' packets in the list for later lookups.
            return false;
        }

        protected void ClearCallbackRealtimeDetectDevice()
        {
            try
            {
                // The method is per instance, but the list is static, so every instance loses its
                // registered callbacks.
                Monitor.Enter(m_callbackRealtimeDetectDeviceList);
                m_callbackRealtimeDetectDeviceList.Clear();
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.Write(e.ToString());
            }
            finally
            {
                Monitor.Exit(m_callbackRealtimeDetectDeviceList);
            }
        }
        protected void RemoveChangeIPRequest(object key)
        {
            // A null key or missing table is ignored, and an absent key is skipped by the
            // ContainsKey check.
            if (null != key && null != m_pChangeIpInfoCollection)
            {
                try
                {
                    Monitor.Enter(m_pChangeIpInfoCollection);
                    if (m_pChangeIpInfoCollection.ContainsKey(key))
                    {
                        m_pChangeIpInfoCollection.Remove(key);
                    }
                }
                catch (Exception e)
                {
                    SharedInstance.AppLog.Write(e.ToString());
                }
                finally
                {
                    Monitor.Exit(m_pChangeIpInfoCollection);
                }
            }
        }

        protected void AddChangeIPRequest(object key, object item)
        {
            if (null != key && null != m_pChangeIpInfoCollection)
            {
                try
                {
                    Monitor.Enter(m_pChangeIpInfoCollection);
                    // Works as an upsert: an existing key is overwritten, so the table holds one
                    // entry per key, whereas Hashtable.Add would throw on a duplicate.
                    if (true == m_pChangeIpInfoCollection.ContainsKey(key))
                    {
                        m_pChangeIpInfoCollection[key] = item;
                    }
                    else
                    {
                        m_pChangeIpInfoCollection.Add(key, item);
                    }
                }
                catch (Exception e)
                {
                    SharedInstance.AppLog.Write(e.ToString());
                }
                finally
                {
                    Monitor.Exit(m_pChangeIpInfoCollection);
                }
            }
        }

        private void CallbackRealtimeDetectDevice(eSaDeviceKinds deviceType, object callbackInfo)
        {
            try
            {
                // Callbacks run while the list lock is held, so Add or Remove from another thread
                // waits until they finish. Changing the list from inside a callback makes the
                // foreach throw, and that exception, like any thrown by a callback, is logged and
                // skips the remaining callbacks.
                Monitor.Enter(m_callbackRealtimeDetectDeviceList);
                if (0 < m_callbackRealtimeDetectDeviceList.Count)
                {
                    foreach (DelegateCallbackRealtimeDetectDevice func in m_callbackRealtimeDetectDeviceList)
                    {
                        if (null != func)
                        {
                            func(deviceType, callbackInfo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.Write(e.ToString());
            }
            finally
            {
                Monitor.Exit(m_callbackRealtimeDetectDeviceList);
            }
        }

        ///<summary>
        /// デリゲート定義
        ///</summary>
        public delegate void DelegateCallbackDetectDevice(int nRet, Object pResult, Object pCallbackParm);
        ///<summary>
        /// デリゲート定義
        ///</summary>
        public delegate void DelegateCallbackDetectDeviceProgress(int nPercent);
        /// <summary>
        /// The signature stored in the static callback list and invoked by
        /// CallbackRealtimeDetectDevice for each detected device.
        /// </summary>
        public delegate void DelegateCallbackRealtimeDetectDevice(eSaDeviceKinds deviceType, object detectedDeviceInfo);
    }

    //------------------------------------------------------------------------------
    /// 接続デバイス検出パラメータ
    //------------------------------------------------------------------------------
    public class DetectDeviceThreadParm
    {
        // ネットワークインターフェイス番号
        private int m_nNicNo;
        // 検出時間
        private int m_nDetectTime;
        // 検出時用パラメータ
        private object m_pParam;

        // コールバック：接続デバイス検出
        private ProtocolBootP.DelegateCallbackDetectDevice m_pCallbackDetectDeviceFunc;
        // コールバック：接続デバイス検出進捗
        private ProtocolBootP.DelegateCallbackDetectDeviceProgress m_pCallbackDetectDeviceProgressFunc;

        /// <summary>
        /// The NIC number, detection time and parameter are fixed at construction; only the two
        /// callbacks can be replaced afterwards.
        /// </summary>
        public int NicNo { get { return m_nNicNo; } }
        public int DetectTime { get { return m_nDetectTime; } }
        public object Param { get { return m_pParam; } }
        public ProtocolBootP.DelegateCallbackDetectDevice CallbackDetectDeviceFunc { get { return m_pCallbackDetectDeviceFunc; } set { m_pCallbackDetectDeviceFunc = value; } }
        public ProtocolBootP.DelegateCallbackDetectDeviceProgress CallbackDetectDeviceProgressFunc { get { return m_pCallbackDetectDeviceProgressFunc; } set { m_pCallbackDetectDeviceProgressFunc = value; } }

        //----------------------------------------------------------------
        // コンストラクタ・デストラクタ
        //----------------------------------------------------------------
        public DetectDeviceThreadParm(int nNicNo, int nDetectTime)
        {
            m_nNicNo = nNicNo;
            m_nDetectTime = nDetectTime;

            m_pCallbackDetectDeviceFunc = null;
            m_pCallbackDetectDeviceProgressFunc = null;
            m_pParam = null;
        }
        /// <summary>
        /// Takes DetectDeviceTime.Default, which is 5, as the detection time and leaves both
        /// callbacks and the parameter null.
        /// </summary>
        public DetectDeviceThreadParm(int nNicNo)
        {
            m_nNicNo = nNicNo;
            m_nDetectTime = (int)ProtocolBootP.DetectDeviceTime.Default;

            m_pCallbackDetectDeviceFunc = null;
            m_pCallbackDetectDeviceProgressFunc = null;
            m_pParam = null;
        }
        /// <summary>
        /// Stores every argument as given, with no null checks on the callbacks or the parameter.
        /// </summary>
        public DetectDeviceThreadParm(int nNicNo, int nDetectTime, ProtocolBootP.DelegateCallbackDetectDevice pCallback, ProtocolBootP.DelegateCallbackDetectDeviceProgress pProgressCallback, object pParam)
        {
            m_nNicNo = nNicNo;
            m_nDetectTime = nDetectTime;
            m_pCallbackDetectDeviceFunc = pCallback;
            m_pCallbackDetectDeviceProgressFunc = pProgressCallback;
            m_pParam = pParam;
        }
    }

    /// <summary>
    /// Adds the device state, model name and IP-change result to the InfoIpAddr data; both non-copy
    /// constructors start the state at -1.
    /// </summary>
    public class BootpInfoDevice : InfoIpAddr
    {
        public int DeviceState { get { return m_nDeviceState; } set { m_nDeviceState = value; } }
        public int ResultChangeIPAddress { get { return m_resultChangeIPAddress; } set { m_resultChangeIPAddress = value; } }
        public String ModelName { get { return m_strModelName; } set { m_strModelName = value; } }
        ///<summary>
        /// デバイスの状態
        /// 初期起動する場合は、-1にして下さい。
        /// <para>-1＝＝IP設定されていないデバイス</para>
        /// <para>0＝＝IP設定されているデバイス</para>
        /// </summary>
        private int m_nDeviceState;
        private int m_resultChangeIPAddress;
        private String m_strModelName;

        /// <summary>
        /// Copies the three added fields after the base copy, so the new object matches src in both
        /// its base and derived data.
        /// </summary>
        public BootpInfoDevice(BootpInfoDevice src)
            : base(src)
        {
            this.DeviceState = src.DeviceState;
            this.ModelName = src.ModelName;
            this.ResultChangeIPAddress = src.ResultChangeIPAddress;
        }

        /// <summary>
        /// Keeps the address data from ipAddr; ResultChangeIPAddress stays at its default of 0.
        /// </summary>
        public BootpInfoDevice(InfoIpAddr ipAddr)
            : base(ipAddr)
        {
            m_nDeviceState = -1;
            m_strModelName = String.Empty;
        }
        /// <summary>
        /// Uses the base parameterless constructor and sets the same defaults as the InfoIpAddr
        /// overload.
        /// </summary>
        public BootpInfoDevice()
        {
            m_nDeviceState = -1;
            m_strModelName = String.Empty;
        }
    }

}
