/*
 * Tests ObteTor's local group methods against the real users and groups of this machine, driving
 * useradd, groupadd, userdel, groupdel and getent as child processes. Each test starts from one
 * new user with no home folder and two empty groups. The constructor runs Dispose first so that
 * leftovers from an interrupted run are cleared. Dispose then removes the user and every group a
 * test can create. Assertions read the member field of each group's getent entry.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Garranix.Classes.Tests {
    /// <summary>
    /// Works on this machine's own users and groups (as root), and removes those it makes.
    /// </summary>
    public class LocalGroupTests : IDisposable {
        private const string User = "garranixtest";

        public LocalGroupTests() {
            // Run never checks exit codes, so deleting names that don't exist yet does no harm
            // here.
            Dispose();
            Run("useradd", "-M " + User);
            Run("groupadd", "garranixa");
            Run("groupadd", "garranixb");
        }

        public void Dispose() {
            Run("userdel", User);
            foreach (string sGroup in new[] { "garranixa", "garranixb", "garranixnew" })
                Run("groupdel", sGroup);
        }

        private static string Run(string sFile, string sArguments) {
            ProcessStartInfo info = new ProcessStartInfo(sFile, sArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info)) {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return sOutput;
            }
        }

        private static string Members(string sGroup) {
            string sEntry = Run("getent", "group " + sGroup).Trim();
            // An entry reads like "garranixa:x:N:garranixtest", where field 3 is the
            // comma-separated member list and is empty when the group has no members. An empty
            // reply means the group doesn't exist, so the method returns null.
            return sEntry == "" ? null : sEntry.Split(':')[3];
        }

        [Fact]
        public void AddUserToLocalGroup2CreatesAMissingGroup() {
            ObteTor.AddUserToLocalGroup2(User, "garranixnew");
            Assert.Equal(User, Members("garranixnew"));
            // The repeat call must leave the user listed once, not twice.
            ObteTor.AddUserToLocalGroup2(User, "garranixnew");
            Assert.Equal(User, Members("garranixnew"));
        }

        [Fact]
        public void AddUserToLocalGroupsSkipsAMissingGroup() {
            ObteTor.AddUserToLocalGroups(User, new[] { "garranixa", "garranixmissing", "garranixb" });
            Assert.Equal(User, Members("garranixa"));
            Assert.Equal(User, Members("garranixb"));
            // Unlike AddUserToLocalGroup2, this call must not create the missing group.
            Assert.Null(Members("garranixmissing"));
        }

        [Fact]
        public void UnknownUserChangesNothing() {
            ObteTor.AddUserToLocalGroups("garranixnobody", new[] { "garranixa" });
            ObteTor.AddUserToLocalGroup2("garranixnobody", "garranixnew");
            // An empty string means garranixa exists without members, while null means garranixnew
            // was never created.
            Assert.Equal("", Members("garranixa"));
            Assert.Null(Members("garranixnew"));
        }
    }
}
