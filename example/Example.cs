using System;
using System.Data.SqlClient;
using Garranix.Classes;

/// <summary>
/// Example.exe &lt;data source&gt; &lt;user&gt; &lt;password&gt; [folder of .sql files]: runs the folder's
/// files, then prints the server's version and the application databases with their files and
/// their check.
/// </summary>
static class Example {
    static int Main(string[] args) {
        if (args.Length < 3) {
            Console.WriteLine("Example.exe <data source> <user> <password> [folder of .sql files]");
            return 2;
        }
        string sConnection = string.Format("Data Source={0};Initial Catalog=master;User Id={1};Password={2};Pooling=false", args[0], args[1], args[2]);
        SqlConnection sqlConn = ObteTor.ConnectToSQL(null, sConnection);
        if (sqlConn == null)
            return 1;

        if (args.Length > 3 && !ObteTor.RunSqlFiles(args[3], sqlConn))
            Console.WriteLine("A .sql file failed");

        SQLVersionInfo version = ObteTor.GetSQLVersion(args[0], args[1], args[2]);
        Console.WriteLine("Version {0}, service pack {1}", version.Version, version.SqlSPLevel);

        foreach (ACADatabase database in ObteTor.GetDatabases(sConnection)) {
            Console.WriteLine("Database {0}", database.Name);
            foreach (DatabaseFile file in database.Files)
                Console.WriteLine("  {0} {1}", file.FileType, file.FileName);
            foreach (string sError in ObteTor.CheckDbForErrors(database.Name, sqlConn))
                Console.WriteLine("  error: {0}", sError);
        }
        sqlConn.Close();
        return 0;
    }
}
