/*
 * Device kinds; the camera, the only listed kind, is 1.
 */
namespace Lorvolin.Bus.AdminConsole.AcCommon.SystemAdmin
{
    /// <summary>
    /// 装置種別
    /// </summary>
    public enum eSaDeviceKinds
    {
        SA_DEVICE_CAMERA = 1,
    }
}
