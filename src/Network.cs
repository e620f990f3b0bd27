/*
 * Queries the operating system's network adapters and works with the console's integer result
 * codes. GetNetworkCardInfo returns 200 on success, 2019 when no usable adapter entry results, and
 * 2027 when an exception is caught. IsLinkup is built on that call. IsSuccess and IsLinkup accept
 * any value from 200 to 299. IPv4 addresses are packed into an int with the first octet in the
 * lowest byte, and IntIPv4AddrToByteArry reverses that packing.
 */
using System;
using System.Runtime.InteropServices;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Lorvolin.Bus.AdminConsole.AcCommon;


namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// ネットワーク構築関連プロトコル
    /// </summary>
    public class Network
    {
        /// <summary>
        /// Set to empty by the constructor; LastOsError only reads it.
        /// </summary>
        protected string m_pstrLastOsErr;
        public string LastOsError
        {
            get { return m_pstrLastOsErr; }
        }
        public Network()
        {
            m_pstrLastOsErr = string.Empty;
        }

        /// <summary>
        /// エラーコード分離
        /// DLLエラーコードを分離し、DLLエラー要因を返す
        /// </summary>
        /// <param name="nRetCode">DLLエラーコード</param>
        /// <returns>エラーコード下位桁</returns>
        public static int GetDllErrClass(int nRetCode)
        {
            // Keeps the low 16 bits: 0x00050194 gives 0x0194, which is 404.
            return (nRetCode & 0xFFFF);
        }

        /// <summary>
        /// エラーコード分離
        /// DLLエラーコードを分離し、DLLエラー詳細を返す
        /// </summary>
        /// <param name="nRetCode">DLLエラーコード</param>
        /// <returns>エラーコード上位桁</returns>
        public static int  GetDllErrDetail(int nRetCode)
        {
            // Casting to uint makes the shift fill with zeros, so 0x80010000 gives 0x8001 rather
            // than a negative number.
            return (int)((uint)nRetCode >> 16);
        }



        [return:System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U1)]
        public static bool IsSuccess(int nRetCode)
        {
            if (200 == nRetCode) return(true);

            // Integer division accepts 200 to 299: 204/100 is 2 (true), 2019/100 is 20 (false),
            // and -250/100 is -2 (false).
            return (2 == (nRetCode / 100));
        }

        // NICの情報を取得する
        public static int GetNetworkCardInfo(ref NetworkInterfaceInfo[] pInterfaceInfoArry)
        {
            NetworkInterface[] pNetWorkInterface = null;

            try
            {
                // An exception from the adapter query is logged and reported as 2027.
                pNetWorkInterface = NetworkInterface.GetAllNetworkInterfaces();
                if (null == pNetWorkInterface || pNetWorkInterface.Length <= 0)
                {	// エラー-検出アダプタ情報なし
                    return (2019);
                }
            }
            catch (Exception ex) 
            {
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                return (2027);
            }

        
            // Sized for every adapter, loopback ones included. j counts the filled slots, and the
            // array is trimmed to j after the loop.
            pInterfaceInfoArry = new NetworkInterfaceInfo[pNetWorkInterface.Length];
            int i;
            int j;
            try
            {
                i = 0;
                j= 0;
                byte[] abyteIpAddress = null;
                byte[] pByteIpV4Mask = null;
                int intIpAddress = 0;
                int intSubnetIpAddress = 0;
                int intGatewayAddress = 0;
                IPAddress ipV4Mask = null;
                GatewayIPAddressInformationCollection gatewayInformation = null;

                foreach (NetworkInterface nwk in pNetWorkInterface)
                {
                    if (nwk.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {	// ループバック
                        continue;
                    }
                    // IPアドレス取得
                    IPInterfaceProperties properties = nwk.GetIPProperties();
                    
                    UnicastIPAddressInformationCollection uniCast = properties.UnicastAddresses;
                    // Stops at the first IPv4 unicast address; if there is none, i ends equal to
                    // Count.
                    for (i = 0;i < uniCast.Count;i++)
                    {
                        if (uniCast[i].Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            break;
                        }
                    }
                    if (i >= uniCast.Count)
                    {// IPv4アドレス取得不可
                        pInterfaceInfoArry[j] = new NetworkInterfaceInfo(j,nwk.Description, nwk.GetPhysicalAddress().GetAddressBytes());
                    }
                    else
                    {
                        try
                        {
                            abyteIpAddress = uniCast[i].Address.GetAddressBytes();
                            // Each continue below drops the adapter without writing a slot or
                            // advancing j.
                            if (null == abyteIpAddress)
                            {
                                continue;
                            }
                            intIpAddress = (abyteIpAddress[3] << 24) | (abyteIpAddress[2] << 16) | (abyteIpAddress[1] << 8) | abyteIpAddress[0];
                            ipV4Mask = uniCast[i].IPv4Mask;
                            if (null == ipV4Mask)
                            {
                                continue;
                            }
                            pByteIpV4Mask = ipV4Mask.GetAddressBytes();
                            intSubnetIpAddress = (pByteIpV4Mask[3] << 24) | (pByteIpV4Mask[2] << 16) | (pByteIpV4Mask[1] << 8) | pByteIpV4Mask[0];

                            // デフォルトゲートウェイのアドレス
                            gatewayInformation = properties.GatewayAddresses;
                            if (null == gatewayInformation)
                            {
                                continue;
                            }
                            // Reset for each adapter, so one without an IPv4 gateway gets 0
                            // instead of the previous adapter's gateway.
                            intGatewayAddress = 0;
                            // The first IPv4 gateway; an IPv6 one listed before it is passed over.
                            foreach (GatewayIPAddressInformation gateway in gatewayInformation)
                            {
                                if (AddressFamily.InterNetwork == gateway.Address.AddressFamily)
                                {
                                    abyteIpAddress = gateway.Address.GetAddressBytes();
                                    intGatewayAddress = (abyteIpAddress[3] << 24) | (abyteIpAddress[2] << 16) | (abyteIpAddress[1] << 8) | abyteIpAddress[0];
                                    break;
                                }
                            }

                            
                            pInterfaceInfoArry[j] = new NetworkInterfaceInfo(j,nwk.Description,nwk.GetPhysicalAddress().GetAddressBytes(), intIpAddress, intSubnetIpAddress, intGatewayAddress);
                            // j advances only for an adapter whose IPv4 address, mask and gateway
                            // list were all read.
                            j++;
                        }
                        catch (Exception ex)
                        {
                            AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                            // Returns at once; by then pInterfaceInfoArry already holds the new,
                            // partly filled and untrimmed array.
                            return (2027);
                        }
                    }
                }
                // Gives 2019 even when adapters exist but none yielded a complete IPv4 entry.
                if (0 >= j)
                {// ネットワークインターフェース情報がなかった
                    return (2019);
                }
                // ネットワークインターフェース情報をあった数だけにする
                System.Array.Resize<NetworkInterfaceInfo>(ref pInterfaceInfoArry, j);
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                return (2027);
            }
            return (200);
        }


        /// <summary>
        /// リンクの確認
        /// </summary>
        /// <returns>true:リンクアップ</returns>
        [return:MarshalAsAttribute(UnmanagedType.U1)]
        public static bool IsLinkup()
        {
            int nRetCode;

            nRetCode = -1;
            
            NetworkInterfaceInfo[] pInterfaceInfoArry = null;
            try
            {
                pInterfaceInfoArry = null;
                nRetCode = GetNetworkCardInfo(ref pInterfaceInfoArry);
            }
            catch (Exception ex) 
            {
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                nRetCode = 2001;
            }
            // GetNetworkCardInfo returns only 200, 2019 or 2027, and the catch sets 2001. True
            // therefore means at least one non-loopback adapter produced a full IPv4 entry; every
            // other code fails the range check.
            if (200 == nRetCode)
            {	// アダプタ取得成功 => リンクアップしている
                return (true);
            }
            return (2 == (nRetCode/100));
        }

        /// <summary>
        /// Reverses the packing used in GetNetworkCardInfo: 0x0A00A8C0 gives {192, 168, 0, 10}, the
        /// octets in address order.
        /// </summary>
        public static byte[] IntIPv4AddrToByteArry(int nValue)
        {
            // IPv4アドレス4オクテットを分割
            byte[] pbyteArry = new byte[4];
            pbyteArry[0] = (byte)nValue;            // MSB
            pbyteArry[1] = (byte)(nValue >> 8);     // MSB-1
            pbyteArry[2] = (byte)(nValue >> 16);    // MSB-2
            pbyteArry[3] = (byte)(nValue >> 24);    // MSB-3
            return (pbyteArry);
        }
    }
}
