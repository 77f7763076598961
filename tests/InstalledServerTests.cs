/*
 * Tests the registry lookups for an installed SQL Server, with RegistryScope creating keys under
 * its root for the test's duration.
 */
using System.IO;
using Xunit;

namespace Garranix.Classes.Tests {
    public class InstalledServerTests {
        [Fact]
        public void IsSqlServerInstalledFollowsTheRegistry() {
            using (RegistryScope registry = new RegistryScope()) {
                Assert.False(ObteTor.IsSqlServerInstalled());
                // Creating just the scope's root key, with no values, is enough for
                // IsSqlServerInstalled to be true.
                registry.Create("");
                Assert.True(ObteTor.IsSqlServerInstalled());
            }
        }

        [Fact]
        public void PathToBinnTakesPathBeforeSQLPathAndTheNewestVersion() {
            using (RegistryScope registry = new RegistryScope()) {
                Assert.Null(ObteTor.PathToBinn());

                // With only SQLPath set, the Binn folder under it is returned.
                registry.Create(@"100\Tools\ClientSetup").SetValue("SQLPath", "/opt/sql100");
                Assert.Equal(Path.Combine("/opt/sql100", "Binn"), ObteTor.PathToBinn());

                // A Path value in the same key wins over SQLPath and is used as it is, without
                // Binn.
                registry.Create(@"100\Tools\ClientSetup").SetValue("Path", "/opt/tools100");
                Assert.Equal("/opt/tools100", ObteTor.PathToBinn());

                // Version 110 outranks 100, so its SQLPath wins even over the Path value under
                // 100.
                registry.Create(@"110\Tools\ClientSetup").SetValue("SQLPath", "/opt/sql110");
                Assert.Equal(Path.Combine("/opt/sql110", "Binn"), ObteTor.PathToBinn());
            }
        }

        [Fact]
        public void PathToOSQLPrefersSQLCMD() {
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sFolder);
            try {
                using (RegistryScope registry = new RegistryScope()) {
                    registry.Create(@"120\Tools\ClientSetup").SetValue("Path", sFolder);
                    // A folder with neither tool gives null; OSQL.exe is found once it exists, and
                    // SQLCMD.exe is preferred when both are present.
                    Assert.Null(ObteTor.PathToOSQL());

                    File.WriteAllText(Path.Combine(sFolder, "OSQL.exe"), "");
                    Assert.Equal(Path.Combine(sFolder, "OSQL.exe"), ObteTor.PathToOSQL());

                    File.WriteAllText(Path.Combine(sFolder, "SQLCMD.exe"), "");
                    Assert.Equal(Path.Combine(sFolder, "SQLCMD.exe"), ObteTor.PathToOSQL());
                }
            }
            finally {
                Directory.Delete(sFolder, true);
            }
        }
    }
}
