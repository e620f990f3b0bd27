/*
 * Runs ProtocolBootP's real-time detection loop on its own thread until m_bCancel is set. When
 * cameras are requested, it builds a camera reader over the shared socket. On each pass it sends
 * Hello() once per DetectDevices interval and passes each matching received packet to the
 * detection callback.
 */
using System;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon.SystemAdmin;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolBootP
    {
        // 並列実行数を制限するセマフォ
        protected Semaphore m_ExecParallelSemaphore = null;

        /// <summary>
        /// リアルタイム接続検出スレッド: NoticeInterval.DetectDevices毎にHello()を送り、
        /// 受信したLOOKUP応答とSERVER通知を検出結果としてコールバックに渡す
        /// (PCSETUP応答はIPアドレス変更スレッドのために残す)
        /// </summary>
        /// <param name="threadParm">m_threadParmRealtimeDetect</param>
        protected unsafe void ThreadRealtimeDetectDevice(object threadParm)
        {
            object[] parm = (object[])threadParm;
            DetectDeviceType detectType = (DetectDeviceType)parm[(int)ThreadParmRealtimeDetectDevice.DetectDeviceType];
            if (DetectDeviceType.Camera == (detectType & DetectDeviceType.Camera))
            {
                m_realtimeDetectCam = new BootpCamera(m_pSocket);
            }
            BootpCamera camera = (BootpCamera)m_realtimeDetectCam;
            // Starting one interval in the past makes the first pass send Hello() at once.
            DateTime dtHello = DateTime.Now.AddMilliseconds(-(int)NoticeInterval.DetectDevices);
            while (!m_bCancel)
            {
                if ((int)NoticeInterval.DetectDevices <= (int)(DateTime.Now - dtHello).TotalMilliseconds)
                {
                    dtHello = DateTime.Now;
                    Hello();
                }
                // With no camera reader the loop only keeps sending Hello() on schedule.
                if (null != camera)
                {
                    foreach (byte[] pPacket in BootpCamera.TakeReceivePackets(camera, (ushort)BootpCamera.Commands.LookupReply, (ushort)BootpCamera.Commands.Server))
                    {
                        // The pin lasts only for this block, so the pointer handed on is valid
                        // only during the callback.
                        fixed (byte* pPacketBuf = pPacket)
                        {
                            CallbackRealtimeDetectDevice(eSaDeviceKinds.SA_DEVICE_CAMERA,
                                new DetectedDeviceInfoCamera(BootpCamera.GetMacAddrBytes(pPacketBuf), pPacketBuf));
                        }
                    }
                }
                // The sleep sets the polling rate and how fast cancellation is noticed.
                Thread.Sleep(50);
            }
        }
    }
}
