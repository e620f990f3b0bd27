using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcCommon.SystemAdmin;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>Camera IP setup against two stand-in cameras; every packet goes to 127.0.0.1.</summary>
    [Collection("shared socket")]
    public class CameraTests : IDisposable
    {
        private static readonly byte[] MacA = { 0x00, 0x80, 0x45, 0x00, 0x00, 0x51 };
        private static readonly byte[] MacB = { 0x00, 0x80, 0x45, 0x00, 0x00, 0x52 };
        private CameraStandIn.CameraStandIn m_standIn;

        public CameraTests()
        {
            SharedInstance.BroadcastAddress = "127.0.0.1";
            SharedInstance.DataPath = System.IO.Path.GetDirectoryName(typeof(CameraTests).Assembly.Location);
            // Camera A has a fixed address, port 18051 and accept=1, while camera B has DHCP on,
            // port 80 and accept=0; ChangeIPAddress_AcceptedRefusedAndUnanswered expects B to
            // refuse with PermitNone.
            m_standIn = CameraStandIn.CameraStandIn.Start(new[] {
                "--camera", "mac=00-80-45-00-00-51,ip=127.0.0.51,mask=255.0.0.0,gw=127.0.0.1,http=18051,dhcp=0,model=CAM-A,code=32,condition=36096,accept=1",
                "--camera", "mac=00-80-45-00-00-52,ip=127.0.0.52,mask=255.255.255.0,gw=127.0.0.254,http=80,dhcp=1,model=CAM-B,code=17,condition=768,accept=0" });
        }

        public void Dispose()
        {
            m_standIn.Stop();
        }

        private static int Packed(string ip)
        {
            return BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }

        private static DetectedDeviceInfoCamera Find(IEnumerable<DetectedDeviceInfoCamera> cameras, byte[] mac)
        {
            // Single throws when a camera is missing or appears more than once, so every Find is
            // also an assertion.
            return cameras.Single(c => c.MacAddr.SequenceEqual(mac));
        }

        private static void AssertCameraA(DetectedDeviceInfoCamera a, string ip, int httpPort)
        {
            // Only the address and port vary by test; the other values are those camera A was
            // started with, and NewSettings keeps them the same when the address changes.
            Assert.Equal(Packed(ip), a.IpAddr);
            Assert.Equal(Packed("255.0.0.0"), a.SubnetIpAddr);
            Assert.Equal(Packed("127.0.0.1"), a.GatewayIpAddr);
            Assert.Equal(httpPort, a.HttpPortNo);
            Assert.False(a.EnableDhcp);
            Assert.Equal("CAM-A", a.ModelName);
            Assert.Equal(DetectedDeviceInfoCamera.eCondition.CompleteNetworkConfiguration, a.Condition);
            Assert.Equal(0, a.DeviceState);
        }

        // waits up to 5 s until both cameras have been reported
        private static void WaitForBoth(List<DetectedDeviceInfoCamera> seen)
        {
            // 100 tries of 50 ms each make the 5 s; on running out it returns without failing, and
            // the Find calls that follow then report the missing camera.
            for (int i = 0; i < 100; i++)
            {
                // The real-time callback adds to the list under this same lock, so the check never
                // sees the list half changed.
                lock (seen)
                {
                    if (seen.Any(c => c.MacAddr.SequenceEqual(MacA)) && seen.Any(c => c.MacAddr.SequenceEqual(MacB)))
                    {
                        return;
                    }
                }
                Thread.Sleep(50);
            }
        }

        private static DetectedDeviceInfoCamera[] Search()
        {
            DetectedDeviceInfoCamera[] cameras = null;
            // Blocking form of DetectDevices: it fills cameras through the ref argument, and the
            // test requires it to return 200.
            Assert.Equal(200, new BootpCamera().DetectDevices(-1, 1500, ref cameras));
            return cameras;
        }

        [Fact]
        public void DetectDevices_FindsBothCamerasOnce()
        {
            BootpCamera bootp = new BootpCamera();
            List<int> progress = new List<int>();
            object result = null;
            object param = new object();
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback must get back the param object given here; a failed Assert.Same throws
            // before done.Set, so the wait below then runs out and fails the test.
            Assert.Equal(200, bootp.DetectDevices(2500, (ret, res, p) => { Assert.Same(param, p); result = res; done.Set(); },
                                                  percent => progress.Add(percent), param));
            Assert.True(done.WaitOne(10000));
            DetectedDeviceInfoCamera[] cameras = (DetectedDeviceInfoCamera[])result;
            // Two entries here, together with Single inside Find below, mean each camera is listed
            // exactly once.
            Assert.Equal(2, cameras.Length);
            Assert.Equal(2, bootp.DetectDevicesCollection.Count);
            // Progress was reported at least twice and ended at 100.
            Assert.True(2 <= progress.Count);
            Assert.Equal(100, progress.Last());
            Assert.Equal((int)ProtocolBootP.TaskStatus.TaskStateIdle, bootp.TaskState);

            DetectedDeviceInfoCamera a = Find(cameras, MacA);
            AssertCameraA(a, "127.0.0.51", 18051);
            // The copy constructor must carry over all of camera A's values.
            AssertCameraA(new DetectedDeviceInfoCamera(a), "127.0.0.51", 18051);
            Assert.Equal(32, a.IntegrateModel);
            DetectedDeviceInfoCamera b = Find(cameras, MacB);
            Assert.Equal(Packed("127.0.0.52"), b.IpAddr);
            Assert.Equal(Packed("255.255.255.0"), b.SubnetIpAddr);
            Assert.Equal(Packed("127.0.0.254"), b.GatewayIpAddr);
            Assert.Equal(80, b.HttpPortNo);
            Assert.True(b.EnableDhcp);
            Assert.Equal("CAM-B", b.ModelName);
            Assert.Equal(17, b.IntegrateModel);
            Assert.Equal(DetectedDeviceInfoCamera.eCondition.SettingStaticeMode, b.Condition);

            // A decoder built from a camera record takes over its MAC, address and HTTP port.
            DetectedDeviceInfoDecoder decoder = new DetectedDeviceInfoDecoder(a);
            Assert.Equal(a.MacAddr, decoder.MacAddr);
            Assert.Equal(a.IpAddr, decoder.IpAddr);
            Assert.Equal(a.HttpPortNo, decoder.HttpPortNo);

            // the blocking form finds the same cameras
            DetectedDeviceInfoCamera[] again = Search();
            Assert.Equal(2, again.Length);
            AssertCameraA(Find(again, MacA), "127.0.0.51", 18051);
        }

        [Fact]
        public void DetectDevices_NoCameraGivesEmpty_CancelEndsEarly()
        {
            m_standIn.Stop();
            Assert.Empty(Search());

            BootpCamera bootp = new BootpCamera();
            ManualResetEvent done = new ManualResetEvent(false);
            // No param and no progress delegate are given; although 60000 is passed, Cancel 300 ms
            // later must bring the done callback within 3 s.
            Assert.Equal(200, bootp.DetectDevices(60000, (ret, res, p) => done.Set(), null, null));
            Thread.Sleep(300);
            bootp.Cancel();
            Assert.True(done.WaitOne(3000));
        }

        [Fact]
        public void RealtimeDetection_ReportsEachCameraUntilStopped()
        {
            BootpCamera bootp = new BootpCamera();
            List<DetectedDeviceInfoCamera> seen = new List<DetectedDeviceInfoCamera>();
            ProtocolBootP.DelegateCallbackRealtimeDetectDevice callback = (kind, info) =>
            {
                Assert.Equal(eSaDeviceKinds.SA_DEVICE_CAMERA, kind);
                lock (seen) { seen.Add((DetectedDeviceInfoCamera)info); }
            };
            // A null callback is refused with 2002.
            Assert.Equal(2002, bootp.StartDetectDevice(-1, ProtocolBootP.DetectDeviceType.Camera, null));
            Assert.Equal(200, bootp.StartDetectDevice(-1, ProtocolBootP.DetectDeviceType.Camera, callback));
            Assert.True(ProtocolBootP.IsRealtimeDeviceDetecting);
            WaitForBoth(seen);
            lock (seen)
            {
                AssertCameraA(Find(seen, MacA), "127.0.0.51", 18051);
                // Find uses Single, so this also fails if a camera was reported more than once
                // since the list was last cleared.
                Find(seen, MacB);
                // Clearing means the next WaitForBoth needs fresh reports from both cameras,
                // arriving after the HelloCam call.
                seen.Clear();
            }
            Assert.Equal(200, bootp.HelloCam());
            WaitForBoth(seen);
            lock (seen)
            {
                Find(seen, MacA);
                Find(seen, MacB);
            }

            // Stopping must clear the static flag, return the task to idle and drop the socket.
            bootp.StopDetectDevice();
            Assert.False(ProtocolBootP.IsRealtimeDeviceDetecting);
            Assert.Equal((int)ProtocolBootP.TaskStatus.TaskStateIdle, bootp.TaskState);
            Assert.Null(bootp.SocketObj);
        }

        private static BootpInfoDevice NewSettings(byte[] mac, string ip, int httpPort)
        {
            // Mask, gateway and DHCP match camera A's start values, so AssertCameraA still holds
            // once only the address and port have moved.
            return new BootpInfoDevice() { MacAddr = mac, IpAddr = Packed(ip), SubnetIpAddr = Packed("255.0.0.0"),
                                           GatewayIpAddr = Packed("127.0.0.1"), HttpPortNo = httpPort, EnableDhcp = false };
        }

        /// <summary>
        /// Runs the stocked requests and collects each MAC's result; expected is how many distinct
        /// MACs must answer before the wait ends.
        /// </summary>
        private static Dictionary<string, int> ChangeIp(BootpCamera bootp, int expected)
        {
            Dictionary<string, int> results = new Dictionary<string, int>();
            ManualResetEvent done = new ManualResetEvent(false);
            Assert.Equal(200, bootp.StartChangeIPAddress(2000, (ret, mac) =>
            {
                // Keyed by MAC text, so a second callback for the same camera overwrites its entry
                // rather than counting twice.
                lock (results) { results[ConvertMAC.ToString(mac)] = ret; if (expected == results.Count) done.Set(); }
            }));
            Assert.True(done.WaitOne(20000));
            // TaskState is polled for up to 5 s (100 × 50 ms) after the last callback instead of
            // read once, since the task may still be busy just then.
            for (int i = 0; i < 100 && (int)ProtocolBootP.TaskStatus.TaskStateIdle != bootp.TaskState; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal((int)ProtocolBootP.TaskStatus.TaskStateIdle, bootp.TaskState);
            return results;
        }

        [Fact]
        public void ChangeIPAddress_AcceptedRefusedAndUnanswered()
        {
            BootpCamera bootp = new BootpCamera();
            // Starts from an empty request list; the test asserts that ChackChangeIpRequest is
            // false while requests are stocked and true after clearing.
            bootp.ClearAllChangeIpRequest();
            Assert.Equal(2002, bootp.StockChangeIPAddressRequest((BootpInfoDevice)null));
            byte[] nobody = { 0x00, 0x80, 0x45, 0x00, 0x00, 0x99 };
            Assert.Equal(200, bootp.StockChangeIPAddressRequest(new[] {
                NewSettings(MacA, "127.0.0.61", 18061), NewSettings(MacB, "127.0.0.62", 18062), NewSettings(nobody, "127.0.0.63", 80) }));
            Assert.False(bootp.ChackChangeIpRequest());

            Dictionary<string, int> results = ChangeIp(bootp, 3);
            // Accepted gives 200, refused gives PermitNone and unanswered gives Timeout.
            Assert.Equal(200, results[ConvertMAC.ToString(MacA)]);
            Assert.Equal((int)eErrorCode.PermitNone, results[ConvertMAC.ToString(MacB)]);
            Assert.Equal((int)eErrorCode.Timeout, results[ConvertMAC.ToString(nobody)]);

            // A fresh search confirms A moved to the new address and port while B kept 127.0.0.52.
            DetectedDeviceInfoCamera[] cameras = Search();
            AssertCameraA(Find(cameras, MacA), "127.0.0.61", 18061);
            Assert.Equal(Packed("127.0.0.52"), Find(cameras, MacB).IpAddr);

            bootp.ClearAllChangeIpRequest();
            Assert.True(bootp.ChackChangeIpRequest());
        }

        [Fact]
        public void ChangeIPAddress_WhileRealtimeDetectionRuns()
        {
            BootpCamera live = new BootpCamera();
            // A second BootpCamera keeps real-time detection running while the other one changes
            // camera A's address.
            Assert.Equal(200, live.StartDetectDevice(-1, ProtocolBootP.DetectDeviceType.Camera, (kind, info) => { }));
            try
            {
                BootpCamera bootp = new BootpCamera();
                bootp.ClearAllChangeIpRequest();
                Assert.Equal(200, bootp.StockChangeIPAddressRequest(NewSettings(MacA, "127.0.0.71", 18071)));
                Assert.Equal(200, ChangeIp(bootp, 1)[ConvertMAC.ToString(MacA)]);
                bootp.ClearAllChangeIpRequest();
            }
            finally
            {
                // Stopped in finally, so a failed change still ends detection.
                live.StopDetectDevice();
            }
            // The search runs after detection has stopped and confirms the change held.
            AssertCameraA(Find(Search(), MacA), "127.0.0.71", 18071);
        }
    }
}
