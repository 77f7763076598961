/*
 * Checks how ObteTor splits a data source: "(local)" and this machine's name in any case count as
 * local, other hosts do not, and the instance part after a backslash or slash comes back
 * lower-cased, or empty when there is none.
 */
using System;
using Xunit;

namespace Garranix.Classes.Tests {
    public class DataSourceTests {
        [Fact]
        public void DataSourceGivesHostAndInstance() {
            Assert.True(ObteTor.IsServerLocal("(local)"));
            Assert.Equal("", ObteTor.GetServerInstance("(local)"));

            Assert.False(ObteTor.IsServerLocal(@"MYPC\SQLEXPRESS"));
            Assert.Equal("sqlexpress", ObteTor.GetServerInstance(@"MYPC\SQLEXPRESS"));

            Assert.False(ObteTor.IsServerLocal("dbserver.example.com"));
            Assert.True(ObteTor.IsServerLocal(Environment.MachineName.ToUpper() + "/Inst"));
            Assert.Equal("inst", ObteTor.GetServerInstance(Environment.MachineName + "/Inst"));
        }
    }
}
