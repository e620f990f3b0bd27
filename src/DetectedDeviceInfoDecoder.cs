/*
 * Builds a decoder record from a detected camera record by copying its address, port, DHCP, IPv6,
 * MAC, model and state properties.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    // デコーダ デバイス情報
    public class DetectedDeviceInfoDecoder : DetectedDeviceInfoCamera
    {
        /// <summary>
        /// Fields declared in DetectedDeviceInfoCamera (code blocks, condition, error, operation
        /// code, RetValue) stay at their defaults here.
        /// </summary>
        public DetectedDeviceInfoDecoder(DetectedDeviceInfoCamera camInfo)
        {
            DeviceState = camInfo.DeviceState;
            EnableDhcp = camInfo.EnableDhcp;
            EnableIPv6 = camInfo.EnableIPv6;
            GatewayIpAddr = camInfo.GatewayIpAddr;
            HttpPortNo = camInfo.HttpPortNo;
            IpAddr = camInfo.IpAddr;
            IPv6Address = camInfo.IPv6Address;
            IPv6SetupAuto = camInfo.IPv6SetupAuto;
            MacAddr = camInfo.MacAddr;
            ModelName = camInfo.ModelName;
            ResultChangeIPAddress = camInfo.ResultChangeIPAddress;
            SubnetIpAddr = camInfo.SubnetIpAddr;
        }

        public DetectedDeviceInfoDecoder() { }
    }
}
