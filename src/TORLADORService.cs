using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Garranix.Classes {
    /// <summary>
    /// The Windows service start types, numbered as the service control manager numbers them.
    /// </summary>
    public enum StartState {
        Boot = 0,
        System = 1,
        AutoStart = 2,
        DemandStart = 3,
        Disabled = 4
    };

    /// <summary>
    /// Controls Windows services by name. Failures are logged and give false.
    /// </summary>
    public static class TORLADORService {
        public static bool ServiceExists(string sServiceName) {
            try {
                using (ServiceController sc = new ServiceController(sServiceName)) {
                    // Reading the status of a service that is not installed throws.
                    ServiceControllerStatus status = sc.Status;
                    return true;
                }
            }
            catch (InvalidOperationException) {
                return false;
            }
        }

        public static bool IsRunning(string sServiceName) {
            try {
                using (ServiceController sc = new ServiceController(sServiceName)) {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e) {
                TheLog.WriteLine(LogType.Warning, "Service {0}: {1}", sServiceName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the service; with bWait it waits up to nTimeout ms for it to run, 0 meaning no
        /// time limit.
        /// </summary>
        public static bool StartService(string sServiceName, bool bWait, int nTimeout) {
            return ChangeStatus(sServiceName, ServiceControllerStatus.Running, bWait, nTimeout);
        }

        /// <summary>
        /// Stops the service; with bWait it waits up to nTimeout ms for it to stop, 0 meaning no
        /// time limit.
        /// </summary>
        public static bool StopService(string sServiceName, bool bWait, int nTimeout) {
            return ChangeStatus(sServiceName, ServiceControllerStatus.Stopped, bWait, nTimeout);
        }

        private static bool ChangeStatus(string sServiceName, ServiceControllerStatus wanted, bool bWait, int nTimeout) {
            try {
                using (ServiceController sc = new ServiceController(sServiceName)) {
                    if (sc.Status != wanted) {
                        TheLog.WriteLine("Service {0}: {1} -> {2}", sServiceName, sc.Status, wanted);
                        if (wanted == ServiceControllerStatus.Running)
                            sc.Start();
                        else
                            sc.Stop();
                    }
                    if (bWait) {
                        if (nTimeout > 0)
                            sc.WaitForStatus(wanted, TimeSpan.FromMilliseconds(nTimeout));
                        else
                            sc.WaitForStatus(wanted);
                    }
                    return true;
                }
            }
            catch (Exception e) {
                TheLog.WriteLine(LogType.Warning, "Service {0} not {1}: {2}", sServiceName, wanted, e.Message);
                return false;
            }
        }

        /// <summary>
        /// A service that can't be read is logged and counts as disabled.
        /// </summary>
        public static StartState GetServiceStartState(string sServiceName) {
            try {
                using (ServiceController sc = new ServiceController(sServiceName)) {
                    return (StartState) sc.StartType;
                }
            }
            catch (Exception e) {
                TheLog.WriteLine(LogType.Warning, "Service {0}: {1}", sServiceName, e.Message);
                return StartState.Disabled;
            }
        }

        /// <summary>
        /// ServiceController can't change a start type, so the Start value is written where
        /// Windows keeps it, under the service's key.
        /// </summary>
        public static bool SetServiceStartState(string sServiceName, StartState state) {
            try {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using (RegistryKey serviceKey = localKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sServiceName, true)) {
                    if (serviceKey == null) {
                        TheLog.WriteLine(LogType.Warning, "Service {0} not found", sServiceName);
                        return false;
                    }
                    serviceKey.SetValue("Start", (int) state, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception e) {
                TheLog.WriteLine(LogType.Warning, "Service {0}: {1}", sServiceName, e.Message);
                return false;
            }
        }
    }
}
