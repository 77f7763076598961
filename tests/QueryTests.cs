/*
 * Tests ObteTor's SQL helpers against the server and open master connection that ServerTests gives
 * each test. They fix the expected results: RunSQLQuery returns the first cell as text or null,
 * RunSQLScript and RunSqlFiles report failure as false, and RunExecutable returns a program's
 * first output line.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Garranix.Classes.Tests {
    public class QueryTests : ServerTests {
        [Fact]
        public void RunSQLQueryGivesTheFirstCell() {
            // Ordering by dbid puts master first, so only the first row's cell is returned.
            Assert.Equal("master", ObteTor.RunSQLQuery("select name from master..sysdatabases order by dbid", _sqlConn));
            // The result is null both for a NULL cell and, on the next line, for a query that
            // returns no rows.
            Assert.Null(ObteTor.RunSQLQuery("select NULL", _sqlConn));
            Assert.Null(ObteTor.RunSQLQuery("select name from master..sysdatabases where name = N'none'", _sqlConn));
        }

        [Fact]
        public void RunSQLScriptIsFalseOnBadSql() {
            Assert.True(ObteTor.RunSQLScript("create", "create table t (n int)", _sqlConn));
            Assert.False(ObteTor.RunSQLScript("bad", "insert into missing values (1)", _sqlConn));
        }

        [Fact]
        public void RunSqlFilesRunsInNameOrderAndStopsAtAFailure() {
            string sFolder = Path.Combine(_server.DataFolder, "scripts");
            Directory.CreateDirectory(sFolder);
            File.WriteAllText(Path.Combine(sFolder, "2-insert.sql"), "insert into runs values (2)");
            File.WriteAllText(Path.Combine(sFolder, "1-create.sql"), "create table runs (n int)");
            File.WriteAllText(Path.Combine(sFolder, "4-insert.sql"), "insert into runs values (4)");
            File.WriteAllText(Path.Combine(sFolder, "3-bad.sql"), "insert into missing values (3)");

            // The files are written out of order, but they sort by name as 1 to 4. So 1-create and
            // 2-insert run, 3-bad fails, and 4-insert never runs, which leaves a sum of 2.
            Assert.False(ObteTor.RunSqlFiles(sFolder, _sqlConn));
            Assert.Equal("2", ObteTor.RunSQLQuery("select sum(n) from runs", _sqlConn));
        }

        [Fact]
        public void RunExecutableGivesTheFirstLine() {
            string sScript = Path.Combine(_server.DataFolder, "two lines.sh");
            File.WriteAllText(sScript, "#!/bin/sh\necho first\necho second\n");
            // The file name contains a space, so the path is quoted for chmod.
            Process.Start("chmod", "+x \"" + sScript + "\"").WaitForExit();

            Assert.Equal("first", ObteTor.RunExecutable(_sqlConn, sScript));
        }
    }
}
