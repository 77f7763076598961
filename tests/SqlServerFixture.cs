/*
 * Runs SqlServer.exe from the test output folder on a free loopback port, with a random temporary
 * data folder, and hands out connection strings and open connections to it. ServerTests builds on
 * this so that each test instance gets its own server and an open master connection. Its Dispose
 * closes the connection before the process is killed and the folder deleted.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Garranix.Classes.Tests {
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free port with a data folder of its
    /// own, and stops it again.
    /// </summary>
    public class SqlServerFixture : IDisposable {
        private readonly Process _process;
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string DataSource;

        public SqlServerFixture(string sProperties = "") {
            // Binding port 0 lets the operating system choose a free port. The listener is stopped
            // at once so the child process can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();

            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            // The arguments are the port, the quoted data folder, then any extra properties. The
            // quotes keep a folder path with spaces as one argument.
            _process = Process.Start(new ProcessStartInfo(sExe, string.Format("{0} \"{1}\" {2}", nPort, DataFolder, sProperties)) {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // This blocks until the process writes its first line, which serves as the ready
            // signal. Null means standard output closed, so the process ended without ever
            // becoming ready.
            if (_process.StandardOutput.ReadLine() == null)
                throw new Exception("The SQL Server stand-in did not start");
            // "host,port" is SqlClient's form for naming an explicit TCP port.
            DataSource = "127.0.0.1," + nPort;
        }

        public string ConnectionString(string sDatabase = "master", string sApplication = "tests") {
            // With Pooling=false, Close ends the session for real, so no pooled connection
            // outlives the killed process.
            return string.Format("Data Source={0};Initial Catalog={1};User Id=sa;Password=secret;Pooling=false;Application Name={2}", DataSource, sDatabase, sApplication);
        }

        public SqlConnection Connect(string sDatabase = "master", string sApplication = "tests") {
            SqlConnection sqlConn = new SqlConnection(ConnectionString(sDatabase, sApplication));
            sqlConn.Open();
            return sqlConn;
        }

        public void Dispose() {
            // Waiting for the exit releases the folder before the recursive delete.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// A test with a stand-in of its own and an open connection to it.
    /// </summary>
    public abstract class ServerTests : IDisposable {
        /// <summary>
        /// This initializer runs before the constructor body, so the server is already up when
        /// Connect is called.
        /// </summary>
        protected readonly SqlServerFixture _server = new SqlServerFixture();
        protected readonly SqlConnection _sqlConn;

        protected ServerTests() {
            _sqlConn = _server.Connect();
        }

        public void Dispose() {
            _sqlConn.Close();
            _server.Dispose();
        }
    }
}
