/*
 * Tests ObteTor's SQL Agent helpers and RSDSQLServerJob against msdb tables that RunSQLScript
 * fills on the ServerTests fixture.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace Garranix.Classes.Tests {
    public class JobTests : ServerTests {
        [Fact]
        public void JobIsFoundReadEnabledStartedAndDeleted() {
            // Only Nightly gets a schedule, number 7 with enabled = 1, so GetJobSheduleState is
            // true for it and false for Unscheduled, which has none.
            Assert.True(ObteTor.RunSQLScript("jobs",
                "insert into msdb..sysjobs (name, description) values ('Nightly', 'backs up'), ('Unscheduled', null);" +
                "insert into msdb..sysschedules (schedule_id, enabled) values (7, 1);" +
                "insert into msdb..sysjobschedules (job_id, schedule_id) select job_id, 7 from msdb..sysjobs where name = 'Nightly'", _sqlConn));
            Assert.True(ObteTor.JobExists("Nightly", _sqlConn));
            // A name containing a quote gives false rather than an exception or a match.
            Assert.False(ObteTor.JobExists("Nightly's", _sqlConn));
            Assert.True(ObteTor.GetJobSheduleState("Nightly", _sqlConn));
            Assert.False(ObteTor.GetJobSheduleState("Unscheduled", _sqlConn));

            RSDSQLServerJob job = new RSDSQLServerJob(_sqlConn, "Nightly");
            Assert.True(job.Exists);
            Assert.Equal("backs up", job.description);
            Assert.Equal(1, job.enabled);
            // A job that has never run reads Idle, with a last outcome of Unknown.
            Assert.Equal(SQLJobStatus.Idle, job.current_execution_status);
            Assert.Equal(SQLJobLastRunStatus.Unknown, job.last_run_outcome);
            Assert.NotEqual(DateTime.MinValue, job.date_created);

            // After EnableJob(false) and StartJob(false), RefreshJobInfo rereads the job: enabled
            // is 0, the run succeeded, and last_run_date, a yyyymmdd number, is later than
            // 20000101.
            Assert.True(job.EnableJob(false));
            Assert.True(job.StartJob(false));
            Assert.True(job.RefreshJobInfo());
            Assert.Equal(0, job.enabled);
            Assert.Equal(SQLJobLastRunStatus.Succeeded, job.last_run_outcome);
            Assert.True(job.last_run_date > 20000101);

            // Once the job is deleted, RefreshJobInfo and StartJob under the same name give false.
            Assert.True(job.DeleteJob());
            Assert.False(ObteTor.JobExists("Nightly", _sqlConn));
            Assert.False(job.RefreshJobInfo());
            Assert.False(new RSDSQLServerJob(_sqlConn, "Nightly").StartJob(false));
        }

        [Fact]
        public void AgentIsConnectedWhileItsConnectionIsOpen() {
            // The agent counts as connected only while a connection to msdb with the program name
            // SQLAgent - Generic Refresher is open.
            Assert.False(ObteTor.IsSQLServer2008AgentConnected(_sqlConn));
            using (_server.Connect("msdb", "SQLAgent - Generic Refresher")) {
                Assert.True(ObteTor.IsSQLServer2008AgentConnected(_sqlConn));
            }
        }

        [Fact]
        public void MaintenancePlanIsFoundWithoutCase() {
            // The plan is stored as 'Weekly Maintenance' but is found by its lower-case name.
            ObteTor.RunSQLScript("plan", "insert into msdb..sysssispackages (name) values ('Weekly Maintenance')", _sqlConn);
            Assert.True(ObteTor.MaintenancePlanInstalled(_sqlConn, "weekly maintenance"));
            Assert.False(ObteTor.MaintenancePlanInstalled(_sqlConn, "Daily"));
        }
    }
}
