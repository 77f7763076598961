// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks. It is not Windows'
// account store: a Machine context is this machine's own local users and groups. Users and groups
// are found with getent, a new group is created with groupadd and a member is added with
// gpasswd -a.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.DirectoryServices.AccountManagement {
    public enum ContextType {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalContext {
        public PrincipalContext(ContextType contextType) {
            // Only Machine is accepted here; the real class also serves Domain and
            // ApplicationDirectory contexts.
            if (contextType != ContextType.Machine)
                throw new NotSupportedException("The stand-in knows only this machine's accounts.");
        }
    }

    public abstract class Principal {
        public string Name { get; set; }

        public bool IsMemberOf(GroupPrincipal group) {
            return group.MemberNames().Contains(Name);
        }

        /// <summary>
        /// An empty body: saving a UserPrincipal changes nothing here, while the real Save writes
        /// the principal to its store.
        /// </summary>
        public virtual void Save() {
        }

        // Runs a tool and gives its output, or null when it fails.
        internal static string Run(string file, string arguments) {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(info)) {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
        }
    }

    public class UserPrincipal : Principal {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) {
            // identityType is ignored, so the value is always taken as a local user name; the real
            // method matches it by that identity type.
            return Run("getent", "passwd " + identityValue) == null ? null : new UserPrincipal { Name = identityValue };
        }
    }

    public class GroupPrincipal : Principal {
        private readonly PrincipalCollection _members = new PrincipalCollection();

        public GroupPrincipal(PrincipalContext context) {
        }

        public PrincipalCollection Members {
            get { return _members; }
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) {
            return Run("getent", "group " + identityValue) == null ? null : new GroupPrincipal(context) { Name = identityValue };
        }

        // The members listed in the group's entry, name:password:gid:member,member.
        internal IEnumerable<string> MemberNames() {
            string entry = Run("getent", "group " + Name);
            return entry == null ? new string[0] : entry.Trim().Split(':')[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public override void Save() {
            if (Run("getent", "group " + Name) == null && Run("groupadd", Name) == null)
                throw new InvalidOperationException("The group " + Name + " could not be created.");
            foreach (Principal member in _members.Added)
                if (Run("gpasswd", "-a " + member.Name + " " + Name) == null)
                    throw new InvalidOperationException(member.Name + " could not be added to " + Name + ".");
            _members.Added.Clear();
        }
    }

    public class PrincipalCollection {
        internal readonly List<Principal> Added = new List<Principal>();

        public void Add(UserPrincipal user) {
            Added.Add(user);
        }
    }
}
