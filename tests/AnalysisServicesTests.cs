/*
 * Checks that the Analysis Services wrapper finds an instance's msmdsrv.ini through registry keys,
 * reads its memory limits, and writes them back only on Apply. RegistryScope holds the instance
 * keys for the test's duration, and a temporary folder serves as the instance's SQLPath.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Garranix.Classes.Tests {
    public class AnalysisServicesTests {
        [Fact]
        public void MemoryLimitsAreReadAndApplied() {
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sFolder);
            try {
                using (RegistryScope registry = new RegistryScope()) {
                    // The OLAP instance name maps to MSAS11.OLAPTEST, whose Setup key gives the
                    // folder searched for Config\msmdsrv.ini; until that file exists the
                    // constructor throws FileNotFoundException.
                    registry.Create(@"Instance Names\OLAP").SetValue("OLAPTEST", "MSAS11.OLAPTEST");
                    registry.Create(@"MSAS11.OLAPTEST\Setup").SetValue("SQLPath", sFolder);
                    // The instance name comes in lower case, as GetServerInstance gives it.
                    Assert.Throws<FileNotFoundException>(() => new TORLADORAnalysisServices("olaptest"));

                    string sIni = Path.Combine(sFolder, @"Config\msmdsrv.ini");
                    Directory.CreateDirectory(Path.GetDirectoryName(sIni));
                    File.WriteAllText(sIni, "<ConfigurationSettings><Memory><TotalMemoryLimit>80</TotalMemoryLimit></Memory></ConfigurationSettings>");

                    TORLADORAnalysisServices olap = new TORLADORAnalysisServices("olaptest");
                    Assert.Equal(80, olap.TotalMemoryLimit);
                    // The file has no LowMemoryLimit element, and the property reads -1.
                    Assert.Equal(-1, olap.LowMemoryLimit);

                    // The file keeps its numbers in the invariant form, whatever the culture.
                    CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                    // Under de-DE the decimal separator is a comma, so 65.5 is read back as 65.5
                    // only if the setter writes it in the invariant form; the finally restores the
                    // culture for other tests.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    try {
                        olap.TotalMemoryLimit = 65.5;
                    }
                    finally {
                        Thread.CurrentThread.CurrentCulture = culture;
                    }
                    olap.LowMemoryLimit = 40;
                    // A fresh instance still reads 80, so the setters change only this object
                    // until Apply writes the file.
                    Assert.Equal(80, new TORLADORAnalysisServices("olaptest").TotalMemoryLimit);
                    olap.Apply();

                    TORLADORAnalysisServices reread = new TORLADORAnalysisServices("olaptest");
                    Assert.Equal(65.5, reread.TotalMemoryLimit);
                    Assert.Equal(-1, reread.LowMemoryLimit);
                }
            }
            finally {
                Directory.Delete(sFolder, true);
            }
        }
    }
}
