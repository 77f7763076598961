/*
 * Loads the Config\msmdsrv.ini file of an Analysis Services instance as XML, exposes its two
 * memory limits as read/write doubles, and writes the document back on Apply. The property setters
 * only change the XmlDocument in memory, so Apply must be called to keep them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;


namespace Garranix.Classes{
    public class TORLADORAnalysisServices{
        private readonly string _xmlPath;
        private readonly XmlDocument _xmldoc;

        public TORLADORAnalysisServices(string sInstance) {
            // Throws FileNotFoundException before loading when the OLAP path holds no such file.
            _xmlPath = Path.Combine(RSDSQLServerInstance.GetInstance(sInstance).GetPath(InstanceType.OLAP), @"Config\msmdsrv.ini");
            if(!File.Exists(_xmlPath))
                throw new FileNotFoundException("File not found: " + _xmlPath);

            _xmldoc = new XmlDocument();
            _xmldoc.Load(_xmlPath);
        }

        ~TORLADORAnalysisServices() {}

        public double TotalMemoryLimit {
            get { return SafeParser.ToDouble(XmlEditor.GetValue(_xmldoc, "/ConfigurationSettings/Memory/TotalMemoryLimit")) ?? -1; }
            // The invariant culture keeps a decimal point, so 0.5 is never written as 0,5.
            set { XmlEditor.SetValue(_xmldoc, "/ConfigurationSettings/Memory/TotalMemoryLimit", value.ToString(CultureInfo.InvariantCulture)); }
        }


        public double LowMemoryLimit
        {
            get { return SafeParser.ToDouble(XmlEditor.GetValue(_xmldoc, "/ConfigurationSettings/Memory/LowMemoryLimit")) ?? -1; }
            set { XmlEditor.SetValue(_xmldoc, "/ConfigurationSettings/Memory/LowMemoryLimit", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Retries a failed save every 2 seconds. The 30th failure rethrows, after 29 sleeps, or
        /// about 58 seconds.
        /// </summary>
        public void Apply() {
            int nAttempts = 0;
            while (true) {
                try {
                    TheLog.WriteLine("Saving xml file");
                    _xmldoc.Save(_xmlPath);
                    break;
                }
                catch(Exception ex) {
                    TheLog.WriteLine("Save failed, retrying: {0}", ex.Message);
                    nAttempts++;
                    if (nAttempts >= 30)
                        throw;

                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

    }
}
