using System;
using Microsoft.Win32;
using Xunit;

// The tests share this machine's registry, files and services, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garranix.Classes.Tests {
    /// <summary>
    /// Writes keys under HKLM for a test and removes the ones it made afterwards.
    /// </summary>
    class RegistryScope : IDisposable {
        public const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private readonly string _sRoot;

        public RegistryScope(string sRoot = SqlServerKey) {
            _sRoot = sRoot;
            Dispose();
        }

        public RegistryKey Create(string sSubKey) {
            return Local.CreateSubKey(_sRoot + (sSubKey == "" ? "" : @"\" + sSubKey));
        }

        public static RegistryKey Local {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        }

        public void Dispose() {
            Local.DeleteSubKeyTree(_sRoot, false);
        }
    }
}
