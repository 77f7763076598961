/*
 * Tests ObteTor's connection helpers against a SqlServerFixture that each test instance creates
 * and that xUnit disposes through IDisposable after the test.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace Garranix.Classes.Tests {
    public class ConnectionTests : IDisposable {
        private readonly SqlServerFixture _server = new SqlServerFixture();

        public void Dispose() {
            _server.Dispose();
        }

        [Fact]
        public void ConnectToSQLOpensAConnection() {
            SqlConnection sqlConn = ObteTor.ConnectToSQL(null, _server.ConnectionString());
            Assert.Equal(ConnectionState.Open, sqlConn.State);
            // Passing a connection that is already open returns that same object rather than
            // opening another.
            Assert.Same(sqlConn, ObteTor.ConnectToSQL(sqlConn, _server.ConnectionString()));
            sqlConn.Close();

            Assert.True(ObteTor.TestConnection(_server.ConnectionString()));
            // Nothing is expected to listen on loopback port 1, so TestConnection gives false and
            // ConnectToSQL gives null instead of throwing.
            string sNobody = "Data Source=127.0.0.1,1;User Id=sa;Password=secret;Connect Timeout=5";
            Assert.False(ObteTor.TestConnection(sNobody));
            Assert.Null(ObteTor.ConnectToSQL(null, sNobody));
        }

        [Fact]
        public void GetSQLVersionReadsVersionAndServicePack() {
            SQLVersionInfo info = ObteTor.GetSQLVersion(_server.DataSource, "sa", "secret");
            Assert.True(info.ConnectionSucceeded);
            Assert.Equal(new Version(11, 0, 7001, 0), info.Version);
            Assert.Equal(4, info.SqlSPLevel);

            // A fixture reporting an RTM version gives service pack level 0, and VersionString
            // keeps only the four-part number.
            using (SqlServerFixture rtm = new SqlServerFixture("10.50.1600.1 RTM")) {
                info = ObteTor.GetSQLVersion(rtm.DataSource, "sa", "secret");
                Assert.Equal("10.50.1600.1", info.VersionString);
                Assert.Equal(0, info.SqlSPLevel);
            }
        }
    }
}
