/*
 * Wraps one SQL Server Agent job, named at construction, and works on it through msdb stored
 * procedures over a SqlConnection supplied by the caller, to read, start, enable or delete it. The
 * constructor calls RefreshJobInfo, which runs sp_help_job and copies the first returned row into
 * the read-only properties, and Exists records whether that lookup found a row. DeleteJob,
 * StartJob and EnableJob return false at once when Exists is false, and otherwise pass the stored
 * name to their procedure. StartJob can poll RefreshJobInfo to wait for the job to finish.
 */
using System;
using System.Data.SqlClient;

namespace Garranix.Classes{
    public class RSDSQLServerJob {
        /// <summary>
        /// Not opened or disposed here; the caller owns its lifetime and must have it open before
        /// any method runs.
        /// </summary>
        private readonly SqlConnection sqlConnection;

        public RSDSQLServerJob(SqlConnection sqlConnection, string sJobName) {
            this.sqlConnection = sqlConnection;
            name = sJobName;

            // Exists is set only here; later calls to RefreshJobInfo do not change it.
            Exists = RefreshJobInfo();
        }

        public string category { get; private set; }
        public SQLJobStatus current_execution_status { get; private set; }
        public string current_execution_step { get; private set; }
        public string current_retry_attempt { get; private set; }
        public DateTime date_created { get; private set; }
        public DateTime date_modified { get; private set; }
        public int delete_level { get; private set; }
        public string description { get; private set; }
        public int enabled { get; private set; }
        public int has_schedule { get; private set; }
        public int has_step { get; private set; }
        public int has_target { get; private set; }
        public string job_id { get; private set; }
        public int last_run_date { get; private set; }
        public SQLJobLastRunStatus last_run_outcome { get; private set; }
        public int last_run_time { get; private set; }
        public string name { get; private set; }
        public int next_run_date { get; private set; }
        public int next_run_schedule_id { get; private set; }
        public int next_run_time { get; private set; }
        public string notify_email_operator { get; private set; }
        public int notify_level_email { get; private set; }
        public int notify_level_eventlog { get; private set; }
        public int notify_level_netsend { get; private set; }
        public int notify_level_page { get; private set; }

        public string notify_netsend_operator { get; private set; }
        public string notify_page_operator { get; private set; }

        public string originating_server { get; private set; }
        public string owner { get; private set; }

        public int start_step_id { get; private set; }
        public int type { get; private set; }
        public int version_number { get; private set; }
        public bool Exists { get; private set; }


        /// <summary>
        /// Returns true after copying the first row only. An empty result set falls through to the
        /// final false, and any exception is logged and also gives false.
        /// </summary>
        public bool RefreshJobInfo() {
            SqlCommand cmd = sqlConnection.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "msdb..sp_help_job";

            // Each procedure call identifies the job by name only, never by job_id.
            SqlParameter prmName = cmd.Parameters.Add("@job_name", System.Data.SqlDbType.VarChar);
            prmName.Direction = System.Data.ParameterDirection.Input;
            prmName.Value = name;

            SqlParameter prmAspect = cmd.Parameters.Add("@job_aspect", System.Data.SqlDbType.VarChar);
            prmAspect.Direction = System.Data.ParameterDirection.Input;
            prmAspect.Value = "JOB";


            SqlDataReader objReader = null;
            try {
                objReader = cmd.ExecuteReader();

                while (objReader.Read()) {
                    // The value is unboxed straight to int, so a NULL column throws
                    // InvalidCastException, which the catch turns into false. The integer maps to
                    // SQLJobStatus by member position, so 4 becomes Idle.
                    current_execution_status = (SQLJobStatus) (int) objReader["current_execution_status"];
                    job_id = objReader["job_id"].ToString();
                    originating_server = objReader["originating_server"] as string;
                    // The name is replaced by the value stored on the server, and later procedure
                    // calls use that value.
                    name = objReader["name"] as string;
                    // -1 is the fallback handed to SafeParser.ToInt for a value it cannot turn
                    // into a number; the dates fall back to DateTime.MinValue in the same way.
                    enabled = SafeParser.ToInt(objReader["enabled"], -1);
                    description = objReader["description"] as string;
                    start_step_id = SafeParser.ToInt(objReader["start_step_id"], -1);
                    category = objReader["category"] as string;
                    owner = objReader["owner"] as string;
                    notify_level_eventlog = SafeParser.ToInt(objReader["notify_level_eventlog"], -1);
                    notify_level_email = SafeParser.ToInt(objReader["notify_level_email"], -1);
                    notify_level_netsend = SafeParser.ToInt(objReader["notify_level_netsend"], -1);
                    notify_level_page = SafeParser.ToInt(objReader["notify_level_page"], -1);
                    notify_email_operator = objReader["notify_email_operator"] as string;
                    notify_netsend_operator = objReader["notify_netsend_operator"] as string;
                    notify_page_operator = objReader["notify_page_operator"] as string;
                    delete_level = SafeParser.ToInt(objReader["delete_level"], -1);
                    date_created = SafeParser.ToDateTime(objReader["date_created"], DateTime.MinValue);
                    date_modified = SafeParser.ToDateTime(objReader["date_modified"], DateTime.MinValue);
                    version_number = SafeParser.ToInt(objReader["version_number"], -1);
                    last_run_date = SafeParser.ToInt(objReader["last_run_date"], -1);
                    last_run_time = SafeParser.ToInt(objReader["last_run_time"], -1);
                    // An outcome of 5 becomes Unknown, which StartJob reads as no finished run
                    // yet.
                    last_run_outcome = (SQLJobLastRunStatus) SafeParser.ToInt(objReader["last_run_outcome"], -1);
                    next_run_date = SafeParser.ToInt(objReader["next_run_date"], -1);
                    next_run_time = SafeParser.ToInt(objReader["next_run_time"], -1);
                    next_run_schedule_id = SafeParser.ToInt(objReader["next_run_schedule_id"], -1);
                    current_execution_step = objReader["current_execution_step"] as string;
                    // ToString turns a DBNull into an empty string rather than null.
                    current_retry_attempt = objReader["current_retry_attempt"].ToString();
                    has_step = SafeParser.ToInt(objReader["has_step"], -1);
                    has_schedule = SafeParser.ToInt(objReader["has_schedule"], -1);
                    has_target = SafeParser.ToInt(objReader["has_target"], -1);
                    type = SafeParser.ToInt(objReader["type"], -1);

                    return true;
                }
            }
            catch(Exception ex){
                TheLog.WriteLine("Unable to retreive job info: {0}", ex.Message);
                return false;
            }
            finally{
                // The reader is closed even on the early return inside the loop, which frees the
                // connection for the next command.
                if (objReader != null) objReader.Close();
            }

            return false;
        }


        /// <summary>
        /// Unlike RefreshJobInfo, this method catches no errors, so a failure in the procedure
        /// reaches the caller as an exception.
        /// </summary>
        public bool DeleteJob() {
            if (!Exists)
                return false;

            SqlCommand cmd = sqlConnection.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "msdb..sp_delete_job";

            SqlParameter prmName = cmd.Parameters.Add("@job_name", System.Data.SqlDbType.VarChar);
            prmName.Direction = System.Data.ParameterDirection.Input;
            prmName.Value = name;

            cmd.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// With bWait false it returns true as soon as sp_start_job returns. With bWait true it
        /// polls every 10 seconds and returns true once the job is Idle with a known last outcome.
        /// It returns false on a failed refresh or on either timeout.
        /// </summary>
        public bool StartJob(bool bWait) {
            if (!Exists)
                return false;

            SqlCommand cmd = sqlConnection.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "msdb..sp_start_job";

            SqlParameter prmName = cmd.Parameters.Add("@job_name", System.Data.SqlDbType.VarChar);
            prmName.Direction = System.Data.ParameterDirection.Input;
            prmName.Value = name;

            cmd.ExecuteNonQuery();
            // Counts the 10-second polls that have finished; dividing it by 6 gives the minutes
            // shown in the log messages.
            int nLoopCounter = 0;

            while (bWait) {
                // wait 10 seconds
                System.Threading.Thread.Sleep(10000);

                // A failed refresh leaves only stale status fields, so the wait ends as failed.
                if (!RefreshJobInfo())
                    return false;

                // idle and either finished or not yet started?
                if (current_execution_status == SQLJobStatus.Idle && last_run_outcome != SQLJobLastRunStatus.Unknown) {
                    return true;
                }
                nLoopCounter++;
                
                // timeout after 5 minutes
                if (current_execution_status == SQLJobStatus.Idle && last_run_outcome == SQLJobLastRunStatus.Unknown && (nLoopCounter == 30)) {
                    TheLog.WriteLine("Timeout '{2}min' waiting for job '{0}' to return status, current status '{1}'", name, current_execution_status, nLoopCounter / 6);
                    return false;
                }
                
                // something prolly failed, timeout after 24 hours
                if (nLoopCounter == 24 * 60 * 60 / 10) {
                    TheLog.WriteLine("Timeout '{2}min' waiting for job '{0}' to finish, current status '{1}'", name, current_execution_status, nLoopCounter / 6);
                    return false;
                }
            }

            // Reached only when bWait is false, because the loop exits only through its returns.
            return true;
        }

        /// <summary>
        /// Sets the job's enabled flag through sp_update_job. The local enabled property keeps its
        /// old value until RefreshJobInfo runs again.
        /// </summary>
        public bool EnableJob(bool bEnabled)
        {
            if (!Exists)
                return false;

            SqlCommand cmd = sqlConnection.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "msdb..sp_update_job";

            SqlParameter prmName = cmd.Parameters.Add("@job_name", System.Data.SqlDbType.VarChar);
            prmName.Direction = System.Data.ParameterDirection.Input;
            prmName.Value = name;

            SqlParameter prmEnabled = cmd.Parameters.Add("@enabled", System.Data.SqlDbType.Int);
            prmEnabled.Direction = System.Data.ParameterDirection.Input;
            // A string is given for an Int parameter, and it is sent as 1 or 0.
            prmEnabled.Value = bEnabled ? "1" : "0";

            cmd.ExecuteNonQuery();
            return true;
        }

    }
}
