/*
 * Byte layouts used to overlay camera setup packets: a packed header followed by code blocks, each
 * made of a type, a length and then data, plus a holder for a raw packet pointer.
 */
using System.Runtime.InteropServices;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// カメラIP設定パケットのヘッダ (14バイト、各フィールドはネットワークバイトオーダー)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TagBootpCameraPacketHeader
    {
        /// <summary>
        /// Pack = 1 keeps the 2+2+2+6+2 bytes of fields at 14 bytes with no padding, so the struct
        /// lines up with the packet bytes.
        /// </summary>
        public ushort wCmd;             // コマンド
        public ushort wSeqNo;           // シーケンス番号
        public ushort wCheckSum;        // コードブロックのチェックサム
        public fixed byte MacAddr[6];   // 宛先(PC→カメラ)または送信元(カメラ→PC)のMACアドレス
        public ushort wCodeBlockLen;    // コードブロックのバイト数
    }

    /// <summary>
    /// コードブロック (種別、データ長、データ)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TagBootpCameraPacketCodeBlock
    {
        public ushort wType;            // 種別
        public ushort wLen;             // データ長
    }

    /// <summary>
    /// 受信したパケットのバッファ
    /// </summary>
    public unsafe class TempRecvPacket
    {
        /// <summary>
        /// A raw pointer that stays valid only while the buffer it points into is pinned.
        /// </summary>
        public byte* byPacketBuf;

        public TempRecvPacket(byte* pPacketBuf)
        {
            byPacketBuf = pPacketBuf;
        }
    }
}
