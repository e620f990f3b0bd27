/*
 * Discovers cameras on the network with a BootP-style protocol and queues and sends IP address
 * changes to them, keyed throughout by the MAC address rendered as a string. DetectDevices starts
 * a background detection thread whose results come back through callbacks. The stock methods fill
 * the shared change-IP collection that StartChangeIPAddress's thread and IsTerminatedChangeIP
 * later read. Per-MAC data blocks and detected-device entries are guarded by
 * DataLock(true)/DataLock(false) pairs. The change-IP collection and the reboot-check list are
 * guarded with Monitor on the collection object itself. CodeBlock wraps a raw pointer into a
 * packet and frees it through Module1.delete exactly once, from either Dispose or the finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// BootP プロトコル (カメラ専用)
    /// </summary>
    public partial class BootpCamera : ProtocolBootP
    {
        #region "定数"
        /// <summary>
        /// Number of times each packet kind is sent per camera family; the BB acknowledgement is
        /// repeated three times, every other entry once.
        /// </summary>
        private enum MaxSizes : int     // プロトコル用定数
        {
            SendACKServerPacketForiPRO = 1,     // iPro向けAckServerパケット送信回数
            SendACKServerPacketForBB = 3,       // iBB向けAckServerパケット送信回数

            SendPCSetupPacketForiPRO = 1,       // iPro向けPCSETUPパケット送信回数
            SendPCSetupPacketForBB = 1,         // iBB向けPCSETUPパケット送信回数
        };

        /// <summary>
        /// Search durations in milliseconds, so the allowed range runs from 30 to 300 seconds.
        /// </summary>
        public enum Timeout : int
        {
            Dummy = 0,
            MinimumSearchTime = 30000,       // 最小探索時間 [mS]
            MaximumSearchTime = 300000,      // 最大探索時間 [mS]
        };

        /// <summary>
        /// Camera family selector; the two-argument SendAckServer overload always passes iPro.
        /// </summary>
        private enum CameraTypes        // カメラ種別ID
        {
            iPro = 0,           // iPro系列
            BB,                 // 100万画素BB系列
        }

        #endregion

        #region "デリゲート"
        // IPアドレス変更、工場出荷コマンドの結果通知用デリゲート
        public delegate void DelegateCallbackChangeIpFunc(int nRet, byte[] pMacAddr);
        #endregion

        #region "フィールド"

        // 交換用データブロック
        private Hashtable m_pDataBlockTable;
        // 交換用コードブロック
        private Hashtable m_pCodeBlockTable;

        // パケットシーケンス番号
        private int m_nPacketSeqNo;

        private Thread m_pDetectCanChangePropertyCameraThread;

        // IPアドレス送信スレッド
        private Thread m_pSendIpChangeThread;
        // IPアドレス変更の結果通知用デリゲート
        private DelegateCallbackChangeIpFunc m_pCallbackChangeIpFunc;

        // IPアドレスの変更状態
        private int m_nChangeIpState;

        /// <summary>
        /// Stays null until something assigns a list; the realtime-detect callback ignores cameras
        /// while it is null and otherwise uses the list itself as its lock object.
        /// </summary>
        private List<DetectedDeviceInfoCamera> m_detectCameraForCheckRebootAfterChangeIPAddress = null;

        #endregion 

        #region "Construction/Destruction"
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BootpCamera()
            : base(1)
        {
            // Every constructor calls base(1) and builds both block tables before anything else
            // touches them; on any exception the partly built object is disposed and the exception
            // is rethrown.
            try
            {
                // データブロックテーブルの生成
                m_pDataBlockTable = new Hashtable();
                // コードブロックテーブルの生成
                m_pCodeBlockTable = new Hashtable();

                // The parameterless constructor leaves the NIC number at -1, while the int
                // overload stores the caller's value.
                NicNo = -1;

                // The same initial state value 18 is used when a change request is queued in
                // StockChangeIPAddressRequest.
                m_nChangeIpState = 18;

                // カメラの状態取得スレッドを初期化
                m_pDetectCanChangePropertyCameraThread = null;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BootpCamera(System.Net.Sockets.Socket socket)
            : base(1)
        {
            try
            {
                // データブロックテーブルの生成
                m_pDataBlockTable = new Hashtable();
                // コードブロックテーブルの生成
                m_pCodeBlockTable = new Hashtable();

                NicNo = -1;
                m_nChangeIpState = 18;
                // カメラの状態取得スレッドを初期化
                m_pDetectCanChangePropertyCameraThread = null;

                // ProtocolCommon.m_pSocket is assigned through the class name, so it is static and
                // this socket is shared by every protocol instance, not only this one.
                ProtocolCommon.m_pSocket = socket;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        public BootpCamera(int nNicNo)
            : base(1)
        {
            try
            {
                // データブロックテーブルの生成
                m_pDataBlockTable = new Hashtable();
                // コードブロックテーブルの生成
                m_pCodeBlockTable = new Hashtable();

                NicNo = nNicNo;

                m_nChangeIpState = 18;

                // カメラの状態取得スレッドを初期化
                m_pDetectCanChangePropertyCameraThread = null;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        #endregion

        #region "メソッド"
        /// <summary>
        /// 装置検索（カメラ専用）
        /// 
        /// </summary>
        public int DetectDevices(int nicNo, int detectTime, ref DetectedDeviceInfoCamera[] cameraInfos)
        {
            // Forwards to the overload defined elsewhere in this partial class, passing null as
            // the last argument.
            return DetectDevices(nicNo, detectTime, ref cameraInfos, null);
        }


        /// <summary>
        /// 装置検索
        /// </summary>
        /// <param name="nDetectTime">探索時間(単位:msec)</param>
        /// <param name="pCallbackDetect">コールバック関数(装置検出時)</param>
        /// <param name="pCallbackProgress">コールバック関数(進捗状況通知)</param>
        /// <param name="pCallbackParm">コールバックパラメータ</param>
        /// <returns>処理結果</returns>
        public int DetectDevices(int nDetectTime, DelegateCallbackDetectDevice pCallbackDetect,
                                 DelegateCallbackDetectDeviceProgress pCallbackProgress, Object pCallbackParm)
        {
            // キャンセル指示フラグ
            this.m_bCancel = false;
            // 過去に検出した装置情報を削除する
            this.m_pDeviceInfoCollection.Clear();

            // The cancel flag and the device collection are reset before the try, so a later
            // failure still leaves the previous results cleared.
            try
            {
                if (false == DetectedDeviceInfoCamera.Initialize())
                {
                    // Detection does not start when the camera info type cannot initialize, and
                    // the caller gets 2041 instead of 200.
                    return 2041;
                }
                // 装置検索スレッドを起動
                this.m_pDetectDeviceThreadParm = new DetectDeviceThreadParm(this.NicNo, nDetectTime, pCallbackDetect, pCallbackProgress, pCallbackParm);
                // The thread is not stored anywhere, so this method returns 200 as soon as it
                // starts, and results arrive only through pCallbackDetect and pCallbackProgress.
                Thread tDetect = new Thread(this.DetectDeviceThread);
                tDetect.Start(this.m_pDetectDeviceThreadParm);

                return 200;
            }
            catch (Exception)
            {
                return 2001;
            }
        }

        /// <summary>
        ///  IP設定値を変更のアドレスを外部からスタックさせる
        /// </summary>
        /// <param name="NewIpAddr">IP設定値を変更するベンダークラス+製品コード+製造番号など</param>
        /// <returns></returns>
        public int StockChangeIPAddressRequest(BootpInfoDevice NewIpAddr)
        {
            // A null request is reported as 2002 and nothing is queued.
            if (null == NewIpAddr)
            {
                return 2002;
            }

            string strMac = Lorvolin.Bus.AdminConsole.AcCommon.ConvertMAC.ToString(NewIpAddr.MacAddr);
            // The request is keyed by the MAC string, so it is queued in initial state 18 and
            // picked up later by the change-IP thread.
            AddChangeIPRequest(strMac, new ChangeIpInfo(NewIpAddr, 18));

            return 200;
        }

        /// <summary>
        ///  IP設定値を変更のアドレスを外部からスタックさせる
        /// </summary>
        /// <param name="newIPAddressArry">スタックさせるIPデータ配列</param>
        /// <returns></returns>
        public int StockChangeIPAddressRequest(BootpInfoDevice[] newIPAddressArry)
        {
            // Unlike the single-item overload, a null array throws instead of returning a code.
            if (null == newIPAddressArry)
            {
                throw new ArgumentNullException("newIPAddressArry");
            }

            int nRet = 200;

            // Items are queued in order, and the loop stops at the first null element with 2002.
            // Earlier items stay queued; for example, [a, null, b] queues only a. An empty array
            // returns 200.
            for (int i = 0; newIPAddressArry.Length > i; i++)
            {
                // スタックさせるIPデータ配列
                BootpInfoDevice newIPAddr = newIPAddressArry[i];    

                if (null == newIPAddr)
                {
                    nRet = 2002;
                }
                else
                {
                    string strMac = Lorvolin.Bus.AdminConsole.AcCommon.ConvertMAC.ToString(newIPAddr.MacAddr);
                    AddChangeIPRequest(strMac, new ChangeIpInfo(newIPAddr, 18));

                    nRet = 200;
                }

                if (false == IsSuccess(nRet))
                {
                    break;
                }
            }

            return nRet;
        }

        /// <summary>
        /// IP設定値を変更する
        /// </summary>
        /// <param name="nDetectTime">探索時間(単位:msec)</param>
        /// <param name="pDelegateCallbackChangeIpFunc">コールバック関数</param>
        /// <returns>処理結果</returns>
        public int StartChangeIPAddress(int nDetectTime, DelegateCallbackChangeIpFunc pDelegateCallbackChangeIpFunc)
        {
            // キャンセル指示フラグ
            this.m_bCancel = false;
            // The callback is stored before the thread starts, so CallbackResultChangeIP can reach
            // it from the worker as soon as it runs.
            this.m_pCallbackChangeIpFunc = pDelegateCallbackChangeIpFunc;

            try
            {
                this.m_nDetectTime = nDetectTime;

                // IPアドレス、強制工場出荷の送信スレッド開始
                Thread threadSendIp = new Thread(this.ChangeIpRequestThread);
                this.m_pSendIpChangeThread = threadSendIp;
                // The thread receives this instance as its parameter; it is kept in
                // m_pSendIpChangeThread, and the search time is read from m_nDetectTime.
                threadSendIp.Start(this);

                return 200;
            }
            catch (Exception ex)
            {
                // The exception text is kept in LastOsErrorText for the caller, and 2001 is
                // returned.
                this.LastOsErrorText = ex.Message;
                return 2001;
            }
        }

        /// <summary>
        /// 接続性確認のパケット送信
        /// </summary>
        /// <returns>処理結果</returns>
        public override int Hello()
        {
            // 送信中なら送信しない
            if ((int)TaskStatus.TaskStateChangeIPAddress == this.TaskState) // 送信中
            {
                // While the task state is the change-IP state, no lookup is sent and 200 is
                // returned as if the hello succeeded.
                return 200;
            }
            // アドレス解決ルーチンへの送信
            return this.SendLookup((int)BootpPort.IPCONF_PORT_CLI);
        }

        // パケットからMACアドレスの領域ポインタ取得
        public unsafe static byte* GetMacAddrBytes(byte* pPacketBuf)
        {
            // Returns a pointer into the same buffer, not a copy; the MAC address starts at byte
            // offset 6 of the packet header.
            if (null == pPacketBuf)
            {
                return null;
            }
            return pPacketBuf + 6;
        }
        /// <summary>
        /// Same offset-6 pointer as above, taken from the buffer held by a received-packet object;
        /// returns null if either the object or its buffer is null.
        /// </summary>
        public unsafe static byte* GetMacAddrBytes(TempRecvPacket tmpRecvPacket)
        {
            if (null == tmpRecvPacket)
            {
                return null;
            }
            byte* byPacketBuf = tmpRecvPacket.byPacketBuf;
            if (null == byPacketBuf)
            {
                return null;
            }
            return byPacketBuf + 6;
        }

        /// <summary>
        /// 装置検索のパケット送信
        /// </summary>
        /// <returns>処理コード</returns>
        protected int SendLookup()
        {
            return this.SendLookup((int)BootpPort.IPCONF_PORT_CLI);
        }

        /// <summary>
        /// IPアドレス変更のパケット送信
        /// </summary>
        /// <param name="newIpAddr">新IPアドレス</param>
        /// <param name="portNo">送信先ポート</param>
        /// <returns></returns>
        protected unsafe int SendSetup(InfoIpAddr newIpAddr, int portNo)
        {
            // Forwards to the four-argument overload, passing 0 for both trailing arguments.
            return SendSetup(newIpAddr, portNo, 0, 0);
        }

        /// <summary>
        /// サーバー通知パケットのACKを送信する
        /// </summary>
        /// <param name="macAddress">送信先MACアドレス</param>
        /// <param name="portNo">送信先ポートNo(装置用)</param>
        /// <returns>処理コード</returns>
        protected int SendAckServer(byte[] macAddress, int portNo)
        {
            return SendAckServer(macAddress, portNo, CameraTypes.iPro);
        }

        /// <summary>
        /// 交換用データブロックを取得する
        /// </summary>
        /// <param name="pMacAddr">カメラ装置のMACアドレス</param>
        /// <param name="dataBlock">受信バイナリ</param>
        /// <returns>処理結果</returns>
        protected bool GetDataBlock(byte[] pMacAddr, ref DataBlock dataBlock)
        {
            // データブレークとコードブロックにアクセスするのでロック
            DataLock(true);

            // Data blocks are keyed by the same MAC string form that AddDataBlock uses, so a
            // lookup only hits after that packet's block has been added.
            string strMac = ConvertMAC.ToString(pMacAddr);

            // 指定したMACアドレスのデータブレークの存在確認
            if (false == m_pDataBlockTable.ContainsKey(strMac))
            {
                // The lock is released on both return paths; when the MAC is missing, dataBlock
                // keeps whatever the caller passed in.
                DataLock(false);
                return false;
            }

            // 指定したMACアドレスのデータブロックを取得
            dataBlock = (DataBlock)m_pDataBlockTable[strMac];
            DataLock(false);
            return true;
        }

        /// <summary>
        /// 交換用コードブロックを取得する
        /// </summary>
        /// <param name="nCodeBlockType">コードブロック種別</param>
        /// <param name="pstPacketCodeBlock">コードブロック配列ポインタ</param>
        /// <param name="ppstPacketCodeBlockOne">見つかったコードブロック ポインタ参照アドレス</param>
        /// <returns>処理結果</returns>
        protected unsafe static bool GetPacketCodeBlockOne(int nCodeBlockType, TagBootpCameraPacketCodeBlock* pstPacketCodeBlock, ushort wCodeBlockLen, TagBootpCameraPacketCodeBlock** ppstPacketCodeBlockOne)
        {
           // Walks a packed list of code blocks, each made of a 2-byte type, a 2-byte data length
           // and then the data, with the type and length in network byte order. For example, with
           // wCodeBlockLen 12, a block of type 5 and length 2 fills offsets 0 to 6. The next block
           // sits at offset 6; if it has type 7 and length 2 it ends at 12, which is not past 12,
           // so it is returned.
           TagBootpCameraPacketCodeBlock* pBlock = pstPacketCodeBlock;
            uint nEnd = wCodeBlockLen;
            uint nOffset = 0;

            if (null == pstPacketCodeBlock)
            {
                return false;
            }

            // The loop runs only while a full 4-byte header fits inside the given length, so a
            // trailing fragment of fewer than 4 bytes is never read.
            while (nOffset + 4 <= nEnd)
            {
                pBlock = (TagBootpCameraPacketCodeBlock*)((byte*)pstPacketCodeBlock + nOffset);
                uint nDataLen = Module1.htons(((ushort*)pBlock)[1]);

                if (nCodeBlockType == Module1.htons(pBlock->wType))
                {
                    // A block whose type matches but whose data would run past the end is rejected
                    // rather than returned.
                    if (nOffset + 4 + nDataLen > nEnd)
                    {
                        return false;
                    }
                    *ppstPacketCodeBlockOne = pBlock;
                    return true;
                }
                // 次のコードブロックへ (種別 + サイズ + データ)
                nOffset += nDataLen + 4;
            }

            return false;
        }

        /// <summary>
        /// 受信パケットからMACアドレスを取得
        /// </summary>
        /// <param name="pReceiveBuffer">受信パケット</param>
        /// <param name="receiveBufferLength">受信パケットの長さ</param>
        /// <param name="deviceMacAddress">受信パケットから取り出したMACアドレス</param>
        /// <returns>処理結果</returns>
        protected unsafe override bool GetMacAddressInReceivePacket(byte* pReceiveBuffer, int receiveBufferLength,
            ref byte[] deviceMacAddress)
        {
            // 受信パケットでなければ、ここまで
            if (false == IsValidReceivePacket(pReceiveBuffer, receiveBufferLength))
            {
                // Only packets accepted by IsValidReceivePacket yield a MAC; otherwise
                // deviceMacAddress is left unchanged.
                return false;
            }

            // 受信パケットでMACアドレスを取得する
            deviceMacAddress = ProtocolCommon.ConvertMacByte2Arry(pReceiveBuffer + 6);

            return true;
        }

        /// <summary>
        /// Returns true, meaning change-IP handling is finished for this MAC, in four cases: there
        /// is no shared collection, the MAC is not queued, its entry is null, or its state is 19,
        /// 20 or 21. It returns false while the entry is in any other state, such as 18, and also
        /// after an exception is logged.
        /// </summary>
        protected override bool IsTerminatedChangeIP(byte[] deviceMacAddress)
        {
            ChangeIpInfo cahngeProcInfo = null;

            // m_pChangeIpInfoCollectionを参照しないならIP変更処理を完了させる
            if (ProtocolBootP.m_pChangeIpInfoCollection == null)
            {
                return true;
            }
            try
            {
                string deviceMac = ConvertMAC.ToString(deviceMacAddress);

                //----------------------------
                // 新IP情報を探す
                System.Threading.Monitor.Enter(ProtocolBootP.m_pChangeIpInfoCollection); 
                {
                    if (false == ProtocolBootP.m_pChangeIpInfoCollection.ContainsKey(deviceMac))
                    {
                        return true;
                    }
                    cahngeProcInfo = (ChangeIpInfo)ProtocolBootP.m_pChangeIpInfoCollection[deviceMac];
                    if (null == cahngeProcInfo)
                    {
                        return true;
                    }
                }

                if (19 == cahngeProcInfo.BootpIpChangeState ||
                    20 == cahngeProcInfo.BootpIpChangeState ||
                    21 == cahngeProcInfo.BootpIpChangeState)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.AppLog.Write(ex.ToString());
            }
            finally
            {
                System.Threading.Monitor.Exit(ProtocolBootP.m_pChangeIpInfoCollection);
            }

            return false;
        }

        /// <summary>
        /// 交換用データブロックを破棄する
        /// </summary>
        protected void ClearDataBlock()
        {
            // 全てのデータブロックを削除する
            m_pDataBlockTable.Clear();
        }

        /// <summary>
        /// 交換用コードブロックを破棄する
        /// </summary>
        protected void ClearCodeBlock()
        {
            // 全てのコードブロックを削除する
            m_pCodeBlockTable.Clear();
        }

        /// <summary>
        /// 交換用データブロックを追加する
        /// </summary>
        /// <param name="pTempRecvPacket">受信したパケット情報を保持するクラス</param>
        /// <param name="operationCode">オペレーションコード</param>
        protected unsafe void AddDataBlock(TempRecvPacket pTempRecvPacket, ushort operationCode)
        {
            // データブレークとコードブロックにアクセスするのでロック
            DataLock(true);

            string strMac;
            // The MAC is taken from byte offset 6 of the received header, matching
            // GetMacAddrBytes.
            TagBootpCameraPacketHeader* pstPacket = (TagBootpCameraPacketHeader*)pTempRecvPacket.byPacketBuf;
            strMac = ConvertMAC.ToString(((byte*)pstPacket) + 6);

            // 指定したMACアドレスのデータブレークの存在確認
            if (false == m_pDataBlockTable.ContainsKey(strMac))
            {
                // 指定したMACアドレスのデータブロックが無ければ、新規にデータブロック作成、データブレークを追加
                DataBlock pDataBlock = new DataBlock(Module1.ntohs(pstPacket->wCmd));
                // Only the first packet seen for a MAC creates its block, storing that packet's
                // command converted to host byte order; later packets for the same MAC do not
                // replace it.
                m_pDataBlockTable.Add(strMac, pDataBlock);
            }

            DataLock(false);
        }
 
        /// <summary>
        /// Adds every byte in [pbyStart, pbyEnd) into a 16-bit sum that wraps past 0xFFFF, then
        /// adds 1. For example, the bytes 0x01, 0x02 and 0xFF sum to 0x102, giving 0x103; an empty
        /// range gives 1.
        /// </summary>
        protected unsafe static void SetPacketCheckSum(byte* pbyStart, byte* pbyEnd, ushort* pwSum)
        {
            // チェックサム保存変数を初期化
            *pwSum = 0;
            if (pbyStart < pbyEnd)
            {
                do
                {
                    *pwSum = (ushort)(*pbyStart + *pwSum);
                    pbyStart++;
                }
                while (pbyStart < pbyEnd);
            }

            // チェックサム計算
            *pwSum = (ushort)(*pwSum + 1);
        }

        /// <summary>
        /// 装置情報追加（探索用）
        /// </summary>
        /// <param name="pMacAddr">MACアドレス</param>
        /// <param name="pCodeBlocks">コードブロックリスト</param>
        /// <param name="nIntegrateModel">装置モデル総合コード</param>
        protected unsafe void AddDetectDeviceInfo(byte* pMacAddr, ArrayList pCodeBlocks, int nIntegrateModel)
        {
            // A null block list does nothing. Otherwise the device info is built and registered
            // under DataLock, and the model code is set before analysis runs.
            if (null != pCodeBlocks)
            {
                // 取得したブロック情報が無い場合はここまで
                DataLock(true);
                DetectedDeviceInfoCamera pDeviceInfo = new DetectedDeviceInfoCamera();
                pDeviceInfo.IntegrateModel = nIntegrateModel;
                // 装置検索データ情報の編集（失敗したらここまで）
                if (true == pDeviceInfo.AnalyzeDeviceInfo(pMacAddr, pCodeBlocks))
                {
                    // すでにその装置情報が登録されている場合はここまで
                    string strMac = ConvertMAC.ToString(pMacAddr);
                    // The first registration for a MAC wins, and later detections of the same
                    // camera are dropped. The log line is still written when logging is enabled.
                    if (m_pDeviceInfoCollection.ContainsKey(strMac) == false)
                    {
                        // 装置情報を登録する
                        m_pDeviceInfoCollection.Add(strMac, pDeviceInfo);
                    }

                    if (true == Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.EnableLog)
                    {
                        Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.AppLog.Write("Detect cam mac.=" + strMac);
                    }
                }
                DataLock(false);
            }
        }

        /// <summary>
        /// 装置情報追加（探索用）
        /// </summary>
        /// <param name="pMacAddr">MACアドレス</param>
        /// <param name="pCodeBlocks">コードブロックリスト</param>
        protected unsafe void AddDetectDeviceInfo(byte* pMacAddr, ArrayList pCodeBlocks)
        {
            // Same as the overload above, except IntegrateModel keeps the value
            // DetectedDeviceInfoCamera gives it by default.
            if (null != pCodeBlocks)
            {
                // 取得したブロック情報が無い場合はここまで
                DataLock(true);
                DetectedDeviceInfoCamera pDeviceInfo = new DetectedDeviceInfoCamera();
                // 装置検索データ情報の編集（失敗したらここまで）
                if (true == pDeviceInfo.AnalyzeDeviceInfo(pMacAddr, pCodeBlocks))
                {
                    // すでにその装置情報が登録されている場合はここまで
                    string strMac = ConvertMAC.ToString(pMacAddr);
                    if (m_pDeviceInfoCollection.ContainsKey(strMac) == false)
                    {
                        // 装置情報を登録する
                        m_pDeviceInfoCollection.Add(strMac, pDeviceInfo);
                    }

                    if (true == Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.EnableLog)
                    {
                        Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.AppLog.Write("Detect cam mac.=" + strMac);
                    }
                }
                DataLock(false);
            }
        }

        /// <summary>
        /// Reports a change-IP result for one MAC to the delegate stored by StartChangeIPAddress;
        /// nothing happens if no delegate was given.
        /// </summary>
        private void CallbackResultChangeIP(int nRet, byte[] pMacAddr)
        {
            if (null != m_pCallbackChangeIpFunc)
            {
                m_pCallbackChangeIpFunc(nRet, pMacAddr);
            }
        }

        /// <summary>
        /// ネットワーク経由でだと処理時間のかかるリブート完了確認を
        /// 事前に検出した情報から行うためのコールバック
        /// </summary>
        /// <param name="deviceType">装置種別</param>
        /// <param name="detectedDeviceInfo">検出した装置情報</param>
        private void CallbackRealtimeDetectDeviceForCheckRebootAfterChangeIPAddress(SystemAdmin.eSaDeviceKinds deviceType, object detectedDeviceInfo)
        {
            // Only camera detections are collected, and only while the reboot-check list exists.
            // The list is locked on itself, so readers must lock the same object.
            if (SystemAdmin.eSaDeviceKinds.SA_DEVICE_CAMERA == deviceType &&
                null != m_detectCameraForCheckRebootAfterChangeIPAddress)
            {
                try
                {
                    System.Threading.Monitor.Enter(m_detectCameraForCheckRebootAfterChangeIPAddress);

                    // A detectedDeviceInfo that is not a DetectedDeviceInfoCamera throws on the
                    // cast; the exception is logged and the lock is still released in finally.
                    m_detectCameraForCheckRebootAfterChangeIPAddress.Add(
                        (DetectedDeviceInfoCamera)detectedDeviceInfo);
                }
                catch (Exception ex)
                {
                    Lorvolin.Bus.AdminConsole.AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                }
                finally
                {
                    System.Threading.Monitor.Exit(m_detectCameraForCheckRebootAfterChangeIPAddress);
                }
            }
        }
        /// <summary>
        /// リソースを破棄する
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Both branches forward the same disposing flag to the base class, which does the
            // actual release.
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
        #endregion
    }

    /// <summary>
    /// 交換内部ブロッククラス
    /// </summary>
	public class DataBlock
    {
        // OPｺｰﾄﾞ
        private ushort m_wOpCode;
				
        /// <summary>
        /// データブロック初期化
        /// </summary>
        public DataBlock( ushort wOP )
        {
            // Holds the operation code in host byte order, as AddDataBlock converts it with ntohs
            // before constructing this.
            m_wOpCode = wOP;
        }

        /// <summary>
        /// オペレーションコードを取得する
        /// </summary>
        /// <returns>オペレーションコード</returns>
        public ushort OpCode
        {
            get
            {
                return m_wOpCode;
            }            
        }
    }
    
    /// <summary>
    /// Wraps a pointer to one code block laid out as a 2-byte code, a 2-byte size and the data. The
    /// pointer is owned by this object and freed with Module1.delete either by Dispose or by the
    /// finalizer.
    /// </summary>
    class CodeBlock : IDisposable
    {
        // Private変数
        private unsafe TagBootpCameraPacketCodeBlock* m_pCodeBlock;
        private ushort m_wCodeBlockLen;
		
        // Public変数

        /// <summary>
        /// コードブロックの「コード」を取得します
        /// </summary>
        public unsafe int Code
        {
            get
            {
                // Reads the first two bytes as stored in the buffer, with no byte-order
                // conversion, unlike GetPacketCodeBlockOne, which converts the type with htons.
                return *(ushort*)m_pCodeBlock;
            }
        }

        /// <summary>
        /// コードブロックバッファポインタを取得します
        /// </summary>
        public unsafe TagBootpCameraPacketCodeBlock* CodeBlockBuffer
        {
            get
            {
                return m_pCodeBlock;
            }
        }

        /// <summary>
        /// コードブロックバッファ長を取得します
        /// </summary>
        public ushort CodeBlockBufferLengh
        {
            get
            {
                return m_wCodeBlockLen;
            }
        }

        /// <summary>
        /// コードブロックの「データ」を取得します
        /// </summary>
        public unsafe byte* Data
        {
            get
            {
                // The data begins right after the 4-byte code and size header.
                return (byte*)m_pCodeBlock + 4;
            }
        }

        /// <summary>
        /// コードブロックの「サイズ」を取得します
        /// </summary>
        public unsafe ushort DataLen
        {
            get
            {
                // The size is read from bytes 2 and 3 as stored, again without byte-order
                // conversion.
                return *(ushort*)((byte*)m_pCodeBlock + 2);
            }
        }
		
        /// <summary>
        /// CodeBlock インスタンスを取得します
        /// </summary>
        /// <param name="pBlock">コードブロックのポインタ</param>
        /// <param name="len">コードブロックの全長</param>
        public unsafe CodeBlock(TagBootpCameraPacketCodeBlock* pBlock, ushort len)
        {
            m_pCodeBlock = pBlock;
            m_wCodeBlockLen = len;
        }

        /// <summary>
        /// 生成
        /// </summary>
        public unsafe CodeBlock()
        {
            // With a null pointer, neither Dispose nor the finalizer has anything to free.
            m_pCodeBlock = null;
        }				

        /// <summary>
        /// 破棄
        /// </summary>
        ~CodeBlock()
        {
            unsafe
            {
                // Frees the block if Dispose has not already done so; Dispose nulls the pointer
                // and suppresses finalization, so the memory is released only once.
                if( null != m_pCodeBlock )
                {
                    Module1.delete( m_pCodeBlock );
                }
                
                m_pCodeBlock = null;
            }
        }

        /// <summary>
        /// 破棄
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            // Only an explicit Dispose frees the memory here; Dispose(false) leaves the release to
            // the finalizer.
            if( true == disposing)
            {
                if (null != m_pCodeBlock)
                {
                    Module1.delete(m_pCodeBlock);
                }

                m_pCodeBlock = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from calling Module1.delete a second
            // time on memory this call already freed.
            GC.SuppressFinalize(this);
        }
    }
}
