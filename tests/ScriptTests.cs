/*
 * Tests ObteTor.ExecuteScriptLocal against a server of its own. A registry scope points the SQL
 * Server client tools path at the test output folder. Dispose deletes those keys before stopping
 * the server.
 */
using System;
using System.IO;
using Xunit;

namespace Garranix.Classes.Tests {
    public class ScriptTests : IDisposable {
        /// <summary>
        /// Field initializers run before the constructor body. So the server is up, and
        /// RegistryScope has already deleted any earlier key tree, before the Path value is
        /// written.
        /// </summary>
        private readonly SqlServerFixture _server = new SqlServerFixture();
        private readonly RegistryScope _registry = new RegistryScope();

        public ScriptTests() {
            // PathToOSQL finds the SQLCMD.exe stand-in that is built next to the tests.
            _registry.Create(@"110\Tools\ClientSetup").SetValue("Path", AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Dispose() {
            _registry.Dispose();
            _server.Dispose();
        }

        private string Script(string sName, string sText) {
            string sFile = Path.Combine(_server.DataFolder, sName);
            File.WriteAllText(sFile, sText);
            return sFile;
        }

        [Fact]
        public void ExecuteScriptLocalReturnsTheOutput() {
            string sScript = Script("ok.sql", "CREATE DATABASE OSTdb\nGO\nselect name, dbid from master..sysdatabases where name = 'OSTdb'\nGO\n");
            // The expected text is the single result row, with its two columns joined by a space.
            // Output from the CREATE batch adds nothing to it.
            Assert.Equal("OSTdb 5", ObteTor.ExecuteScriptLocal(sScript, _server.DataSource, "master"));
        }

        [Fact]
        public void ExecuteScriptLocalThrowsOnFailure() {
            string sScript = Script("bad.sql", "select * from missing\nGO\n");
            Exception e = Assert.Throws<Exception>(() => ObteTor.ExecuteScriptLocal(sScript, _server.DataSource, "master"));
            // A failing script surfaces as a plain Exception that carries the tool's exit code. A
            // missing script file also throws, with "not found" in its message.
            Assert.Equal("Execute script failed with code: 1", e.Message);

            e = Assert.Throws<Exception>(() => ObteTor.ExecuteScriptLocal(Path.Combine(_server.DataFolder, "none.sql"), _server.DataSource, "master"));
            Assert.Contains("not found", e.Message);
        }
    }
}
