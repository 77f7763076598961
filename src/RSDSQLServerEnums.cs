/*
 * Enumerations shared by the SQL Server helper classes: server version steps, database file kinds,
 * instance kinds, and the status codes of SQL Agent jobs. The job enums are filled by casting raw
 * integers, so each member's numeric value, implicit or explicit, must match the number it
 * decodes.
 */
using System;

namespace Garranix.Classes {
    public enum SqlServerVersion {
        Unknown,
        SqlServer6,
        SqlServer6SP1,
        SqlServer6SP2,
        SqlServer6SP3,
        SqlServer65,
        SqlServer65SP1,
        SqlServer65SP2,
        SqlServer65SP3Bad,
        SqlServer65SP3,
        SqlServer65SP4,
        SqlServer65_Site_Server3,
        SqlServer65SP5,
        SqlServer65SP5a,
        SqlServer7,
        SqlServer7SP1,
        SqlServer7SP2,
        SqlServer7SP3,
        SqlServer7SP4,
        SqlServer2000,
        SqlServer2000SP1,
        SqlServer2000SP2,
        SqlServer2000SP3,
        SqlServer2000SP4,
        SqlServer2005,
        SqlServer2005SP1,
        SqlServer2005SP2,
        SqlServer2005SP3,
        SqlServer2008,
        SqlServer2008SP1,
        SqlServer2008SP2,
        SqlServer2008R2
    };

    public enum DatabaseFileType {
        DataFile = 1,
        LogFile = 0,
    };

    /// <summary>
    /// The values are separate bits, so a mask such as SQL | RS (6) holds two instance kinds at
    /// once.
    /// </summary>
    [Flags]
    public enum InstanceType {
        SQL = 0x04,
        OLAP = 0x01,
        RS = 0x02
    };

    public enum SQLJobStatus {
        Unknown,
        Executing,
        WaitingForThread,
        BetweenRetries,
        Idle,
        Suspended,
        obsolete,
        PerformingCompletion
    };

    public enum SQLJobLastRunStatus {
        Failed,
        Succeeded,
        Canceled = 3,
        Unknown = 5,
    };

    enum LogType {
        Info,
        Warning,
        Error
    };
}
