/*
 * Decodes the code blocks of a camera packet, first into copied blocks and then into device
 * fields. CreateCodeBlock walks the blocks after the header and copies each into unmanaged memory,
 * with type and length in host order. AnalyzeDeviceInfo reads those copies by type to fill the
 * address, port, DHCP, model name, condition, error and setup-result fields. The caller owns the
 * copies and disposes them after use, as the detection loop does.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class DetectedDeviceInfoCamera
    {
        /// <summary>
        /// コードブロック種別
        /// </summary>
        public enum CodeBlockType : int
        {
            IPV4_ADDRESS = 0x0001,
            SUBNET_MASK = 0x0002,
            GATEWAY = 0x0003,
            HTTP_PORT = 0x0004,
            DHCP = 0x0005,
            MODEL_NAME = 0x0006,
            MODEL_CODE = 0x0007,
            CONDITION = 0x0008,
            ERROR_INFO = 0x0009,
            RESULT = 0x000A,
        }

        private int m_nIntegrateModel;

        /// <summary>
        /// 装置モデル総合コード (MODEL_CODEブロックの値)
        /// </summary>
        public int IntegrateModel
        {
            get { return m_nIntegrateModel; }
            set { m_nIntegrateModel = value; }
        }

        /// <summary>
        /// パケットの各コードブロックをModule1.deleteで解放できるメモリに複写する。
        /// 複写したブロックの種別とデータ長はホストバイトオーダー。
        /// </summary>
        /// <param name="pPacketBuf">受信パケット</param>
        /// <param name="wOperationCode">パケットのコマンド</param>
        /// <param name="pCodeBlocks">CodeBlockのリスト</param>
        /// <returns>true:成功</returns>
        public static unsafe bool CreateCodeBlock(byte* pPacketBuf, ref ushort wOperationCode, ref ArrayList pCodeBlocks)
        {
            if (null == pPacketBuf)
            {
                return false;
            }
            TagBootpCameraPacketHeader* pstPacket = (TagBootpCameraPacketHeader*)pPacketBuf;
            wOperationCode = Module1.ntohs(pstPacket->wCmd);
            // nEnd is the declared code-block length, and the walk reads no byte past it.
            uint nEnd = Module1.ntohs(pstPacket->wCodeBlockLen);
            byte* pBlocks = pPacketBuf + sizeof(TagBootpCameraPacketHeader);
            ArrayList codeBlocks = new ArrayList();
            uint nOffset = 0;
            // Each block needs a 4-byte head. A block whose data runs past nEnd ends the walk, and
            // the blocks before it are still returned with true. For example, with nEnd 10, a
            // block of length 2 uses offsets 0 to 5; the next head at 6 declares length 1, and
            // 6+4+1 = 11 > 10, so the walk stops.
            while (nOffset + 4 <= nEnd)
            {
                TagBootpCameraPacketCodeBlock* pBlock = (TagBootpCameraPacketCodeBlock*)(pBlocks + nOffset);
                ushort wDataLen = Module1.ntohs(pBlock->wLen);
                if (nOffset + 4 + wDataLen > nEnd)
                {
                    break;
                }
                // Each copy is the 4-byte head plus the data, allocated with AllocHGlobal, and its
                // wLen stays the data length alone.
                TagBootpCameraPacketCodeBlock* pCopy = (TagBootpCameraPacketCodeBlock*)Marshal.AllocHGlobal(4 + wDataLen);
                pCopy->wType = Module1.ntohs(pBlock->wType);
                pCopy->wLen = wDataLen;
                Buffer.MemoryCopy((byte*)pBlock + 4, (byte*)pCopy + 4, wDataLen, wDataLen);
                codeBlocks.Add(new CodeBlock(pCopy, (ushort)(4 + wDataLen)));
                nOffset += 4u + wDataLen;
            }
            pCodeBlocks = codeBlocks;
            return true;
        }

        /// <summary>
        /// コードブロックから装置情報を設定する
        /// </summary>
        /// <param name="pMacAddr">MACアドレス</param>
        /// <param name="pCodeBlocks">CreateCodeBlockで作成したリスト</param>
        /// <returns>false:IPv4アドレスがない</returns>
        public unsafe bool AnalyzeDeviceInfo(byte* pMacAddr, ArrayList pCodeBlocks)
        {
            bool bIpAddr = false;
            MacAddr = ProtocolCommon.ConvertMacByte2Arry(pMacAddr);
            // MODEL_CODE and unknown types are ignored. Each case reads a fixed width from the
            // data (4 bytes for addresses, 2 for numbers, 1 for DHCP), and only MODEL_NAME uses
            // DataLen.
            foreach (CodeBlock codeBlock in pCodeBlocks)
            {
                byte* pData = codeBlock.Data;
                int nLen = codeBlock.DataLen;
                switch ((CodeBlockType)codeBlock.Code)
                {
                    case CodeBlockType.IPV4_ADDRESS:
                        IpAddr = ToIPv4Addr(pData);
                        DeviceState = (0 == IpAddr) ? -1 : 0;
                        bIpAddr = true;
                        break;
                    case CodeBlockType.SUBNET_MASK:
                        SubnetIpAddr = ToIPv4Addr(pData);
                        break;
                    case CodeBlockType.GATEWAY:
                        GatewayIpAddr = ToIPv4Addr(pData);
                        break;
                    case CodeBlockType.HTTP_PORT:
                        HttpPortNo = ToUShort(pData);
                        break;
                    case CodeBlockType.DHCP:
                        EnableDhcp = (0 != *pData);
                        break;
                    case CodeBlockType.MODEL_NAME:
                        ModelName = Encoding.ASCII.GetString(pData, nLen);
                        break;
                    case CodeBlockType.CONDITION:
                        Condition = (eCondition)ToUShort(pData);
                        break;
                    case CodeBlockType.ERROR_INFO:
                        ErrorInformation = (eErrorInformation)ToUShort(pData);
                        break;
                    case CodeBlockType.RESULT:
                        ResultChangeIPAddress = ToUShort(pData);
                        break;
                }
            }
            return bIpAddr;
        }

        // a.b.c.d の4バイトを第1オクテットが最下位バイトのint値にする
        private static unsafe int ToIPv4Addr(byte* pData)
        {
            // Bytes 192,168,0,10 give 0x0A00A8C0, the same layout ConvertIp uses.
            return pData[0] | (pData[1] << 8) | (pData[2] << 16) | (pData[3] << 24);
        }

        // ネットワークバイトオーダーの2バイト
        private static unsafe int ToUShort(byte* pData)
        {
            // Big-endian: bytes 0x1F,0x90 give 8080.
            return (pData[0] << 8) | pData[1];
        }
    }
}
