using System;
using System.Linq;
using Microsoft.Win32;

namespace Garranix.Classes {
    /// <summary>
    /// An installed instance of SQL Server and its folders, as the registry lists them.
    /// </summary>
    public class RSDSQLServerInstance {
        private readonly string _sInstance;

        private RSDSQLServerInstance(string sInstance) {
            _sInstance = sInstance;
        }

        /// <summary>
        /// An empty name means the default instance, MSSQLSERVER.
        /// </summary>
        public static RSDSQLServerInstance GetInstance(string sInstance) {
            return new RSDSQLServerInstance(String.IsNullOrEmpty(sInstance) ? "MSSQLSERVER" : sInstance);
        }

        /// <summary>
        /// Returns the folder of the instance's SQL, OLAP or RS part, or null when it is not
        /// installed.
        /// </summary>
        public string GetPath(InstanceType type) {
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            string sInstanceId = null;
            using (RegistryKey namesKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\" + type)) {
                if (namesKey != null) {
                    // Windows compares value names without case; the instance name may come in
                    // lower case from a data source.
                    string sValueName = namesKey.GetValueNames().FirstOrDefault(sName => sName.Equals(_sInstance, StringComparison.InvariantCultureIgnoreCase));
                    if (sValueName != null)
                        sInstanceId = namesKey.GetValue(sValueName) as string;
                }
            }
            if (sInstanceId == null) {
                TheLog.WriteLine(LogType.Warning, "{0} instance {1} not found", type, _sInstance);
                return null;
            }
            using (RegistryKey setupKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + sInstanceId + @"\Setup")) {
                return setupKey == null ? null : setupKey.GetValue("SQLPath") as string;
            }
        }
    }
}
