/*
 * Tests ObteTor's service helpers for a named instance and for the default instance. It writes
 * service keys under HKLM through RegistryScope, which deletes them again. The Start values are
 * Windows service start types: 2 means automatic, 3 means manual (demand) and 4 means disabled.
 */
using System;
using Xunit;

namespace Garranix.Classes.Tests {
    public class ServiceTests {
        /// <summary>
        /// The trailing backslash lets a service name be appended directly.
        /// </summary>
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";

        [Fact]
        public void ServicesOfANamedInstanceAreSetStartedAndStopped() {
            // A named instance uses the keys MSSQL$name and SQLAgent$name, and the default
            // instance uses MSSQLSERVER.
            using (RegistryScope server = new RegistryScope(Services + "MSSQL$TESTINST"))
            using (RegistryScope agent = new RegistryScope(Services + "SQLAgent$TESTINST")) {
                server.Create("").SetValue("Start", 4);
                agent.Create("").SetValue("Start", 2);

                // Start is 4 (disabled), so starting must fail until the start type is changed to
                // automatic.
                Assert.False(ObteTor.StartServerService("TESTINST", true));
                Assert.True(ObteTor.SetServerServiceToAutomatic("TESTINST"));
                Assert.Equal(StartState.AutoStart, ObteTor.GetServerServiceStartState("TESTINST"));
                Assert.True(ObteTor.SetAgentServiceToManual("TESTINST"));
                Assert.Equal(StartState.DemandStart, ObteTor.GetAgentServiceStartState("TESTINST"));

                // Setting the start type doesn't start the service, so it still reports not
                // running.
                Assert.False(ObteTor.IsServerServiceRunning("TESTINST"));
                Assert.True(ObteTor.StartServerService("TESTINST", true));
                Assert.True(ObteTor.IsServerServiceRunning("TESTINST"));
                Assert.True(ObteTor.StopServerService("TESTINST", true));
                Assert.False(ObteTor.IsServerServiceRunning("TESTINST"));
            }
        }

        [Fact]
        public void MissingServiceAndDefaultInstance() {
            Assert.False(ObteTor.AgentServiceExists("NOSUCH"));
            Assert.False(ObteTor.SetAgentServiceToAutomatic("NOSUCH"));
            // On a missing agent service, setting manual is expected to report true, while setting
            // automatic reports false.
            Assert.True(ObteTor.SetAgentServiceToManual("NOSUCH"));

            using (RegistryScope server = new RegistryScope(Services + "MSSQLSERVER")) {
                server.Create("").SetValue("Start", 3);
                // An empty instance name selects the MSSQLSERVER key. IsServerServiceRunning
                // treats null the same way.
                Assert.True(ObteTor.ServerServiceExists(""));
                Assert.False(ObteTor.AgentServiceExists(""));
                Assert.True(ObteTor.StartServerService("", true));
                Assert.True(ObteTor.IsServerServiceRunning(null));
            }
        }
    }
}
