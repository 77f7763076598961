using System.Collections.Generic;
using System.Data.SqlClient;

namespace Garranix.Classes {
    /// <summary>
    /// A database of the instance with its files. The files are read once, when the object is
    /// made, since the connection may be closed afterwards.
    /// </summary>
    public class ACADatabase {
        public string Name { get; private set; }
        public List<DatabaseFile> Files { get; private set; }

        public ACADatabase(string sName, SqlConnection sqlConn) {
            Name = sName;
            Files = new List<DatabaseFile>();

            SqlCommand command = new SqlCommand("select filename, groupid from master..sysaltfiles where dbid = DB_ID(@dbname)", sqlConn);
            command.Parameters.Add(new SqlParameter("@dbname", sName));
            using (SqlDataReader reader = command.ExecuteReader()) {
                while (reader.Read()) {
                    // filename is a fixed-width column, padded with blanks. Group 0 holds the log.
                    DatabaseFileType type = SafeParser.ToInt(reader["groupid"], -1) == 0 ? DatabaseFileType.LogFile : DatabaseFileType.DataFile;
                    Files.Add(new DatabaseFile(reader["filename"].ToString().TrimEnd(), type));
                }
            }
        }
    }

    public class DatabaseFile {
        public string FileName { get; private set; }
        public DatabaseFileType FileType { get; private set; }

        public DatabaseFile(string sFileName, DatabaseFileType fileType) {
            FileName = sFileName;
            FileType = fileType;
        }
    }
}
