/*
 * Implements the camera IP-setup exchange over UDP. A lookup sent to the broadcast address
 * collects replies into the detected-device collection. An IP change sends a setup packet to one
 * MAC, waits for its setup reply, waits for a server notice at the new address and answers with an
 * ACK. Both flows open the shared socket only if none exists and close it only if they opened it.
 * TakeReceivePackets removes validated packets of the wanted commands from a shared receive list,
 * and each outgoing packet gets its header, sequence number and checksum in SendPacket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class BootpCamera
    {
        /// <summary>
        /// コマンド (TagBootpCameraPacketHeader.wCmd)
        /// </summary>
        internal enum Commands : ushort
        {
            /// <summary>
            /// IsValidReceivePacket accepts only LookupReply, Server and PcSetupReply as incoming;
            /// Lookup, PcSetup and AckServer are what this class sends.
            /// </summary>
            Lookup = 0x0001,            // 装置検索 (PC)
            LookupReply = 0x0002,       // 装置検索応答 (カメラ)
            PcSetup = 0x0003,           // IPアドレス設定 (PC)
            PcSetupReply = 0x0004,      // IPアドレス設定応答 (カメラ)
            Server = 0x0005,            // 再起動後のサーバー通知 (カメラ)
            AckServer = 0x0006,         // サーバー通知のACK (PC)
        }

        /// <summary>
        /// 装置検索（カメラ専用）
        /// 呼び出したスレッドで検索し、見つかった装置を返す
        /// </summary>
        /// <param name="nicNo">使用するNIC番号</param>
        /// <param name="detectTime">探索時間(単位:msec)</param>
        /// <param name="cameraInfos">見つかった装置</param>
        /// <param name="pCallbackProgress">コールバック関数(進捗状況通知)</param>
        /// <returns>処理結果</returns>
        public int DetectDevices(int nicNo, int detectTime, ref DetectedDeviceInfoCamera[] cameraInfos, DelegateCallbackDetectDeviceProgress pCallbackProgress)
        {
            // Clearing the cancel flag and previous results makes each call start empty; if
            // Initialize fails, 2041 is returned before any socket work and cameraInfos is left
            // unchanged.
            this.m_bCancel = false;
            this.m_pDeviceInfoCollection.Clear();
            if (false == DetectedDeviceInfoCamera.Initialize())
            {
                return 2041;
            }
            // No completion callback or user parameter is passed, and the search runs directly on
            // the calling thread, so this call blocks until the search loop ends.
            this.m_pDetectDeviceThreadParm = new DetectDeviceThreadParm(nicNo, detectTime, null, pCallbackProgress, null);
            DetectDeviceThread(this.m_pDetectDeviceThreadParm);
            // The result comes from m_nRet, which DetectDeviceThread sets before returning; the
            // array is a snapshot and is empty if nothing answered.
            cameraInfos = GetDetectedDevices();
            return this.m_nRet;
        }

        // 検出した装置の配列
        private DetectedDeviceInfoCamera[] GetDetectedDevices()
        {
            // Sizing and copying happen in one DataLock section, so both see the same collection
            // state.
            DataLock(true);
            DetectedDeviceInfoCamera[] cameraInfos = new DetectedDeviceInfoCamera[m_pDeviceInfoCollection.Count];
            m_pDeviceInfoCollection.Values.CopyTo(cameraInfos, 0);
            DataLock(false);
            return cameraInfos;
        }

        /// <summary>
        /// 装置検索スレッド: LOOKUPを1回送信し、探索時間の間LOOKUP応答を集める
        /// </summary>
        /// <param name="threadParm">DetectDeviceThreadParm</param>
        private unsafe void DetectDeviceThread(object threadParm)
        {
            DetectDeviceThreadParm parm = (DetectDeviceThreadParm)threadParm;
            // TaskState marks the search as running until it is reset to idle at the end, whatever
            // the result.
            this.TaskState = (int)TaskStatus.TaskStateDetectDevices;
            bool bOpened = false;
            // bOpened records whether this call created the socket, so it is closed below only in
            // that case.
            int nRet = OpenSocket(parm.NicNo, ref bOpened);
            if (200 == nRet)
            {
                // Data blocks from earlier exchanges are cleared before the single LOOKUP is sent.
                ClearDataBlock();
                nRet = SendLookup((int)BootpPort.IPCONF_PORT_CLI);
            }
            // The clock starts after the send; with a detect time of 3000, the loop polls until
            // 3000 ms have passed, a cancel is requested or a step fails.
            DateTime dtStart = DateTime.Now;
            int nNoticeTime = (int)NoticeInterval.DetectDevices;
            while (200 == nRet && !m_bCancel && parm.DetectTime > (int)(DateTime.Now - dtStart).TotalMilliseconds)
            {
                // Reply packets are removed from the shared receive list, so each one is handled
                // once; packets with other commands stay in the list.
                foreach (byte[] pPacket in TakeReceivePackets(this, (ushort)Commands.LookupReply))
                {
                    // Pinning keeps pPacketBuf valid for the TempRecvPacket and the header
                    // pointer, neither of which may be used after this block.
                    fixed (byte* pPacketBuf = pPacket)
                    {
                        TagBootpCameraPacketHeader* pstPacket = (TagBootpCameraPacketHeader*)pPacketBuf;
                        AddDataBlock(new TempRecvPacket(pPacketBuf), Module1.ntohs(pstPacket->wCmd));
                        ushort wOperationCode = 0;
                        ArrayList pCodeBlocks = null;
                        // The copied blocks live in unmanaged memory and are disposed at the end
                        // of this iteration, after AddDetectDeviceInfo has read them.
                        DetectedDeviceInfoCamera.CreateCodeBlock(pPacketBuf, ref wOperationCode, ref pCodeBlocks);
                        TagBootpCameraPacketCodeBlock* pModelCode = null;
                        int nIntegrateModel = 0;
                        // pstPacket + 1 advances past the 14-byte header to the raw code blocks,
                        // whose total length is converted from network order.
                        if (GetPacketCodeBlockOne((int)DetectedDeviceInfoCamera.CodeBlockType.MODEL_CODE, (TagBootpCameraPacketCodeBlock*)(pstPacket + 1),
                                                  Module1.ntohs(pstPacket->wCodeBlockLen), &pModelCode))
                        {
                            // Skips the 4-byte block head and takes the first data byte as the
                            // model code.
                            nIntegrateModel = *((byte*)pModelCode + 4);
                        }
                        AddDetectDeviceInfo(GetMacAddrBytes(pPacketBuf), pCodeBlocks, nIntegrateModel);
                        foreach (CodeBlock codeBlock in pCodeBlocks)
                        {
                            codeBlock.Dispose();
                        }
                    }
                }
                // Progress is reported at most once per pass, when the elapsed time reaches the
                // next mark, and the mark advances one interval each time. For example, a detect
                // time of 3000 and an elapsed time of 1520 give 1520*100/3000 = 50 percent.
                // Math.Max guards a zero detect time and Math.Min caps the value at 100.
                int nElapsed = (int)(DateTime.Now - dtStart).TotalMilliseconds;
                if (nElapsed >= nNoticeTime)
                {
                    nNoticeTime += (int)NoticeInterval.DetectDevices;
                    NoticeProgress(parm, Math.Min(100, nElapsed * 100 / Math.Max(1, parm.DetectTime)));
                }
                Thread.Sleep(50);
            }
            // The final 100 percent is reported only when the search succeeded.
            if (200 == nRet)
            {
                NoticeProgress(parm, 100);
            }
            if (bOpened)
            {
                TermProtocol();
            }
            // m_nRet holds the outcome for DetectDevices to return.
            this.m_nRet = nRet;
            this.TaskState = (int)TaskStatus.TaskStateIdle;
            // When a completion callback is set, it receives the result and a fresh snapshot;
            // DetectDevices passes none.
            if (null != parm.CallbackDetectDeviceFunc)
            {
                parm.CallbackDetectDeviceFunc(nRet, GetDetectedDevices(), parm.Param);
            }
        }

        private static void NoticeProgress(DetectDeviceThreadParm parm, int nPercent)
        {
            if (null != parm.CallbackDetectDeviceProgressFunc)
            {
                parm.CallbackDetectDeviceProgressFunc(nPercent);
            }
        }

        // ソケットがなければ開く (開いた場合 bOpened = true)
        private int OpenSocket(int nicNo, ref bool bOpened)
        {
            // When a socket already exists, 200 is returned, nicNo is ignored and bOpened stays
            // false; the check and the open happen between LockBootP and UnlockBootP.
            int nRet = 200;
            LockBootP();
            if (null == m_pSocket)
            {
                NicNo = nicNo;
                // Binds a UDP datagram socket on IPCONF_PORT_SRV; bOpened becomes true only if
                // this succeeds.
                nRet = InitProtocol((int)SocketType.Dgram, (int)ProtocolType.Udp, (int)BootpPort.IPCONF_PORT_SRV, 1536);
                bOpened = (200 == nRet);
            }
            UnlockBootP();
            return nRet;
        }

        /// <summary>
        /// 受信パケットリストから、カメラが送る有効なパケットのうち指定コマンドのものを取り出す
        /// </summary>
        internal static unsafe List<byte[]> TakeReceivePackets(BootpCamera camera, params ushort[] wCommands)
        {
            List<byte[]> packets = new List<byte[]>();
            RecvDataLock(true);
            // The index advances only when a packet stays, because RemoveAt shifts the next packet
            // into the same index.
            for (int i = 0; i < m_RecvPacketList.Count; )
            {
                byte[] pPacket = m_RecvPacketList[i];
                fixed (byte* pPacketBuf = pPacket)
                {
                    // Validation also passes PcSetupReply, but the command filter then keeps only
                    // the commands asked for; fixed on an empty array yields a null pointer, which
                    // the null check skips.
                    if (null != pPacketBuf && camera.IsValidReceivePacket(pPacketBuf, pPacket.Length, true)
                        && 0 <= Array.IndexOf(wCommands, Module1.ntohs(((TagBootpCameraPacketHeader*)pPacketBuf)->wCmd)))
                    {
                        packets.Add(pPacket);
                        m_RecvPacketList.RemoveAt(i);
                        continue;
                    }
                }
                i++;
            }
            RecvDataLock(false);
            return packets;
        }

        /// <summary>
        /// IPアドレス変更スレッド: 受付中(18)の要求を順に処理する
        /// </summary>
        /// <param name="threadParm">this</param>
        private unsafe void ChangeIpRequestThread(object threadParm)
        {
            this.TaskState = (int)TaskStatus.TaskStateChangeIPAddress;
            bool bOpened = false;
            // The socket result is kept; if opening fails, each request is still walked and gets
            // that code as its result.
            int nRet = OpenSocket(this.NicNo, ref bOpened);

            List<ChangeIpInfo> requests = new List<ChangeIpInfo>();
            // Requests in state 18 are copied while holding the collection's monitor and are
            // handled after it is released, so the long waits below do not hold it.
            Monitor.Enter(m_pChangeIpInfoCollection);
            foreach (ChangeIpInfo info in m_pChangeIpInfoCollection.Values)
            {
                if (18 == info.BootpIpChangeState)
                {
                    requests.Add(info);
                }
            }
            Monitor.Exit(m_pChangeIpInfoCollection);

            foreach (ChangeIpInfo info in requests)
            {
                BootpInfoDevice newIpAddr = info.IpAddr;
                info.ReqStartDateTime = DateTime.Now;
                // A result of 200 sets state 19, PermitNone sets 20, and any other code sets 21.
                int nResult = (200 == nRet) ? ChangeIpAddress(newIpAddr) : nRet;
                if (200 == nResult)
                {
                    info.BootpIpChangeState = 19;
                }
                else if ((int)eErrorCode.PermitNone == nResult)
                {
                    info.BootpIpChangeState = 20;
                }
                else
                {
                    info.BootpIpChangeState = 21;
                }
                // Each request is reported through CallbackResultChangeIP with the MAC address
                // from its new settings.
                CallbackResultChangeIP(nResult, newIpAddr.MacAddr);
            }

            // Closes the socket only if this thread opened it.
            if (bOpened)
            {
                TermProtocol();
            }
            this.TaskState = (int)TaskStatus.TaskStateIdle;
        }

        /// <summary>
        /// 1台のIPアドレスを変更する: PCSETUPを送り、応答(RESULT)を待ち、受け付けられたら新しい
        /// アドレスでのSERVER通知を待ってACK SERVERを返す
        /// </summary>
        /// <returns>200:変更完了 2007:拒否された 2005:応答なし (21):中止</returns>
        private unsafe int ChangeIpAddress(BootpInfoDevice newIpAddr)
        {
            byte[] pMacAddr = newIpAddr.MacAddr;
            // A send failure is returned as is, before any wait.
            int nRet = SendSetup(newIpAddr, (int)BootpPort.IPCONF_PORT_CLI);
            if (200 != nRet)
            {
                return nRet;
            }

            // PCSETUP応答を待つ
            DetectedDeviceInfoCamera reply = WaitBootpPacket(pMacAddr, Commands.PcSetupReply, -1, m_nDetectTime);
            if (null == reply)
            {
                // Cancel is reported in place of timeout whenever the flag is set.
                return m_bCancel ? (int)eErrorCode.Cancel : (int)eErrorCode.Timeout;
            }
            // The camera's RESULT value is copied to the request, and any nonzero value ends the
            // change with PermitNone.
            newIpAddr.ResultChangeIPAddress = reply.ResultChangeIPAddress;
            if (0 != reply.ResultChangeIPAddress)
            {
                return (int)eErrorCode.PermitNone;
            }

            // 新しいアドレスでのSERVER通知を待つ
            DetectedDeviceInfoCamera server = null;
            // While realtime detection runs, the server notice is searched for among the cameras
            // its callback collects rather than through WaitBootpPacket; the callback is removed
            // and the list dropped afterwards, even on timeout.
            if (IsRealtimeDeviceDetecting)
            {
                m_detectCameraForCheckRebootAfterChangeIPAddress = new List<DetectedDeviceInfoCamera>();
                AddCallbackRealtimeDetectDevice(CallbackRealtimeDetectDeviceForCheckRebootAfterChangeIPAddress);
                DateTime dtStart = DateTime.Now;
                // Stops when a match is found, on cancel, or after IPChangeTimeout.TimeoutCamera
                // ms.
                while (null == server && !m_bCancel && (int)IPChangeTimeout.TimeoutCamera > (int)(DateTime.Now - dtStart).TotalMilliseconds)
                {
                    Monitor.Enter(m_detectCameraForCheckRebootAfterChangeIPAddress);
                    // Searched while holding the list's monitor; a match needs the Server command,
                    // the same MAC and the new address.
                    server = m_detectCameraForCheckRebootAfterChangeIPAddress.Find(cam => (ushort)Commands.Server == cam.OperationCode
                                 && IsMatchMacAddr(pMacAddr, cam.MacAddr) && newIpAddr.IpAddr == cam.IpAddr);
                    Monitor.Exit(m_detectCameraForCheckRebootAfterChangeIPAddress);
                    Thread.Sleep(50);
                }
                RemoveCallbackRealtimeDetectDevice(CallbackRealtimeDetectDeviceForCheckRebootAfterChangeIPAddress);
                m_detectCameraForCheckRebootAfterChangeIPAddress = null;
            }
            else
            {
                // Without realtime detection, waits for a Server packet from this MAC whose
                // address equals the new one.
                server = WaitBootpPacket(pMacAddr, Commands.Server, newIpAddr.IpAddr, (int)IPChangeTimeout.TimeoutCamera);
            }
            if (null == server)
            {
                return m_bCancel ? (int)eErrorCode.Cancel : (int)eErrorCode.Timeout;
            }
            // The ACK is sent only after the notice at the new address has arrived, and its send
            // result becomes the method's result.
            return SendAckServer(pMacAddr, (int)BootpPort.IPCONF_PORT_CLI);
        }

        /// <summary>
        /// 指定MACアドレスの装置から、指定コマンドのパケット(nIpAddrが-1以外ならそのアドレスのもの)を待つ
        /// </summary>
        private unsafe DetectedDeviceInfoCamera WaitBootpPacket(byte[] pMacAddr, Commands wCmd, int nIpAddr, int nWaitTime)
        {
            // The timeout counts from entry, and a cancel ends the wait early with null.
            DateTime dtStart = DateTime.Now;
            while (!m_bCancel && nWaitTime > (int)(DateTime.Now - dtStart).TotalMilliseconds)
            {
                byte* pPacketBuf = null;
                int nPacketLen = 0;
                // A non-matching packet is passed over and the loop retries at once; the 50 ms
                // sleep happens only when GetFirstBootpPacket finds nothing.
                if (GetFirstBootpPacket(pMacAddr, &pPacketBuf, &nPacketLen))
                {
                    DetectedDeviceInfoCamera info = new DetectedDeviceInfoCamera(GetMacAddrBytes(pPacketBuf), pPacketBuf);
                    // An nIpAddr of -1 accepts any address; otherwise the packet's IP must equal
                    // it.
                    if ((ushort)wCmd == info.OperationCode && (-1 == nIpAddr || nIpAddr == info.IpAddr))
                    {
                        return info;
                    }
                    continue;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// 装置検索のパケット送信 (全装置宛て)
        /// </summary>
        /// <param name="portNo">送信先ポート</param>
        /// <returns>処理コード</returns>
        protected int SendLookup(int portNo)
        {
            // All-0xFF destination MAC and no code blocks, so the packet is the bare 14-byte
            // header.
            return SendPacket(Commands.Lookup, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, new byte[0], portNo);
        }

        /// <summary>
        /// IPアドレス変更のパケット送信
        /// </summary>
        /// <param name="newIpAddr">新IPアドレス(宛先MACアドレスを含む)</param>
        /// <param name="portNo">送信先ポート</param>
        /// <param name="nCameraType">カメラ種別(CameraTypes) 送信回数を決める</param>
        /// <param name="nSendInterval">繰り返し送信する間隔(ミリ秒)</param>
        /// <returns>処理コード</returns>
        protected int SendSetup(InfoIpAddr newIpAddr, int portNo, int nCameraType, int nSendInterval)
        {
            // Blocks are added in the order IP, mask, gateway, HTTP port and DHCP; for example,
            // port 8080 adds 00 04 00 02 1F 90, and DHCP on adds 00 05 00 01 01.
            List<byte> codeBlocks = new List<byte>();
            AddCodeBlock(codeBlocks, DetectedDeviceInfoCamera.CodeBlockType.IPV4_ADDRESS, Network.IntIPv4AddrToByteArry(newIpAddr.IpAddr));
            AddCodeBlock(codeBlocks, DetectedDeviceInfoCamera.CodeBlockType.SUBNET_MASK, Network.IntIPv4AddrToByteArry(newIpAddr.SubnetIpAddr));
            AddCodeBlock(codeBlocks, DetectedDeviceInfoCamera.CodeBlockType.GATEWAY, Network.IntIPv4AddrToByteArry(newIpAddr.GatewayIpAddr));
            AddCodeBlock(codeBlocks, DetectedDeviceInfoCamera.CodeBlockType.HTTP_PORT, new byte[] { (byte)(newIpAddr.HttpPortNo >> 8), (byte)newIpAddr.HttpPortNo });
            AddCodeBlock(codeBlocks, DetectedDeviceInfoCamera.CodeBlockType.DHCP, new byte[] { (byte)(newIpAddr.EnableDhcp ? 1 : 0) });
            // The camera type sets how many times the same packet is sent: BB uses one count and
            // every other type uses the other.
            int nCount = (CameraTypes.BB == (CameraTypes)nCameraType) ? (int)MaxSizes.SendPCSetupPacketForBB : (int)MaxSizes.SendPCSetupPacketForiPRO;
            int nRet = 200;
            for (int i = 0; i < nCount && 200 == nRet; i++)
            {
                // Sleeps between sends but not before the first; the first failing send stops the
                // loop and its code is returned.
                if (0 < i)
                {
                    Thread.Sleep(nSendInterval);
                }
                // The code blocks are reused, while SendPacket gives each send a new sequence
                // number.
                nRet = SendPacket(Commands.PcSetup, newIpAddr.MacAddr, codeBlocks.ToArray(), portNo);
            }
            return nRet;
        }

        /// <summary>
        /// サーバー通知パケットのACKを送信する
        /// </summary>
        /// <param name="macAddress">送信先MACアドレス</param>
        /// <param name="portNo">送信先ポートNo(装置用)</param>
        /// <param name="cameraType">カメラ種別 送信回数を決める</param>
        /// <returns>処理コード</returns>
        private int SendAckServer(byte[] macAddress, int portNo, CameraTypes cameraType)
        {
            // Sends back to back with no delay; the count follows the camera type as in SendSetup,
            // and the first failure stops the loop.
            int nCount = (CameraTypes.BB == cameraType) ? (int)MaxSizes.SendACKServerPacketForBB : (int)MaxSizes.SendACKServerPacketForiPRO;
            int nRet = 200;
            for (int i = 0; i < nCount && 200 == nRet; i++)
            {
                nRet = SendPacket(Commands.AckServer, macAddress, new byte[0], portNo);
            }
            return nRet;
        }

        private static void AddCodeBlock(List<byte> codeBlocks, DetectedDeviceInfoCamera.CodeBlockType type, byte[] data)
        {
            // Type and length are written big-endian in two bytes each, and only the low 16 bits
            // of the data length are kept.
            codeBlocks.Add((byte)((int)type >> 8));
            codeBlocks.Add((byte)type);
            codeBlocks.Add((byte)(data.Length >> 8));
            codeBlocks.Add((byte)data.Length);
            codeBlocks.AddRange(data);
        }

        /// <summary>
        /// ヘッダを付けてSharedInstance.BroadcastAddressのportNoへ送信する
        /// </summary>
        private unsafe int SendPacket(Commands wCmd, byte[] pMacAddr, byte[] codeBlocks, int portNo)
        {
            // Reads the socket field once, so the null check and the send use the same object;
            // 2017 is returned both when there is no socket and when sending fails.
            System.Net.Sockets.Socket socket = m_pSocket;
            if (null == socket)
            {
                return 2017;
            }
            int nHeaderLen = sizeof(TagBootpCameraPacketHeader);
            // The code blocks are placed after the header before the header is filled in, because
            // the checksum is computed over them.
            byte[] pPacket = new byte[nHeaderLen + codeBlocks.Length];
            Array.Copy(codeBlocks, 0, pPacket, nHeaderLen, codeBlocks.Length);
            fixed (byte* pPacketBuf = pPacket)
            {
                TagBootpCameraPacketHeader* pstPacket = (TagBootpCameraPacketHeader*)pPacketBuf;
                pstPacket->wCmd = Module1.htons((ushort)wCmd);
                // Interlocked.Increment gives each send a distinct counter value, and the ushort
                // cast wraps it at 65536.
                pstPacket->wSeqNo = Module1.htons((ushort)Interlocked.Increment(ref m_nPacketSeqNo));
                // pMacAddr must hold at least six bytes.
                for (int i = 0; i < 6; i++)
                {
                    pstPacket->MacAddr[i] = pMacAddr[i];
                }
                pstPacket->wCodeBlockLen = Module1.htons((ushort)codeBlocks.Length);
                ushort wSum;
                // The checksum spans only the code-block bytes, from the end of the header to the
                // end of the packet; the header itself is not included.
                SetPacketCheckSum(pPacketBuf + nHeaderLen, pPacketBuf + pPacket.Length, &wSum);
                pstPacket->wCheckSum = Module1.htons(wSum);
            }
            try
            {
                // The destination is parsed from BroadcastAddress at each send; a parse or send
                // exception is logged, its message is kept in LastOsErrorText, and 2017 is
                // returned.
                socket.SendTo(pPacket, new IPEndPoint(IPAddress.Parse(SharedInstance.BroadcastAddress), portNo));
            }
            catch (Exception ex)
            {
                LastOsErrorText = ex.Message;
                SharedInstance.AppLog.Write(ex.ToString());
                return 2017;
            }
            return 200;
        }

        /// <summary>
        /// 受信パケットの確認: 長さ、コードブロック長、チェックサム、カメラが送るコマンド
        /// (bIsChangeIPPacketがfalseなら装置情報を持つLOOKUP応答とSERVER通知のみ)
        /// </summary>
        public override unsafe bool IsValidReceivePacket(byte* pReceiveBuffer, int receiveBufferLength, bool bIsChangeIPPacket)
        {
            int nHeaderLen = sizeof(TagBootpCameraPacketHeader);
            // A buffer shorter than the 14-byte header is rejected before any header field is
            // read.
            if (null == pReceiveBuffer || nHeaderLen > receiveBufferLength)
            {
                return false;
            }
            TagBootpCameraPacketHeader* pstPacket = (TagBootpCameraPacketHeader*)pReceiveBuffer;
            int nCodeBlockLen = Module1.ntohs(pstPacket->wCodeBlockLen);
            // The declared code-block length must fit in what was received: 20 bytes received with
            // a declared length of 10 needs 24 and is rejected. Bytes beyond the declared length
            // are allowed and are not checked.
            if (nHeaderLen + nCodeBlockLen > receiveBufferLength)
            {
                return false;
            }
            ushort wSum;
            // The checksum is recomputed over the declared blocks the same way SendPacket computes
            // it, then compared in host order.
            SetPacketCheckSum(pReceiveBuffer + nHeaderLen, pReceiveBuffer + nHeaderLen + nCodeBlockLen, &wSum);
            if (wSum != Module1.ntohs(pstPacket->wCheckSum))
            {
                return false;
            }
            Commands wCmd = (Commands)Module1.ntohs(pstPacket->wCmd);
            // LookupReply and Server always pass, PcSetupReply passes only when bIsChangeIPPacket
            // is true, and any other command fails.
            if (Commands.LookupReply == wCmd || Commands.Server == wCmd)
            {
                return true;
            }
            return bIsChangeIPPacket && Commands.PcSetupReply == wCmd;
        }
    }
}
