/*
 * Administers a SQL Server installation on Windows. It parses a data source string into machine
 * and instance, maps an instance to its Windows service names and passes them to TORLADORService
 * to start, stop, query or reconfigure those services. It runs T-SQL through a SqlConnection for
 * job checks, database listing, attach and detach, integrity checks and backups. Local users are
 * added to local groups through System.DirectoryServices.AccountManagement, and the registry is
 * read to locate SQL Server and its command-line tool. Many methods log through TheLog and turn
 * exceptions into false, null, -1 or an empty list; others let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace Garranix.Classes
{
    /// <summary>
    /// Static and without fields, so every call stands on its own; being static and non-generic is
    /// also what lets FindDatabase and CanOpenSQLConnection be declared as extension methods here.
    /// </summary>
    public static class ObteTor
    {
        #region SQL Server Service Functions

        public static bool IsServerLocal(string sDataSource)
        {
            string sDataSourceLower = sDataSource.ToLower();
            string sMachineNameLower = Environment.MachineName.ToLower();
            // RemoveEmptyEntries drops empty pieces, so a leading or doubled separator does not
            // produce an empty first element; a port suffix such as "host,1433" is not split off
            // and stays part of the machine name.
            string[] split = sDataSourceLower.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string sMachineName = split[0];
            if (sMachineName.Equals(sMachineNameLower, StringComparison.InvariantCultureIgnoreCase) ||
                                    // check for '127.0.0.1' (used by ACADem3 when no network is installed), or '.'
                sMachineName.Contains("local") || sMachineName == "." || sMachineName == "127.0.0.1")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the instance part only when the data source splits into exactly two pieces:
        /// "srv\inst" gives "inst", "srv" gives "", and "srv\a\b" also gives "". The result is
        /// lower-cased, and an empty result makes the service helpers below pick the default
        /// instance.
        /// </summary>
        public static string GetServerInstance(string sDataSource)
        {
            string sDataSourceLower = sDataSource.ToLower();
            string[] split = sDataSourceLower.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return (split.Length == 2) ? split[1] : "";
        }

        /// <summary>
        /// Follows the SQL Server service naming rule: the default instance runs as MSSQLServer and
        /// a named instance as MSSQL$&lt;instance&gt;. For example, "sqlexpress" maps to
        /// "MSSQL$sqlexpress". The wait flag and the value 10000 go straight to
        /// TORLADORService.StartService, and its result is returned unchanged.
        /// </summary>
        public static bool StartServerService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.StartService("MSSQLServer", bWait, 10000);
            }
            return TORLADORService.StartService("MSSQL$" + sInstance, bWait, 10000);
        }

        /// <summary>
        /// Same pattern for the Agent service: SQLSERVERAGENT for the default instance,
        /// SQLAgent$&lt;instance&gt; for a named one.
        /// </summary>
        public static bool StartAgentService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.StartService("SQLSERVERAGENT", bWait, 10000);
            }
            return TORLADORService.StartService("SQLAgent$" + sInstance, bWait, 10000);
        }

        /// <summary>
        /// Same pattern for the Analysis Services service: MSSQLServerOLAPService for the default
        /// instance, MSOLAP$&lt;instance&gt; for a named one.
        /// </summary>
        public static bool StartOLAPService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.StartService("MSSQLServerOLAPService", bWait, 10000);
            }
            return TORLADORService.StartService("MSOLAP$" + sInstance, bWait, 10000);
        }

        /// <summary>
        /// The stop helpers pass 0 as the third argument to TORLADORService.StopService, where the
        /// start helpers pass 10000.
        /// </summary>
        public static bool StopOLAPService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.StopService("MSSQLServerOLAPService", bWait, 0);
            }
            return TORLADORService.StopService("MSOLAP$" + sInstance, bWait, 0);
        }

        public static bool StopServerService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                // Written in upper case here and in mixed case in StartServerService; Windows
                // service names compare without regard to case, so both refer to the same service.
                return TORLADORService.StopService("MSSQLSERVER", bWait, 0);
            }
            return TORLADORService.StopService("MSSQL$" + sInstance, bWait, 0);
        }

        public static bool StopAgentService(string sInstance, bool bWait)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.StopService("SQLSERVERAGENT", bWait, 0);
            }
            return TORLADORService.StopService("SQLAgent$" + sInstance, bWait, 0);
        }

        /// <summary>
        /// Returns whatever StartState TORLADORService reports for the instance's database engine
        /// service, with no logging or exception handling of its own.
        /// </summary>
        public static StartState GetServerServiceStartState(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.GetServiceStartState("MSSQLSERVER");
            }
            return TORLADORService.GetServiceStartState("MSSQL$" + sInstance);
        }

        public static StartState GetAgentServiceStartState(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.GetServiceStartState("SQLSERVERAGENT");
            }
            return TORLADORService.GetServiceStartState("SQLAgent$" + sInstance);
        }

        /// <summary>
        /// Running-state checks only ask TORLADORService; they neither start the service nor log
        /// anything.
        /// </summary>
        public static bool IsOLAPServiceRunning(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.IsRunning("MSSQLServerOLAPService");
            }
            return TORLADORService.IsRunning("MSOLAP$" + sInstance);
        }

        public static bool IsServerServiceRunning(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.IsRunning("MSSQLSERVER");
            }
            return TORLADORService.IsRunning("MSSQL$" + sInstance);
        }

        public static bool IsAgentServiceRunning(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.IsRunning("SQLSERVERAGENT");
            }
            return TORLADORService.IsRunning("SQLAgent$" + sInstance);
        }

        /// <summary>
        /// Lets callers check for the Agent service before acting on it; the enable and disable
        /// methods below do the same check themselves.
        /// </summary>
        public static bool AgentServiceExists(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.ServiceExists("SQLSERVERAGENT");
            }
            return TORLADORService.ServiceExists("SQLAgent$" + sInstance);
        }

        public static bool ServerServiceExists(string sInstance)
        {
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                return TORLADORService.ServiceExists("MSSQLSERVER");
            }
            return TORLADORService.ServiceExists("MSSQL$" + sInstance);
        }

        /// <summary>
        /// A missing service gives false here, while SetAgentServiceToManual returns true for a
        /// missing service. Any exception from the existence check or from the state change is
        /// logged as an error and turned into false.
        /// </summary>
        public static bool SetAgentServiceToAutomatic(string sInstance)
        {
            try
            {
                string sServiceName = null;
                if (String.IsNullOrEmpty(sInstance))
                {   // default SQL Server instance
                    sServiceName = "SQLSERVERAGENT";
                }
                else
                {
                    sServiceName = "SQLAgent$" + sInstance;
                }

                TheLog.WriteLine("Enabling Service {0}", sServiceName);

                if (!TORLADORService.ServiceExists(sServiceName))
                {
                    TheLog.WriteLine(LogType.Warning, "Service not found: {0}, skipping", sServiceName);
                    return false;
                }
                // AutoStart is requested only after the existence check has passed. A false result
                // is logged as a warning and still returned to the caller.
                bool hRet = TORLADORService.SetServiceStartState(sServiceName, StartState.AutoStart);
                if (!hRet)
                {
                    TheLog.WriteLine(LogType.Warning, "Failed to enable Service: {0}!", sServiceName);
                }
                return hRet;
            } catch(Exception e)
            {
                TheLog.WriteLine(LogType.Error, "{0}", e);
                return false;
            }
        }

        /// <summary>
        /// Mirrors SetAgentServiceToAutomatic for the database engine service (MSSQLSERVER or
        /// MSSQL$&lt;instance&gt;), with the same false result for a missing service and for
        /// exceptions.
        /// </summary>
        public static bool SetServerServiceToAutomatic(string sInstance)
        {
            try
            {
                string sServiceName = null;
                if (String.IsNullOrEmpty(sInstance))
                {   // default SQL Server instance
                    sServiceName = "MSSQLSERVER";
                }
                else
                {
                    sServiceName = "MSSQL$" + sInstance;
                }

                TheLog.WriteLine("Enabling Service {0}", sServiceName);

                if (!TORLADORService.ServiceExists(sServiceName))
                {
                    TheLog.WriteLine(LogType.Warning, "Service not found: {0}, skipping", sServiceName);
                    return false;
                }
                bool hRet = TORLADORService.SetServiceStartState(sServiceName, StartState.AutoStart);
                if (!hRet)
                {
                    TheLog.WriteLine(LogType.Warning, "Failed to enable Service: {0}!", sServiceName);
                }
                return hRet;
            } catch(Exception e)
            {
                TheLog.WriteLine(LogType.Error, "{0}", e);
                return false;
            }

        }

        /// <summary>
        /// Has no try/catch, unlike the enable methods, so exceptions from TORLADORService
        /// propagate to the caller. A service that does not exist is logged and reported as success
        /// (true).
        /// </summary>
        public static bool SetAgentServiceToManual(string sInstance)
        {
            string sServiceName = null;
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                sServiceName = "SQLSERVERAGENT";
            }
            else
            {
                sServiceName = "SQLAgent$" + sInstance;
            }

            TheLog.WriteLine("Disabling Service {0}", sServiceName);

            if (!TORLADORService.ServiceExists(sServiceName))
            {
                TheLog.WriteLine(LogType.Warning, "Service {0} not found, skipping", sServiceName);
                return true;
            }
            // DemandStart is the service start type for manual start.
            bool hRet = TORLADORService.SetServiceStartState(sServiceName, StartState.DemandStart);
            if (!hRet)
            {
                TheLog.WriteLine(LogType.Warning, "Failed to disable service {0}!", sServiceName);
            }
            return hRet;
        }

        /// <summary>
        /// Same flow as SetAgentServiceToManual for the database engine service, also without
        /// exception handling.
        /// </summary>
        public static bool SetServerServiceToManual(string sInstance)
        {
            string sServiceName = null;
            if (String.IsNullOrEmpty(sInstance))
            {   // default SQL Server instance
                sServiceName = "MSSQLSERVER";
            }
            else
            {
                sServiceName = "MSSQL$" + sInstance;
            }

            TheLog.WriteLine("Disabling Service {0}", sServiceName);

            if (!TORLADORService.ServiceExists(sServiceName))
            {
                // Unlike the Agent variant, this warning does not include the service name.
                TheLog.WriteLine(LogType.Warning, "Service not found, skipping");
                return true;
            }
            bool hRet = TORLADORService.SetServiceStartState(sServiceName, StartState.DemandStart);
            if (!hRet)
            {
                TheLog.WriteLine(LogType.Warning, "Failed to disable service {0}!", sServiceName);
            }
            return hRet;
        }

        /// <summary>
        /// Doubles single quotes so that the value can be placed inside a T-SQL string literal.
        /// </summary>
        private static string EscapeSqlString(string sValue)
        {
            // Example: "O'Brien" becomes "O''Brien", so the quote stays inside the literal. A null
            // input yields null, which string.Format and concatenation then render as empty text.
            return sValue == null ? null : sValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns a connection string that is safe to be written to the log.
        /// </summary>
        private static string ConnectionStringForLog(string sqlConnString)
        {
            try
            {
                // The builder parses the string, and a malformed string throws ArgumentException,
                // which the catch below turns into a placeholder. Only a non-empty Password is
                // masked: "Data Source=x;User ID=u;Password=p" is logged with Password=*****,
                // while an integrated-security string is returned in the builder's normalized
                // form.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(sqlConnString);
                if (!String.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }
                return builder.ConnectionString;
            }
            catch
            {
                return "<invalid connection string>";
            }
        }

        /// <summary>
        /// Determines whether a SQL Server Agent job exists.
        /// </summary>
        /// <returns>Returns true if the job exists, or fals if it doesn't exist.</returns>
        public static bool JobExists(string sJobName, SqlConnection sqlConnection)
        {
            // RunSQLQuery returns the first column of the first row, so any matching job yields a
            // non-null job_id and no match yields null. Query exceptions are not caught here.
            string sJobId = RunSQLQuery(string.Format(
                "SELECT job_id FROM msdb.dbo.sysjobs " +
                "WHERE (name = N'{0}')", EscapeSqlString(sJobName)), sqlConnection);
            return (sJobId != null);
        }

        /// <summary>
        /// Retrieves the state of a SQL Server Agent job's schedule.
        /// </summary>
        /// <returns>Returns true if the schedule is enabled, or false if it isn't</returns>
        public static bool GetJobSheduleState(string sJobName, SqlConnection sqlConnection)
        {
            // The left outer joins keep the job row even when it has no schedule; enabled is then
            // NULL, RunSQLQuery returns null and the result is false. A missing job also gives
            // false. With several schedules, only the first row the server returns is examined.
            string jobEnabled = RunSQLQuery("select shed.enabled " +
            "FROM msdb.dbo.sysjobs jobs " +
            "LEFT OUTER JOIN msdb.dbo.sysjobschedules jobsched ON jobsched.job_id = jobs.job_id " +
            "LEFT OUTER JOIN msdb.dbo.sysschedules shed ON jobsched.schedule_id = shed.schedule_id " +
            "WHERE jobs.name = '" + EscapeSqlString(sJobName) + "'", sqlConnection);
            return (jobEnabled == "1");
        }

        /// <summary>
        /// The user is looked up once in the local machine store, and a missing user stops
        /// everything before any group is touched. Each group is then handled on its own: a missing
        /// group is skipped, and a failure to add the user to one group is logged without stopping
        /// the loop.
        /// </summary>
        public static void AddUserToLocalGroups(string sUser, IEnumerable<string> aGroup)
        {
            TheLog.WriteLine("Adding {0} to multiple groups", sUser);
            var ctx = new PrincipalContext(ContextType.Machine);
            // Users are found by SAM account name, while groups are found by FindByIdentity
            // without an identity type, which lets it match any identity form the group has.
            var userPrincipal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, sUser);
            if (userPrincipal == null)
            {
                TheLog.WriteLine(LogType.Warning, "User <{0}> not found", sUser);
                return;
            }

            foreach (var sGroup in aGroup)
            {
                var groupPrincipal = GroupPrincipal.FindByIdentity(ctx, sGroup);
                if (groupPrincipal == null)
                {
                    // A group that cannot be found is skipped; the groups after it in the
                    // sequence are still processed.
                    continue;
                }
                TheLog.WriteLine("Adding {0} to group {1}", sUser, sGroup);
                try
                {
                    // Membership is checked first so an existing membership is left as it is
                    // instead of being added again; Save is called once per group that changed.
                    if (!userPrincipal.IsMemberOf(groupPrincipal))
                        { groupPrincipal.Members.Add(userPrincipal); groupPrincipal.Save(); }
                }
                catch (Exception e)
                {
                    TheLog.WriteLine(LogType.Error, "{0}", e);
                }
            }
        }

        /// <summary>
        /// Unlike AddUserToLocalGroups, this method creates a missing group and catches nothing, so
        /// lookup, create or save failures reach the caller. A missing user is logged without the
        /// Warning type and returns quietly.
        /// </summary>
        public static void AddUserToLocalGroup2(string sUser, string sGroup)
        {
            TheLog.WriteLine("Adding {0} to group {1}", sUser, sGroup);
            var ctx = new PrincipalContext(ContextType.Machine);
            var userPrincipal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, sUser);
            if (userPrincipal == null)
            {
                TheLog.WriteLine("User <{0}> not found", sUser);
                return;
            }

            var groupPrincipal = GroupPrincipal.FindByIdentity(ctx, sGroup);
            if (groupPrincipal == null)
            {
                // The new group is saved at once, so the membership check and Members.Add below
                // work on a stored group in the same way as on a found one.
                groupPrincipal = new GroupPrincipal(ctx);
                groupPrincipal.Name = sGroup;
                groupPrincipal.Save();
            }
            if (!userPrincipal.IsMemberOf(groupPrincipal))
            {
                groupPrincipal.Members.Add(userPrincipal);
                groupPrincipal.Save();
            }
        }

        /// <summary>
        /// Both lookups run before either null check. A missing user or a missing group gives
        /// false; otherwise the result comes from IsMemberOf.
        /// </summary>
        private static bool IsUserInLocalGroup(string sUser, string sGroup)
        {
            PrincipalContext ctx = new PrincipalContext(ContextType.Machine);
            UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, sUser);
            GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(ctx, sGroup);
            if (userPrincipal == null)
            {
                return false;
            }

            if (groupPrincipal == null)
            {
                return false;
            }

            return userPrincipal.IsMemberOf(groupPrincipal);
        }

        /// <summary>
        /// Looks the name up among the packages stored in msdb. The returned name is compared again
        /// ignoring case, and null, meaning no row, gives false.
        /// </summary>
        public static bool MaintenancePlanInstalled(SqlConnection sqlConnection, string sName)
        {
            string value = RunSQLQuery(string.Format("select name from msdb..sysssispackages where name = '{0}'", EscapeSqlString(sName)), sqlConnection);
            return (value != null && value.Equals(sName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Runs the specified query and returns the value of the first cell of any result returned.
        /// </summary>
        /// <param name="sQuery">T-SQL query statement(s)</param>
        /// <param name="sqlConn">SQL Connection object</param>
        /// <returns>The value of the first cell of any result returned. Null if no results or a NULL value</returns>
        public static string RunSQLQuery(string sQuery, SqlConnection sqlConn)
        {
            // The full query text is written to the log, including any literal values it contains;
            // RunSQLScript exists for text that should not be logged.
            TheLog.WriteLine("Running query <" + sQuery + ">");

            SqlCommand command = new SqlCommand(sQuery, sqlConn);
            // CommandTimeout is in seconds, so a query may run for up to one hour; exceptions from
            // ExecuteScalar are not caught here and reach the caller.
            command.CommandTimeout = 3600;

            object obj = command.ExecuteScalar();
            // Returns null when the query produces no rows, or a NULL value (DBNull).
            if (obj == null || obj is DBNull)
            {
                return null;
            }
            else
            {
                // Non-string values are converted with ToString, so an int or bit column arrives
                // as text such as "1", which is what GetJobSheduleState compares against.
                return obj.ToString();
            }
        }

        // use this function instead of RunSQLQuery to keep the script text out of the log
        public static bool RunSQLScript(string sScriptNameForLogging, string script, SqlConnection sqlConn)
        {
            // The script is sent as a single batch through ExecuteNonQuery; SqlCommand does not
            // process the GO separators that sqlcmd understands. On failure, only the exception
            // message is logged and false is returned.
            try
            {
                TheLog.WriteLine("Running script "+sScriptNameForLogging);

                SqlCommand command = new SqlCommand(script, sqlConn);
                command.CommandTimeout = 3600;

                command.ExecuteNonQuery();
                TheLog.WriteLine("Success");
                return true;
            } catch(Exception e)
            {
                TheLog.WriteLine("Failed: "+e.Message);
                return false;
            }

        }

        // note: no message is written to the log if ExecuteScalar() is used
        public static string RunExecutable(SqlConnection sqlConn, string sCommandLine)
        {
            // Single quotes are doubled for the T-SQL literal and the whole command line is
            // wrapped in double quotes. Example: C:\tools\run.exe becomes exec xp_cmdshell
            // '"C:\tools\run.exe"'.
            string sQuery = string.Format("exec xp_cmdshell '\"{0}\"'", EscapeSqlString(sCommandLine));
            SqlCommand command = new SqlCommand(sQuery, sqlConn);
            command.CommandTimeout = 3600;

            // ExecuteScalar gives the first column of the first output row; a DBNull there turns
            // into an empty string, while a null result (no rows) makes ToString throw
            // NullReferenceException.
            return command.ExecuteScalar().ToString();
        }

        /// <summary>
        /// An open connection is returned untouched. Otherwise a new connection is built from the
        /// string, first tried with CanOpenSQLConnection (open and close), and then opened again
        /// for the caller. Returns null when the test fails or anything throws, and the failure is
        /// logged with the password masked.
        /// </summary>
        public static SqlConnection ConnectToSQL(SqlConnection sqlConn, string sqlConnString)
        {
            try
            {
                if (sqlConn == null || sqlConn.State != ConnectionState.Open)
                {
                    TheLog.WriteLine("Connecting to SQL Server '{0}'", ConnectionStringForLog(sqlConnString));

                    sqlConn = new SqlConnection(sqlConnString);
                    if (CanOpenSQLConnection(sqlConn))
                    {
                        sqlConn.Open();
                        return sqlConn;
                    }
                    return null;
                }
                else
                {
                    return sqlConn;
                }
            }
            catch(Exception e)
            {
                TheLog.WriteLine(LogType.Warning, "No connection to SQL Server '{0}': {1}", ConnectionStringForLog(sqlConnString), e.ToString());
                return null;
            }

        }

        /// <summary>
        /// A null sequence gives null. Otherwise it returns the first entry whose non-null Name
        /// matches sName ignoring case, or null when none matches.
        /// </summary>
        public static ACADatabase FindDatabase(this IEnumerable<ACADatabase> databases, string sName)
        {
            if (databases == null)
            {
                return null;
            }
            return databases.FirstOrDefault(database => database.Name != null && database.Name.Equals(sName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Opens and then closes the connection, so even on success the connection is left closed
        /// and callers must open it again. A connection that is already open makes Open throw
        /// InvalidOperationException, which is caught and gives false.
        /// </summary>
        public static bool CanOpenSQLConnection(this SqlConnection connection)
        {
            try
            {
                if (connection == null)
                {
                    return false;
                }
                connection.Open();
                bool bOpen = connection.State == ConnectionState.Open;
                connection.Close();
                return bOpen;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only that the SQL Server key exists in the 64-bit registry view, so a 32-bit
        /// process still sees the 64-bit hive. OpenBaseKey sits outside the try, so its exceptions
        /// propagate.
        /// </summary>
        public static bool IsSqlServerInstalled()
        {
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            try
            {
                return localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// For a local data source, it first starts the default instance service and then the
        /// instance named in the source, waiting for each. With no instance name, GetServerInstance
        /// returns "", so the default service is started twice. It then connects to master, using
        /// Windows authentication unless both user name and password are given.
        /// </summary>
        public static SQLVersionInfo GetSQLVersion(string sDataSource, string sUserName = null, string sPassword = null)
        {
            // These starting values are what the caller gets back, with ConnectionSucceeded false,
            // when the connection or query fails or returns no row.
            SQLVersionInfo hRet = new SQLVersionInfo(false, "", new Version(0, 0, 0, 0), 0);
            try
            {
                if (IsServerLocal(sDataSource))
                {   // the SQL Server must be running
                    StartServerService(null, true);
                    string sInstance = GetServerInstance(sDataSource);
                    StartServerService(sInstance, true);
                }


                // Connection Timeout is in seconds; the user name and password are placed into the
                // string as given.
                string connectionString = "Connection Timeout=60;Data Source=" + sDataSource + "; Initial Catalog=master; Integrated Security=SSPI;";
                if (sUserName != null && sPassword != null)
                {
                    connectionString = "Connection Timeout=60;Data Source=" + sDataSource + "; Initial Catalog=master; User Id = " + sUserName + "; Password = " + sPassword;
                }

                using (SqlConnection sqlConn = new SqlConnection(connectionString))
                {
                    sqlConn.Open();
                    SqlCommand command = sqlConn.CreateCommand();
                    command.CommandTimeout = 3600;
                    command.CommandText = "select serverproperty('productversion'),serverproperty('productlevel'),serverproperty('edition')";
                    SqlDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        string sProductVersion = reader.GetSqlString(0).ToString();
                        Version version = new Version(sProductVersion);
                        string sLevel = reader.GetSqlString(1).ToString();
                        // Example: productlevel "SP2" gives 2, while "RTM" gives 0. If the text
                        // after "SP" is not a number, Convert throws FormatException, and the
                        // catch below then reports ConnectionSucceeded as false.
                        hRet.SqlSPLevel = sLevel.StartsWith("SP") ? Convert.ToInt32(sLevel.Remove(0,2)) : 0;
                        hRet.VersionString = sProductVersion;
                        hRet.Version = version;
                        hRet.ConnectionSucceeded = true;
                    }
                }
            }
            catch (Exception e)
            {
                TheLog.WriteLine(LogType.Error, e.Message);
                hRet.ConnectionSucceeded = false;
            }
            return hRet;
        }

        /// <summary>
        /// The SqlConnection constructor sits outside any try, so a malformed connection string
        /// throws ArgumentException here instead of returning false; the connection is left closed
        /// afterwards.
        /// </summary>
        public static bool TestConnection(string sqlConnString)
        {

            SqlConnection sqlConn = new SqlConnection(sqlConnString);
            return CanOpenSQLConnection(sqlConn);
        }

        public static ACADatabase GetDatabase(string sqlConnString, string sDatabase)
        {

            // The connection is opened and handed to ACADatabase without being closed here; a
            // failed Open throws to the caller.
            SqlConnection sqlConn = new SqlConnection(sqlConnString);
            sqlConn.Open();

            return new ACADatabase(sDatabase, sqlConn);
        }

        /// <summary>
        /// ListDatabases returns lower-cased names, which is why the checks use lower case while
        /// ACADatabase receives the mixed-case names. Only these four names are ever returned, in
        /// this fixed order.
        /// </summary>
        public static List<ACADatabase> GetDatabases(SqlConnection sqlConn)
        {
            List<ACADatabase> databases = new List<ACADatabase>();
            List<string> aListAllDatabases = ListDatabases(sqlConn);
            if (aListAllDatabases.Contains("ostdb"))
            {
                databases.Add(new ACADatabase("OSTdb", sqlConn));
            }
            if (aListAllDatabases.Contains("oscdb"))
            {
                databases.Add(new ACADatabase("OSCdb", sqlConn));
            }
            if (aListAllDatabases.Contains("storelogix"))
            {
                databases.Add(new ACADatabase("Storelogix", sqlConn));
            }
            if (aListAllDatabases.Contains("winwa"))
            {
                databases.Add(new ACADatabase("WinWa", sqlConn));
            }
            return databases;
        }

        /// <summary>
        /// Any failure, including a missing instance, is logged and gives an empty list. The
        /// finally block closes the connection that the returned ACADatabase objects were built
        /// with.
        /// </summary>
        public static List<ACADatabase> GetDatabases(string sqlConnString)
        {
            List<ACADatabase> hListOfDatabasesInInstance;
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = new SqlConnection(sqlConnString);
                sqlConn.Open();   // throws an excpetion if this instance does not exist
                hListOfDatabasesInInstance = GetDatabases(sqlConn);
            }
            catch (Exception e)
            {
                TheLog.WriteLine("SQL Server instance not found: " + e.Message);
                hListOfDatabasesInInstance = new List<ACADatabase>();
            }
            finally
            {
                if (sqlConn != null)
                    sqlConn.Close();
            }
            return hListOfDatabasesInInstance;
        }


        /// <summary>
        /// Determines if the SQL Server Agent Service is running on the local SQL server instance.
        /// </summary>
        /// <param name="sqlConn">SQL connection object</param>
        /// <returns>Returns true if the SQL Agent service is running, or false if it isn't</returns>
        public static bool IsSQLServer2008AgentConnected(SqlConnection sqlConn)
        {
            try
            {
                string sAgentStatus = GetSQLServer2008AgentStatus(sqlConn);

                return (sAgentStatus != null) && (!sAgentStatus.Equals("RUNNABLE", StringComparison.InvariantCultureIgnoreCase));

            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetSQLServer2008AgentStatus(SqlConnection sqlConn)
        {
            TheLog.WriteLine("Get the SQL Server Agent status");

            try
            {
                string sCommand = "SELECT status FROM MASTER.dbo.sysprocesses WHERE program_name = N'SQLAgent - Generic Refresher'";
                SqlCommand command = new SqlCommand(sCommand, sqlConn);
                command.CommandTimeout = 3600;
                // The cast accepts null, which is what ExecuteScalar returns when no such process
                // row exists; a query error is logged as a warning and also yields null.
                string sAgentStatus = (string)command.ExecuteScalar();
                if (sAgentStatus != null)
                {
                    TheLog.WriteLine("SQL Server Agent status: " + sAgentStatus);
                }
                else
                {
                    TheLog.WriteLine("SQL Server Agent status: NULL");
                }
                return sAgentStatus;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Warning, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each data or log file that exists is moved to the matching fixed folder under
        /// c:\SQLArray, keeping its file name. Files that do not exist, and files of other types,
        /// are skipped. The returned targets keep the order of database.Files, which is the list
        /// shape AttachDb takes.
        /// </summary>
        public static List<string> MoveFilesToSqlArray(ACADatabase database)
        {
            TheLog.WriteLine("Moving Files to SQLArray");
            List<string> result = new List<string>();
            foreach (DatabaseFile file in database.Files)
            {
                if (File.Exists(file.FileName))
                {
                    if (file.FileType == DatabaseFileType.LogFile)
                    {
                        string sTarget = @"c:\SQLArray\Log\" + Path.GetFileName(file.FileName);
                        // File.Move throws when the target folder is missing or the target file
                        // already exists. Nothing is caught, so files moved before the throw stay
                        // moved and the list built so far is lost.
                        File.Move(file.FileName, sTarget);
                        result.Add(sTarget);
                        TheLog.WriteLine(file.FileName + " moved to " + sTarget);
                    }
                    if (file.FileType == DatabaseFileType.DataFile)
                    {
                        string sTarget = @"c:\SQLArray\Data\" + Path.GetFileName(file.FileName);
                        File.Move(file.FileName, sTarget);
                        result.Add(sTarget);
                        TheLog.WriteLine(file.FileName + " moved to " + sTarget);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A missing directory counts as success. Files run in name order, and the result is true
        /// only when every file ran without error.
        /// </summary>
        public static bool RunSqlFiles(string sDirectory, SqlConnection sqlConn)
        {
            bool bRet = true;
            if (!Directory.Exists(sDirectory))
            {
                TheLog.WriteLine("Directory <{0}> not found, skipping SQL File execution", sDirectory);
                return true;    // not an error
            }

            DirectoryInfo directory = new DirectoryInfo(sDirectory);
            FileInfo[] files = directory.GetFiles("*.sql");
            // alphabetical sort
            Array.Sort(files, new FileNameComparer());
            foreach (FileInfo file in files)
            {
                // Because && short-circuits, once one file fails, RunSqlFile is no longer called,
                // so later files in the sorted order are skipped rather than attempted.
                bRet = bRet && RunSqlFile(file, sqlConn);
            }
            return bRet;
        }

        public class FileNameComparer : IComparer<FileInfo>
        {
            /// <summary>
            /// String.CompareTo compares with the current culture, not numerically: "10_a.sql"
            /// sorts before "2_b.sql", so scripts need zero-padded prefixes to run in numeric
            /// order.
            /// </summary>
            public int Compare(FileInfo x, FileInfo y)
            {
                return x.Name.CompareTo(y.Name);
            }
        }

        /// <summary>
        /// The whole file is sent as one command with a one-hour timeout. Any exception, including
        /// a read error, is logged with its message and gives false.
        /// </summary>
        private static bool RunSqlFile(FileInfo file, SqlConnection sqlConn)
        {
            try
            {
                TheLog.WriteLine(string.Format("Executing sql file {0}", Path.GetFileName(file.FullName)));

                if (!file.Exists)
                {
                    TheLog.WriteLine(LogType.Error, "File not found: {0}", file.FullName);
                    return false;
                }

                string sCommand = File.ReadAllText(file.FullName);
                SqlCommand command = new SqlCommand(sCommand, sqlConn);
                command.CommandTimeout = 3600;
                command.ExecuteNonQuery();
                return true;

            }
            catch (Exception e)
            {
                TheLog.WriteLine(string.Format("RunSqlFile({0}) failed: {1}", Path.GetFileName(file.FullName), e.Message));
                return false;
            }



        }

        /// <summary>
        /// Returns an empty list when the instance cannot be opened. The list is fully built before
        /// the finally block closes the connection, so closing does not affect the result.
        /// </summary>
        public static IEnumerable<string> ListDatabases(string sqlConnString)
        {
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = new SqlConnection(sqlConnString);
                sqlConn.Open();   // throws an excpetion if this instance does not exist
                return ListDatabases(sqlConn);
            }
            catch (Exception e)
            {
                TheLog.WriteLine("SQL Server instance not found: " + e.Message);
                return new List<string>();
            }
            finally
            {
                if (sqlConn != null)
                    sqlConn.Close();
            }
        }

        /// <summary>
        /// Retrieves a list of all objects (i.e. databases) stored in the SQL Server instance provided.
        /// </summary>
        /// <returns>A list of objects.</returns>
        public static List<string> ListDatabases(SqlConnection sqlConn)
        {
            SqlCommand command = new SqlCommand("select name from master..sysdatabases", sqlConn);
            command.CommandTimeout = 3600;

            SqlDataReader reader = command.ExecuteReader();
            List<string> hListOfNames = new List<string>();
            while (reader.Read())
            {
                hListOfNames.Add(reader["name"].ToString().ToLower());
            }
            reader.Close();
            return hListOfNames;
        }

        /// <summary>
        /// Checks the specified database for data corruption errors.
        /// </summary>
        /// <returns>Returns the list of errors found, empty if the database was checked without errors</returns>
        public static List<string> CheckDbForErrors(string sDatabase, SqlConnection sqlConn)
        {
            TheLog.WriteLine("Checking database for errors");
            try {
                SqlCommand command = new SqlCommand(@"DBCC CHECKDB(@dbname) WITH TABLERESULTS,NO_INFOMSGS", sqlConn);
                command.CommandTimeout = 3600;

                command.Parameters.Add(new SqlParameter("@dbname", sDatabase));
                SqlDataReader reader = command.ExecuteReader();
                List<string> listOfMessages = new List<string>();
                List<string> listOfErrors = new List<string>();
                while (reader.Read())
                {
                    string sLevel = reader["level"].ToString();
                    int nLevel = int.Parse(sLevel);
                    if (nLevel > 10)
                    {
                        string sError = reader["MessageText"].ToString();
                        listOfErrors.Add(sError);
                        TheLog.WriteLine("ERROR: " + sError);
                    }
                    else
                    {
                        listOfMessages.Add(reader["MessageText"].ToString());
                    }
                }
                reader.Close();
                return listOfErrors;
            }
            catch (Exception e)
            {
                return new List<string>() { e.ToString() };
            }
        }

        /// <summary>
        /// Retrieves the number of open connections to the requested database.
        /// </summary>
        /// <param name="sDatabase">The database to be tested for connections.</param>
        /// <param name="sqlConn">An SqlConnection object.</param>
        /// <returns>Returns the number of open connections, or -1 if an error occurred.</returns>
        public static int GetOpenConnections(string sDatabase, SqlConnection sqlConn)
        {
            TheLog.WriteLine("Checking for open connections to " + sDatabase);
            try
            {
                SqlCommand command = new SqlCommand(@"select count(SPId) from MASTER..SysProcesses WHERE DBId = DB_ID(@dbname);", sqlConn);
                command.CommandTimeout = 3600;

                command.Parameters.Add(new SqlParameter("@dbname", sDatabase));
                int openConnections = (int)command.ExecuteScalar();
                TheLog.WriteLine(openConnections + " connections open to " + sDatabase);
                return openConnections;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Detaches the requested database.
        /// </summary>
        /// <param name="sDatabase">The database to be detached.</param>
        /// <param name="sqlConn">An SqlConnection object.</param>
        /// <returns>Returns true if the database was detached, or false if the database was not detached successfully.</returns>
        public static bool DetachDb(string sDatabase, SqlConnection sqlConn)
        {
            TheLog.WriteLine("Detaching database: " + sDatabase);
            try
            {
                SqlCommand command = new SqlCommand(@"sp_detach_db", sqlConn);
                command.CommandTimeout = 3600;

                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@dbname", sDatabase));
                // For a ReturnValue parameter the name is not sent to the server, so "@ret" only
                // labels the parameter on the client side.
                SqlParameter returnValue = command.Parameters.Add("@ret", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;
                command.ExecuteNonQuery();
                int returnVal = (int)returnValue.Value;
                bool isDetached = (returnVal == 0);
                if (returnVal != 0)
                {
                    TheLog.WriteLine("Detach failed for database: " + sDatabase);
                }
                return isDetached;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Attaches the specified database, using the files specified in the list of files provided.
        /// </summary>
        /// <param name="sDatabase">The database to be attached.</param>
        /// <param name="files">A list of files to be used to attach the database to the SQL Server instance.</param>
        /// <param name="sqlConn">An SqlConnection object.</param>
        /// <returns>Returns true if the database was attached, or false if the database was not attached successfully.</returns>
        public static bool AttachDb(string sDatabase, List<string> files, SqlConnection sqlConn)
        {
            TheLog.WriteLine("Attaching database: " + sDatabase);
            try
            {
                SqlCommand command = new SqlCommand(@"sp_attach_db ", sqlConn);
                command.CommandTimeout = 3600;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@dbname", sDatabase));
                for (int i = 0; i < files.Count; i++)
                {
                    command.Parameters.Add(new SqlParameter("@filename" + (i + 1), files[i]));
                }
                SqlParameter returnValue = command.Parameters.Add("@ret", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;
                command.ExecuteNonQuery();
                int returnVal = (int)returnValue.Value;
                bool isAttached = (returnVal == 0);
                if (returnVal != 0)
                {
                    TheLog.WriteLine("Attach failed for database: " + sDatabase);
                }
                return isAttached;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Executes the SQL script file stored at the specified file path
        /// </summary>
        /// <param name="sScriptFile">File path to the SQL script file</param>
        /// <param name="sServer">SQL Server to use, e.g. ".\SQLEXPRESS"</param>
        /// <param name="sDatabase">The database, e.g. "OSC_NET"</param>
        /// <returns>Query output</returns>
        public static string ExecuteScriptLocal(string sScriptFile, string sServer, string sDatabase)
        {
            TheLog.WriteLine("Executing script {0} on {1} -> {2}", Path.GetFileName(sScriptFile), sServer, sDatabase);
            
            // Microsoft SQL Server 2008 have a new SQLCMD.Exe tool instead of OSQL.Exe. SQLCmd.Exe is compatible and works the same as OSQL.Exe. 
            // https://docs.microsoft.com/de-de/sql/ssms/scripting/use-the-sqlcmd-utility
            // Microsoft SQL Server 2008 : installed at C:\Program Files\Microsoft SQL Server\100\Tools\Binn
            string sOSQLPath = PathToOSQL();
            if (sOSQLPath == null)
            {
                throw new Exception("OSQL Not found");
            }
            if(!File.Exists(sScriptFile))
            {
                throw new Exception(string.Format("Script file '{0}' not found", sScriptFile));
            }

            // set the output file
            string sTempFolder = Path.GetTempPath(); 
            // The file name is fixed, so every call shares the same file in the temp folder and
            // deletes the previous result before running.
            string sResultFile = Path.Combine(sTempFolder, "TmpSQL.txt");
            // Delete leftover results
            File.Delete(sResultFile);

            // Run the SQL Command
            string sCommandLineArgs = string.Format("-n -S {0} -d {1} -E -i \"{2}\" -u -o \"{3}\"", 
                                        sServer, sDatabase, sScriptFile, sResultFile);
            // Logging is turned off for RunProcess, so the command line is not logged. RunProcess
            // already maps the exit code noted there to 0 before it is checked here.
            int nError = RunProcess(sOSQLPath, sCommandLineArgs, false);
            TheLog.WriteLine("Exitcode: " + nError);

            // Check for errors and output the executed SQL Commands
            string strQueryOutput;
            if (File.Exists(sResultFile))
            {
                strQueryOutput = File.ReadAllText(sResultFile).Trim();
            }
            else
            {
                // This check comes before the exit-code check, so a run that produced no output
                // file always throws this message, whatever its exit code.
                throw new Exception("Result file not found, script not executed");
            }

            if (nError != 0)
            {
                // log & throw the error
                TheLog.WriteLine(LogType.Error, strQueryOutput);
                throw new Exception("Execute script failed with code: "+nError);
            }
            return strQueryOutput;
        }


        /// <summary>
        /// Get the SQL Server Binn path form the Registry
        /// </summary>
        /// <returns></returns>
        public static string PathToBinn()
        {
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            RegistryKey subKey = null;
            // subKey starts as null, so this first lookup always runs.
            if (subKey == null)
                subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\120\Tools\ClientSetup");
            if (subKey == null)
                subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\110\Tools\ClientSetup");
            if (subKey == null)
                subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\100\Tools\ClientSetup");
            if (subKey == null)
                subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\90\Tools\ClientSetup");
            if (subKey == null)
                subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup");

            if (subKey != null)
            {
                var sPath = subKey.GetValue("Path") as string;
                var sSQLPath = subKey.GetValue("SQLPath") as string;
                // "Path" wins over "SQLPath". For example, SQLPath "C:\X\100\Tools" with no Path
                // gives "C:\X\100\Tools\Binn".
                if (sPath != null) return sPath;
                if (sSQLPath != null) { return Path.Combine(sSQLPath, "Binn"); }
            }
            return null;
        }

        /// <summary>
        /// Get the (full path) to the SQL Server Command Line (SQLCMD.exe / OSQL.exe)
        /// </summary>
        /// <returns>Null if neither tool could be found</returns>
        public static string PathToOSQL()
        {
            // Both candidate tools are looked for only in the single folder PathToBinn returns, so
            // no other installed version is searched.
            string sBinPath = PathToBinn();
            if (sBinPath == null) { return null; }
            string sOSQLPath = Path.Combine(sBinPath, "OSQL.exe");
            string sSQLCMDPath = Path.Combine(sBinPath, "SQLCMD.exe");
            // Prefer the new sqlcmd.exe
            if (File.Exists(sSQLCMDPath)) { return sSQLCMDPath; }
            // else fallback to osql.exe
            if (File.Exists(sOSQLPath)) { return sOSQLPath; }
            // not found
            return null;
        }

        #endregion

        #region External process calls

        /// <summary>
        /// Starts the process and blocks with no timeout until it exits, then returns its exit
        /// code. The command line is logged only when bWriteToLog is set.
        /// </summary>
        public static int RunProcess(string sProcess, string sArguments, bool bWriteToLog)
        {
            if (bWriteToLog) TheLog.WriteLine("Running {0} {1}", sProcess, sArguments);
            // Setup Process StartInformation
            ProcessStartInfo info = new ProcessStartInfo(sProcess, sArguments);
            // With UseShellExecute true, output cannot be redirected, which is why
            // ExecuteScriptLocal has the tool write to a file. The window is hidden through
            // WindowStyle, since CreateNoWindow only takes effect without shell execute.
            info.UseShellExecute = true;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;

            // Start the process and wait for it to exit.
            Process p = Process.Start(info);
            p.WaitForExit();

            int nExitCode;
            try
            {
                nExitCode = p.ExitCode;

                // we got no real returncode when OSQL ist terminated even when the Exit-Code is -2146234327 (= 0x80131509 (= CORSEC_E_NO_EXEC_PERM)).
                if (nExitCode == -2146234327) 
                    nExitCode = 0;
            }
            catch (Exception)
            {
                // A failure to read the exit code is reported as 123 instead of being thrown.
                nExitCode = 123;
            }
            p.Close();
            if (bWriteToLog) TheLog.WriteLine("Process returned '{0}'", nExitCode);
            return nExitCode;
        }

        #endregion

        #region C# Backup function

        public static bool BackupDatabase(SqlConnection sqlConn, string sDatabase, string sBackupFile)
        {
            // BACKUP DATABASE accepts variables for the database name and the target file, so both
            // values are bound as parameters rather than pasted into the text. WITH INIT
            // overwrites any backup sets already in the file.
            string sSQLCommand = @"BACKUP DATABASE @dbname TO DISK = @backupFile WITH INIT";
            SqlCommand mySqlCommand = new SqlCommand(sSQLCommand, sqlConn);
            // Backups can take longer than 30 seconds.
            mySqlCommand.CommandTimeout = 10000;

            mySqlCommand.Parameters.Add(new SqlParameter("@dbname", sDatabase));
            mySqlCommand.Parameters.Add(new SqlParameter("@backupFile", sBackupFile));
            mySqlCommand.ExecuteScalar();

            // Always returns true; any failure surfaces as an exception from ExecuteScalar instead
            // of a false result.
            return true;
        }

        #endregion
    }
}
