// Stand-in for System.ServiceProcess, whose ServiceController Mono leaves unimplemented on Linux.
// It is not the Windows service control manager: a service exists when its key
// HKLM\SYSTEM\CurrentControlSet\Services\<name> exists in Mono's registry, its start type is that
// key's Start value, as on Windows, and its running state is the stand-in's own StandInStatus
// value under the same key. Start and Stop only change that value; no program is run.
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class TimeoutException : Exception {
        public TimeoutException(string message) : base(message) {
        }
    }

    public class ServiceController : IDisposable {
        private const string StatusValue = "StandInStatus";
        private readonly string _name;

        public ServiceController(string name) {
            _name = name;
        }

        public ServiceControllerStatus Status {
            get { return (ServiceControllerStatus) (int) Read(StatusValue, (int) ServiceControllerStatus.Stopped); }
        }

        public ServiceStartMode StartType {
            get { return (ServiceStartMode) (int) Read("Start", (int) ServiceStartMode.Manual); }
        }

        public void Start() {
            if (StartType == ServiceStartMode.Disabled)
                throw new InvalidOperationException("Cannot start service " + _name + ": it is disabled.");
            Write(ServiceControllerStatus.Running);
        }

        public void Stop() {
            Write(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus) {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            DateTime start = DateTime.UtcNow;
            while (Status != desiredStatus) {
                if (DateTime.UtcNow - start > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
        }

        private RegistryKey Open(bool writable) {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _name, writable);
            if (key == null)
                throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
            return key;
        }

        private object Read(string valueName, int defaultValue) {
            using (RegistryKey key = Open(false))
                return key.GetValue(valueName, defaultValue);
        }

        private void Write(ServiceControllerStatus status) {
            using (RegistryKey key = Open(true))
                key.SetValue(StatusValue, (int) status, RegistryValueKind.DWord);
        }
    }
}
