// Stand-in for System.ServiceProcess.ServiceController, the Windows service manager, which this
// machine lacks (Mono on Linux throws NotImplementedException from ServiceController.Status).
// The library compiles this file instead of referencing System.ServiceProcess when it is not
// built on Windows. Only the members ProtocolNTP calls: each named service's state lives in
// memory, starting Running; Stop makes it Stopped, Start makes it Running, WaitForStatus waits
// for a state and throws TimeoutException past its time.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> s_states = new Dictionary<string, ServiceControllerStatus>();

        public string ServiceName { get; set; }

        public bool CanStop
        {
            get { return ServiceControllerStatus.Running == Status; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (s_states)
                {
                    ServiceControllerStatus status;
                    return s_states.TryGetValue(ServiceName, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        public void Stop()
        {
            Set(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Set(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (desiredStatus != Status)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Threading.Thread.Sleep(250);
            }
        }

        // nothing is held: each state lives in the shared table
        public void Dispose()
        {
        }

        private void Set(ServiceControllerStatus status)
        {
            lock (s_states)
            {
                s_states[ServiceName] = status;
            }
        }
    }
}
