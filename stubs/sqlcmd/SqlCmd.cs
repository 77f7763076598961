// Stand-in for SQLCMD.exe, SQL Server's command-line tool, which this machine lacks. It is not
// sqlcmd: it takes only the options that the library passes, -n, -S <server>, -d <database>, -E,
// -i <script>, -u and -o <result file>. It connects through SqlClient (for -E, the trusted login,
// as the current user with a SQL login, which the SQL Server stand-in takes), runs the batches of
// the script, split at GO lines, and writes each row's values and each error to the result file
// (in Unicode for -u). Its exit code is 0, or 1 when a batch failed.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class SqlCmd {
    static int Main(string[] args) {
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
            options[args[i]] = new[] { "-S", "-d", "-i", "-o" }.Contains(args[i]) && i + 1 < args.Length ? args[++i] : "";

        int nExit = 0;
        Encoding encoding = options.ContainsKey("-u") ? Encoding.Unicode : Encoding.Default;
        using (StreamWriter output = new StreamWriter(options["-o"], false, encoding)) {
            try {
                string sConnection = string.Format("Data Source={0};Initial Catalog={1};User Id={2};Password=;Pooling=false",
                    options["-S"], options.ContainsKey("-d") ? options["-d"] : "master", Environment.UserName);
                using (SqlConnection sqlConn = new SqlConnection(sConnection)) {
                    sqlConn.Open();
                    string sScript = File.ReadAllText(options["-i"]);
                    foreach (string sBatch in Regex.Split(sScript, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)) {
                        if (sBatch.Trim() == "")
                            continue;
                        try {
                            using (SqlDataReader reader = new SqlCommand(sBatch, sqlConn).ExecuteReader()) {
                                do {
                                    while (reader.Read())
                                        output.WriteLine(string.Join(" ", Enumerable.Range(0, reader.FieldCount)
                                            .Select(c => reader.IsDBNull(c) ? "NULL" : Convert.ToString(reader.GetValue(c)))));
                                } while (reader.NextResult());
                            }
                        }
                        catch (SqlException e) {
                            output.WriteLine(e.Message);
                            nExit = 1;
                        }
                    }
                }
            }
            catch (Exception e) {
                output.WriteLine(e.Message);
                nExit = 1;
            }
        }
        return nExit;
    }
}
