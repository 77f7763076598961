using System;

namespace Garranix.Classes {
    /// <summary>
    /// Stores the SQL versioning information, including
    /// the version string returned from @@VERSION, as well as a
    /// .NET Version object.
    /// </summary>
    public class SQLVersionInfo {
        public bool ConnectionSucceeded;
        public string VersionString;
        public Version Version;
/// <summary>
/// SqlSPLevel is the service pack level passed in by the caller. It is stored unchanged.
/// </summary>
public int SqlSPLevel;

        /// <summary>
        /// Instantiate this object.
        /// </summary>
        /// <param name="bConnectionSucceeded">Did the connection to the SQL server succeed?</param>
        /// <param name="sVersion">What version string was returned by @@VERSION?</param>
        public SQLVersionInfo(bool bConnectionSucceeded, string sVersion, Version vVersion, int nSqlSPLevel) {
            ConnectionSucceeded = bConnectionSucceeded;
            VersionString = sVersion;
            Version = vVersion;
			SqlSPLevel = nSqlSPLevel;
        }
    }
}
