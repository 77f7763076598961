/*
 * Tests ObteTor's database helpers against the SQL Server fixture that ServerTests supplies as
 * _server, with _sqlConn open on it. Each test creates its databases with RunSQLScript and then
 * checks names, files, connection counts, detach and attach, file moves and backups, with file
 * paths expected in the fixture's DataFolder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace Garranix.Classes.Tests {
    public class DatabaseTests : ServerTests {
        /// <summary>
        /// Builds the path a database file is expected to have in the fixture's data folder, such
        /// as WinWa.mdf or WinWa_log.ldf.
        /// </summary>
        private string DataFile(string sName) {
            return Path.Combine(_server.DataFolder, sName);
        }

        [Fact]
        public void GetDatabasesListsTheApplicationDatabasesInOrder() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE WinWa; CREATE DATABASE OSTdb", _sqlConn);

            // ListDatabases gives names in lower case, while GetDatabases keeps their case and
            // gives exactly the two created databases, ordered by name: OSTdb before WinWa.
            Assert.Contains("winwa", ObteTor.ListDatabases(_server.ConnectionString()));
            List<ACADatabase> databases = ObteTor.GetDatabases(_server.ConnectionString());
            Assert.Equal(new[] { "OSTdb", "WinWa" }, databases.Select(database => database.Name));

            // FindDatabase matches without regard to case; each database lists its data file
            // <name>.mdf first, then its log file <name>_log.ldf.
            ACADatabase winwa = databases.FindDatabase("WINWA");
            Assert.Equal(new[] { DataFile("WinWa.mdf"), DataFile("WinWa_log.ldf") }, winwa.Files.Select(file => file.FileName));
            Assert.Equal(new[] { DatabaseFileType.DataFile, DatabaseFileType.LogFile }, winwa.Files.Select(file => file.FileType).ToArray());
            // A name that was not created gives null rather than an exception.
            Assert.Null(databases.FindDatabase("OSCdb"));
            Assert.Equal(2, ObteTor.GetDatabase(_server.ConnectionString(), "OSTdb").Files.Count);
        }

        [Fact]
        public void CheckDbForErrorsFindsAMissingFile() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE OSCdb", _sqlConn);
            Assert.Empty(ObteTor.CheckDbForErrors("OSCdb", _sqlConn));

            // Deleting the log file makes CheckDbForErrors report exactly one message, and that
            // message names the missing file.
            File.Delete(DataFile("OSCdb_log.ldf"));
            Assert.Contains("OSCdb_log.ldf", Assert.Single(ObteTor.CheckDbForErrors("OSCdb", _sqlConn)));
        }

        [Fact]
        public void GetOpenConnectionsCountsTheDatabasesConnections() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE Storelogix", _sqlConn);
            // Opening one connection to Storelogix raises the count from 0 to 1.
            Assert.Equal(0, ObteTor.GetOpenConnections("Storelogix", _sqlConn));
            using (_server.Connect("Storelogix")) {
                Assert.Equal(1, ObteTor.GetOpenConnections("Storelogix", _sqlConn));
            }
        }

        [Fact]
        public void DetachedDatabaseIsAttachedAgainWithItsFiles() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE OSTdb", _sqlConn);
            List<string> files = ObteTor.GetDatabases(_sqlConn).FindDatabase("OSTdb").Files.Select(file => file.FileName).ToList();

            Assert.True(ObteTor.DetachDb("OSTdb", _sqlConn));
            Assert.DoesNotContain("ostdb", ObteTor.ListDatabases(_sqlConn));
            // Attaching fails with false when one listed file does not exist; after that failed
            // try, the real file list still attaches and keeps the same paths.
            Assert.False(ObteTor.AttachDb("OSTdb", new List<string> { files[0], DataFile("missing.ldf") }, _sqlConn));
            Assert.True(ObteTor.AttachDb("OSTdb", files, _sqlConn));
            Assert.Equal(files, ObteTor.GetDatabases(_sqlConn).FindDatabase("OSTdb").Files.Select(file => file.FileName));
        }

        [Fact]
        public void MoveFilesToSqlArrayMovesBothFiles() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE WinWa", _sqlConn);
            ACADatabase database = ObteTor.GetDatabases(_sqlConn).Single();
            string sFolder = Environment.CurrentDirectory;
            // On Linux the returned c:\SQLArray paths are not rooted, so File.Exists resolves them
            // against the current directory; it is moved into the fixture's data folder and
            // restored in finally.
            Environment.CurrentDirectory = Directory.CreateDirectory(DataFile("moved")).FullName;
            try {
                List<string> moved = ObteTor.MoveFilesToSqlArray(database);
                Assert.Equal(new[] { @"c:\SQLArray\Data\WinWa.mdf", @"c:\SQLArray\Log\WinWa_log.ldf" }, moved);
                Assert.All(moved, sFile => Assert.True(File.Exists(sFile)));
                // The files are moved, not copied: none remains at its old path.
                Assert.All(database.Files, file => Assert.False(File.Exists(file.FileName)));
            }
            finally {
                Environment.CurrentDirectory = sFolder;
            }
        }

        [Fact]
        public void BackupDatabaseWritesTheFile() {
            ObteTor.RunSQLScript("create", "CREATE DATABASE OSCdb", _sqlConn);
            string sBackup = DataFile("OSCdb.bak");
            Assert.True(ObteTor.BackupDatabase(_sqlConn, "OSCdb", sBackup));
            // The backup is expected to hold the same content as the data file, and an unknown
            // database name throws SqlException rather than giving false.
            Assert.Equal(File.ReadAllText(DataFile("OSCdb.mdf")), File.ReadAllText(sBackup));
            Assert.Throws<SqlException>(() => ObteTor.BackupDatabase(_sqlConn, "none", sBackup));
        }
    }
}
