// Stand-in for SQL Server, for tests and tries on a machine that has none. It is not SQL Server:
// it takes TDS 7.4 connections on 127.0.0.1 (no encryption, any login), keeps the system tables
// that the library reads in an in-memory SQLite database (Mono.Data.Sqlite), hands other
// statements to SQLite after a few rewrites, and answers by itself the statements and procedures
// that the library sends (CREATE DATABASE, DBCC CHECKDB, BACKUP DATABASE, xp_cmdshell, the
// msdb job procedures, sp_detach_db and sp_attach_db).
//
// Usage: mono SqlServer.exe <port> <data folder> [productversion [productlevel [edition]]]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

static class SqlServer {
    const string Schema = @"
        attach ':memory:' as master;
        attach ':memory:' as msdb;
        create table master.sysdatabases (name text collate nocase, dbid integer primary key);
        create table master.sysaltfiles (dbid integer, filename text collate nocase, groupid integer);
        create table master.sysprocesses (spid integer, dbid integer, program_name text collate nocase, status text collate nocase);
        insert into master.sysdatabases (name, dbid) values ('master', 1), ('tempdb', 2), ('model', 3), ('msdb', 4);
        create table msdb.sysjobs (job_id text default (lower(hex(randomblob(16)))), originating_server text default '(local)',
            name text collate nocase, enabled integer default 1, description text, start_step_id integer default 1,
            category text default '[Uncategorized (Local)]', owner text default 'sa', notify_level_eventlog integer default 2,
            notify_level_email integer default 0, notify_level_netsend integer default 0, notify_level_page integer default 0,
            notify_email_operator text default '(unknown)', notify_netsend_operator text default '(unknown)',
            notify_page_operator text default '(unknown)', delete_level integer default 0,
            date_created text default (datetime('now', 'localtime')), date_modified text default (datetime('now', 'localtime')),
            version_number integer default 1, last_run_date integer default 0, last_run_time integer default 0,
            last_run_outcome integer default 5, next_run_date integer default 0, next_run_time integer default 0,
            next_run_schedule_id integer default 0, current_execution_status integer default 4,
            current_execution_step text default '0 (unknown)', current_retry_attempt integer default 0,
            has_step integer default 0, has_schedule integer default 0, has_target integer default 0, type integer default 1);
        create table msdb.sysjobschedules (job_id text, schedule_id integer);
        create table msdb.sysschedules (schedule_id integer primary key, name text collate nocase, enabled integer default 1);
        create table msdb.sysssispackages (name text collate nocase);";

    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
    static SqliteConnection db;
    static string sDataFolder;
    static string[] aProperties = { "11.0.7001.0", "SP4", "Express Edition" };
    static Version version;
    static int nLastSpid = 50;

    class Table {
        public string[] Columns;
        public List<object[]> Rows = new List<object[]>();
        public int Count;
    }

    class Param {
        public string Name;
        public object Value;
    }

    static void Main(string[] args) {
        int nPort = int.Parse(args[0]);
        sDataFolder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(sDataFolder);
        for (int i = 2; i < args.Length && i < 5; i++)
            aProperties[i - 2] = args[i];
        version = new Version(aProperties[0]);

        db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        Query(Schema, new List<Param>());

        TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:{0}", nPort);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            int nSpid = Interlocked.Increment(ref nLastSpid);
            new Thread(() => Serve(client, nSpid)) { IsBackground = true }.Start();
        }
    }

    // ---- connections ----

    static void Serve(TcpClient client, int nSpid) {
        // Procedures read the connection's own spid from this parameter, which SQLite never sees.
        Param spid = new Param { Name = "#spid", Value = nSpid };
        try {
            using (client) {
                Stream stream = client.GetStream();
                byte nType;
                byte[] payload;
                while ((payload = ReadMessage(stream, out nType)) != null) {
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                    if (nType == 0x12)
                        PreLogin(w);
                    else if (nType == 0x10)
                        Login(w, payload, spid);
                    else if (nType == 0x06)
                        Done(w, 0xFD, 0x20, 0);
                    else {
                        Query("update master.sysprocesses set status = 'runnable' where spid = @p0", nSpid);
                        if (nType == 0x01) {
                            int nStart = Headers(payload);
                            // The stub splits a batch at semicolons and stops at the first
                            // statement that fails. SQL Server does not split on semicolons, and
                            // after many statement-level errors it goes on with the rest of the
                            // batch.
                            bool bDone = Batch(w, Encoding.Unicode.GetString(payload, nStart, payload.Length - nStart), new List<Param> { spid }, 0xFD);
                            Done(w, 0xFD, (ushort) (bDone ? 0 : 0x02), 0);
                        }
                        else if (nType == 0x03)
                            Rpc(w, payload, spid);
                        Query("update master.sysprocesses set status = 'sleeping' where spid = @p0", nSpid);
                    }
                    Send(stream, answer.ToArray());
                }
            }
        }
        catch (Exception e) {
            if (!(e is IOException))
                Console.Error.WriteLine(e);
        }
        finally {
            Query("delete from master.sysprocesses where spid = @p0", nSpid);
        }
    }

    static byte[] ReadMessage(Stream stream, out byte nType) {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        nType = 0;
        while (true) {
            if (!ReadFully(stream, header, 8))
                return null;
            nType = header[0];
            byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFully(stream, data, data.Length))
                return null;
            message.Write(data, 0, data.Length);
            if ((header[1] & 0x01) != 0)
                return message.ToArray();
        }
    }

    static bool ReadFully(Stream stream, byte[] buffer, int nCount) {
        for (int nRead = 0, n; nRead < nCount; nRead += n)
            if ((n = stream.Read(buffer, nRead, nCount - nRead)) <= 0)
                return false;
        return true;
    }

    // Tabular results go out in packets of at most 4096 bytes, the last one marked end of message.
    static void Send(Stream stream, byte[] data) {
        int nOffset = 0;
        byte nPacket = 1;
        do {
            int nLength = Math.Min(4088, data.Length - nOffset);
            bool bLast = nOffset + nLength == data.Length;
            byte[] packet = new byte[8 + nLength];
            packet[0] = 0x04;
            packet[1] = (byte) (bLast ? 0x01 : 0x00);
            packet[2] = (byte) (packet.Length >> 8);
            packet[3] = (byte) packet.Length;
            packet[6] = nPacket++;
            Array.Copy(data, nOffset, packet, 8, nLength);
            stream.Write(packet, 0, packet.Length);
            nOffset += nLength;
        } while (nOffset < data.Length);
    }

    static void PreLogin(BinaryWriter w) {
        // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then the terminator.
        byte[][] options = {
            new byte[] { (byte) version.Major, (byte) version.Minor, (byte) (version.Build >> 8), (byte) version.Build, 0, 0 },
            new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
        byte[] ids = { 0x00, 0x01, 0x02, 0x04 };
        int nOffset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++) {
            w.Write(new byte[] { ids[i], (byte) (nOffset >> 8), (byte) nOffset, 0, (byte) options[i].Length });
            nOffset += options[i].Length;
        }
        w.Write((byte) 0xFF);
        foreach (byte[] option in options)
            w.Write(option);
    }

    static void Login(BinaryWriter w, byte[] p, Param spid) {
        string sDatabase = LoginField(p, 68);
        if (sDatabase == "")
            sDatabase = "master";
        Query(Rewrite("insert into master.sysprocesses (spid, dbid, program_name, status) values (@p0, DB_ID(@p1), @p2, 'sleeping')"),
            spid.Value, sDatabase, LoginField(p, 48));

        EnvChange(w, 1, Unicode(sDatabase, 1), Unicode("master", 1));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });

        byte[] name = Unicode("SQL Server stand-in", 1);
        w.Write((byte) 0xAD);
        w.Write((ushort) (1 + 4 + name.Length + 4));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        w.Write(name);
        w.Write(new byte[] { (byte) version.Major, (byte) version.Minor, (byte) (version.Build >> 8), (byte) version.Build });
        Done(w, 0xFD, 0, 0);
    }

    // An offset and a length in characters, both from the start of LOGIN7.
    static string LoginField(byte[] p, int nAt) {
        return Encoding.Unicode.GetString(p, p[nAt] | (p[nAt + 1] << 8), 2 * (p[nAt + 2] | (p[nAt + 3] << 8)));
    }

    static void EnvChange(BinaryWriter w, byte nType, byte[] newValue, byte[] oldValue) {
        w.Write((byte) 0xE3);
        w.Write((ushort) (1 + newValue.Length + oldValue.Length));
        w.Write(nType);
        w.Write(newValue);
        w.Write(oldValue);
    }

    // The length (of 1 or 2 bytes) in characters, then the text in UCS-2.
    static byte[] Unicode(string s, int nLengthBytes) {
        byte[] text = Encoding.Unicode.GetBytes(s);
        byte[] length = nLengthBytes == 1 ? new[] { (byte) s.Length } : BitConverter.GetBytes((ushort) s.Length);
        return length.Concat(text).ToArray();
    }

    // Batches and RPC requests start with ALL_HEADERS, whose first DWORD is its own length.
    static int Headers(byte[] p) {
        return BitConverter.ToInt32(p, 0);
    }

    // ---- requests ----

    // Runs the statements up to the first that fails; false when one failed.
    static bool Batch(BinaryWriter w, string sText, List<Param> parameters, byte nDoneToken) {
        try {
            foreach (string sStatement in Split(sText)) {
                Table table = Execute(Rewrite(sStatement), parameters);
                if (table.Columns != null)
                    Write(w, table);
                Done(w, nDoneToken, 0x11, table.Count);
            }
            return true;
        }
        catch (Exception e) {
            Error(w, e.Message);
            return false;
        }
    }

    static void Rpc(BinaryWriter w, byte[] p, Param spid) {
        BinaryReader r = new BinaryReader(new MemoryStream(p), Encoding.Unicode);
        r.ReadBytes(Headers(p));
        ushort nNameLength = r.ReadUInt16();
        string sProcedure = nNameLength == 0xFFFF ? "#" + r.ReadUInt16() : new string(r.ReadChars(nNameLength));
        r.ReadUInt16();
        List<Param> parameters = new List<Param>();
        while (r.BaseStream.Position < p.Length)
            parameters.Add(ReadParam(r));
        parameters.Add(spid);
        bool bDone;
        if (sProcedure == "#10")  // sp_executesql: the statement, the declarations, then the values
            bDone = Batch(w, (string) parameters[0].Value, parameters.Skip(2).ToList(), 0xFF);
        else  // a procedure by name, called as EXEC with its named arguments
            bDone = Batch(w, "exec " + sProcedure.Trim() + " " + string.Join(", ", parameters.Where(q => q != spid).Select(q => q.Name + " = " + q.Name)), parameters, 0xFF);
        if (bDone) {
            w.Write((byte) 0x79);
            w.Write(0);
        }
        Done(w, 0xFE, (ushort) (bDone ? 0 : 0x02), 0);
    }

    static Param ReadParam(BinaryReader r) {
        Param param = new Param { Name = new string(r.ReadChars(r.ReadByte())) };
        r.ReadByte();
        byte nType = r.ReadByte();
        if (nType == 0x26) {  // INTN
            r.ReadByte();
            byte nLength = r.ReadByte();
            param.Value = nLength == 0 ? null : nLength == 8 ? r.ReadInt64() : nLength == 4 ? r.ReadInt32() : nLength == 2 ? r.ReadInt16() : (object) (int) r.ReadByte();
            return param;
        }
        // Only integer and character parameters are read here; any other type throws
        // NotSupportedException, while SQL Server accepts all its parameter types.
        if (nType != 0xE7 && nType != 0xA7 && nType != 0xEF && nType != 0xAF)
            throw new NotSupportedException("parameter type " + nType);
        Encoding encoding = (nType & 0x40) != 0 ? Encoding.Unicode : Encoding.GetEncoding(1252);
        ushort nMax = r.ReadUInt16();
        r.ReadBytes(5);
        if (nMax != 0xFFFF) {
            ushort nLength = r.ReadUInt16();
            param.Value = nLength == 0xFFFF ? null : encoding.GetString(r.ReadBytes(nLength));
            return param;
        }
        // PLP: the total length, then chunks, each with its length, up to an empty one.
        if (r.ReadUInt64() == ulong.MaxValue)
            return param;
        MemoryStream value = new MemoryStream();
        for (int nChunk; (nChunk = r.ReadInt32()) != 0; )
            value.Write(r.ReadBytes(nChunk), 0, nChunk);
        param.Value = encoding.GetString(value.ToArray());
        return param;
    }

    // ---- answers ----

    static void Write(BinaryWriter w, Table table) {
        // A column of whole numbers goes out as int, any other as nvarchar.
        bool[] isInt = new bool[table.Columns.Length];
        // Every column goes out as int or nvarchar, whatever the query declares, so clients never
        // see the column types that SQL Server would report.
        for (int c = 0; c < isInt.Length; c++)
            isInt[c] = table.Rows.Any(row => row[c] != null) && table.Rows.All(row => row[c] == null || row[c] is long || row[c] is int);
        w.Write((byte) 0x81);
        w.Write((ushort) table.Columns.Length);
        for (int c = 0; c < isInt.Length; c++) {
            w.Write(0);
            w.Write((ushort) 0x0001);
            if (isInt[c])
                w.Write(new byte[] { 0x26, 4 });
            else {
                w.Write((byte) 0xE7);
                w.Write((ushort) 8000);
                w.Write(Collation);
            }
            w.Write(Unicode(table.Columns[c], 1));
        }
        foreach (object[] row in table.Rows) {
            w.Write((byte) 0xD1);
            for (int c = 0; c < isInt.Length; c++) {
                if (isInt[c] && row[c] == null)
                    w.Write((byte) 0);
                else if (isInt[c]) {
                    w.Write((byte) 4);
                    w.Write(Convert.ToInt32(row[c]));
                }
                else if (row[c] == null)
                    w.Write((ushort) 0xFFFF);
                else {
                    string s = Convert.ToString(row[c], CultureInfo.InvariantCulture);
                    // Text is cut at 4000 characters to fit the nvarchar(4000) column, where SQL
                    // Server would return the full value of a max column.
                    byte[] text = Encoding.Unicode.GetBytes(s.Length > 4000 ? s.Substring(0, 4000) : s);
                    w.Write((ushort) text.Length);
                    w.Write(text);
                }
            }
        }
    }

    static void Done(BinaryWriter w, byte nToken, ushort nStatus, long nCount) {
        w.Write(nToken);
        w.Write(nStatus);
        w.Write((ushort) 0);
        w.Write(nCount);
    }

    static void Error(BinaryWriter w, string sMessage) {
        byte[] message = Unicode(sMessage, 2);
        byte[] server = Unicode(Environment.MachineName, 1);
        w.Write((byte) 0xAA);
        w.Write((ushort) (4 + 1 + 1 + message.Length + server.Length + 1 + 4));
        // Every error carries number 50000, class 16 and state 1, while SQL Server reports the
        // specific number and severity of each error.
        w.Write(50000);
        w.Write((byte) 1);
        w.Write((byte) 16);
        w.Write(message);
        w.Write(server);
        w.Write((byte) 0);
        w.Write(1);
    }

    // ---- statements ----

    // Splits at semicolons outside quotes and drops -- comments.
    static List<string> Split(string sText) {
        List<string> statements = new List<string>();
        StringBuilder current = new StringBuilder();
        char cQuote = '\0';
        for (int i = 0; i < sText.Length; i++) {
            char c = sText[i];
            if (cQuote != '\0') {
                if (c == cQuote)
                    cQuote = '\0';
            }
            else if (c == '\'' || c == '"')
                cQuote = c;
            else if (c == '-' && i + 1 < sText.Length && sText[i + 1] == '-') {
                while (i < sText.Length && sText[i] != '\n')
                    i++;
                continue;
            }
            else if (c == ';') {
                statements.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        statements.Add(current.ToString());
        return statements.Select(s => s.Trim()).Where(s => s != "").ToList();
    }

    static string Rewrite(string sStatement) {
        sStatement = Regex.Replace(sStatement, @"(?<![\w'])N'", "'");
        sStatement = Regex.Replace(sStatement, @"\b(\w+)\.(?:dbo)?\.(\w+)", "$1.$2", RegexOptions.IgnoreCase);
        sStatement = Regex.Replace(sStatement, @"\bDB_ID\s*\(([^()]*)\)", "(select dbid from master.sysdatabases where name = $1)", RegexOptions.IgnoreCase);
        return Regex.Replace(sStatement, @"\bSERVERPROPERTY\s*\(\s*'(\w+)'\s*\)", m => {
            int nIndex = Array.IndexOf(new[] { "productversion", "productlevel", "edition" }, m.Groups[1].Value.ToLower());
            return nIndex < 0 ? "NULL" : "'" + aProperties[nIndex].Replace("'", "''") + "'";
        }, RegexOptions.IgnoreCase);
    }

    static Table Execute(string sStatement, List<Param> parameters) {
        RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        Match m;
        // Creating a database only writes two small text files, named after the database, in the
        // data folder, and registers them. SQL Server creates real data and log files whose names
        // and places come from the command or the server's defaults.
        if ((m = Regex.Match(sStatement, @"^create\s+database\s+(\S+)$", options)).Success) {
            string sName = Value(m.Groups[1].Value, parameters);
            string sData = Path.Combine(sDataFolder, sName + ".mdf");
            string sLog = Path.Combine(sDataFolder, sName + "_log.ldf");
            File.WriteAllText(sData, "data of " + sName);
            File.WriteAllText(sLog, "log of " + sName);
            AddDatabase(sName, new[] { sData, sLog });
            return new Table();
        }
        // The check only reports files of the database that no longer exist, one row each. SQL
        // Server checks the allocation and structural consistency of the database's pages.
        if ((m = Regex.Match(sStatement, @"^dbcc\s+checkdb\s*\(\s*(\S+?)\s*\)", options)).Success) {
            string sName = Value(m.Groups[1].Value, parameters);
            Table table = new Table { Columns = new[] { "level", "MessageText" } };
            foreach (object[] file in Files(sName).Rows.Where(file => !File.Exists((string) file[0])))
                table.Rows.Add(new object[] { 16L, string.Format("File '{0}' of database '{1}' is missing.", file[0], sName) });
            table.Count = table.Rows.Count;
            return table;
        }
        // Only the form "backup database X to disk = Y with init" is recognised. The backup is a
        // plain copy of the first data file, not a backup set.
        if ((m = Regex.Match(sStatement, @"^backup\s+database\s+(\S+)\s+to\s+disk\s*=\s*('(?:[^']|'')*'|\S+)\s+with\s+init$", options)).Success) {
            object[] data = Files(Value(m.Groups[1].Value, parameters)).Rows.First(file => Convert.ToInt32(file[1]) != 0);
            File.Copy((string) data[0], Value(m.Groups[2].Value, parameters), true);
            return new Table();
        }
        if ((m = Regex.Match(sStatement, @"^exec(?:ute)?\s+([\w.\[\]]+)\s*(.*)$", options)).Success) {
            List<Param> args = new List<Param>();
            foreach (Match arg in Regex.Matches(m.Groups[2].Value, @"(?:(@\w+)\s*=\s*)?('(?:[^']|'')*'|[^,\s]+)"))
                args.Add(new Param { Name = arg.Groups[1].Value, Value = Value(arg.Groups[2].Value, parameters) });
            args.AddRange(parameters.Where(p => p.Name == "#spid"));
            return Procedure(m.Groups[1].Value, args);
        }
        // Any other statement goes to SQLite as rewritten, so T-SQL that Rewrite does not turn
        // into SQLite syntax fails, or it behaves as SQLite does.
        return Query(sStatement, parameters);
    }

    // A parameter's value, a quoted text, or a name as it stands.
    static string Value(string sToken, List<Param> parameters) {
        if (sToken.StartsWith("@")) {
            Param param = parameters.FirstOrDefault(p => p.Name.Equals(sToken, StringComparison.OrdinalIgnoreCase));
            if (param == null)
                throw new Exception("Must declare the scalar variable \"" + sToken + "\".");
            return Convert.ToString(param.Value, CultureInfo.InvariantCulture);
        }
        if (sToken.StartsWith("'"))
            return sToken.Substring(1, sToken.Length - 2).Replace("''", "'");
        return sToken.Trim('[', ']');
    }

    static Table Query(string sSql, List<Param> parameters) {
        Table table = new Table();
        lock (db) {
            using (SqliteCommand command = new SqliteCommand(sSql, db)) {
                foreach (Param param in parameters.Where(p => p.Name.StartsWith("@")))
                    command.Parameters.AddWithValue(param.Name, param.Value ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    if (reader.FieldCount == 0) {
                        table.Count = Math.Max(0, reader.RecordsAffected);
                        return table;
                    }
                    table.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    while (reader.Read())
                        table.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(c => reader.IsDBNull(c) ? null : reader.GetValue(c)).ToArray());
                }
            }
        }
        table.Count = table.Rows.Count;
        return table;
    }

    static Table Query(string sSql, params object[] values) {
        return Query(sSql, values.Select((value, i) => new Param { Name = "@p" + i, Value = value }).ToList());
    }

    // ---- databases ----

    static long DatabaseId(string sName) {
        Table table = Query("select dbid from master.sysdatabases where name = @p0", sName);
        if (table.Rows.Count == 0)
            throw new Exception("Database '" + sName + "' does not exist.");
        return (long) table.Rows[0][0];
    }

    static Table Files(string sName) {
        return Query("select filename, groupid from master.sysaltfiles where dbid = @p0", DatabaseId(sName));
    }

    static void AddDatabase(string sName, IEnumerable<string> files) {
        if (Query("select dbid from master.sysdatabases where name = @p0", sName).Rows.Count > 0)
            throw new Exception("Database '" + sName + "' already exists.");
        Query("insert into master.sysdatabases (name) values (@p0)", sName);
        long nDbId = DatabaseId(sName);
        foreach (string sFile in files)
            Query("insert into master.sysaltfiles (dbid, filename, groupid) values (@p0, @p1, @p2)", nDbId, sFile, sFile.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
    }

    // ---- procedures ----

    // A named argument, or else the one at that place.
    static string Arg(List<Param> args, string sName, int nPlace) {
        Param param = args.FirstOrDefault(p => p.Name.Equals(sName, StringComparison.OrdinalIgnoreCase));
        if (param == null && nPlace >= 0 && nPlace < args.Count && args[nPlace].Name == "")
            param = args[nPlace];
        return param == null ? null : Convert.ToString(param.Value, CultureInfo.InvariantCulture);
    }

    static Table Procedure(string sName, List<Param> args) {
        string sProcedure = sName.Trim().Split('.').Last().Trim('[', ']').ToLower();
        string sJob = Arg(args, "@job_name", 0);
        // This gives a single result set with the job's row. With a job named, SQL Server's
        // sp_help_job also returns its steps, schedules and target servers.
        if (sProcedure == "sp_help_job")
            return Query("select * from msdb.sysjobs where name = @p0", sJob);
        if (sProcedure == "sp_start_job" || sProcedure == "sp_update_job" || sProcedure == "sp_delete_job") {
            if (Query("select name from msdb.sysjobs where name = @p0", sJob).Rows.Count == 0)
                throw new Exception("The specified @job_name ('" + sJob + "') does not exist.");
            // No step is run: the job is marked as succeeded and idle at once. SQL Server Agent
            // starts the job asynchronously and runs its steps.
            if (sProcedure == "sp_start_job")
                Query("update msdb.sysjobs set current_execution_status = 4, last_run_outcome = 1, last_run_date = @p1, last_run_time = @p2 where name = @p0",
                    sJob, int.Parse(DateTime.Now.ToString("yyyyMMdd")), int.Parse(DateTime.Now.ToString("HHmmss")));
            else if (sProcedure == "sp_update_job" && Arg(args, "@enabled", -1) != null)
                Query("update msdb.sysjobs set enabled = @p1, date_modified = datetime('now', 'localtime') where name = @p0", sJob, int.Parse(Arg(args, "@enabled", -1)));
            else if (sProcedure == "sp_delete_job")
                Query("delete from msdb.sysjobschedules where job_id in (select job_id from msdb.sysjobs where name = @p0); delete from msdb.sysjobs where name = @p0", sJob);
            return new Table();
        }
        if (sProcedure == "sp_detach_db") {
            string sDatabase = Arg(args, "@dbname", 0);
            long nDbId = DatabaseId(sDatabase);
            Param spid = args.FirstOrDefault(p => p.Name == "#spid");
            if (Query("select spid from master.sysprocesses where dbid = @p0 and spid <> @p1", nDbId, spid == null ? -1 : spid.Value).Rows.Count > 0)
                throw new Exception("Cannot detach the database '" + sDatabase + "' because it is currently in use.");
            Query("delete from master.sysaltfiles where dbid = @p0; delete from master.sysdatabases where dbid = @p0", nDbId);
            return new Table();
        }
        if (sProcedure == "sp_attach_db") {
            string sDatabase = Arg(args, "@dbname", 0);
            // Any existing files are accepted and registered. SQL Server opens them and rejects
            // files that are not database files.
            List<string> files = args.Where(p => p.Name.StartsWith("@filename", StringComparison.OrdinalIgnoreCase) || (p.Name == "" && p != args[0]))
                .Select(p => (string) p.Value).ToList();
            string sMissing = files.FirstOrDefault(sFile => !File.Exists(sFile));
            if (sMissing != null)
                throw new Exception("Unable to open the physical file \"" + sMissing + "\".");
            AddDatabase(sDatabase, files);
            return new Table();
        }
        // The command runs under /bin/sh, not cmd.exe, and nothing checks whether xp_cmdshell is
        // enabled. In SQL Server it is disabled by default.
        if (sProcedure == "xp_cmdshell")
            return Shell(Arg(args, "@command_string", 0));
        throw new Exception("Could not find stored procedure '" + sName.Trim() + "'.");
    }

    // Runs the command with /bin/sh: a row for each line that it prints, then a NULL row.
    static Table Shell(string sCommand) {
        ProcessStartInfo info = new ProcessStartInfo("/bin/sh") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        Table table = new Table { Columns = new[] { "output" } };
        using (Process process = Process.Start(info)) {
            process.StandardInput.WriteLine("exec 2>&1");
            process.StandardInput.WriteLine(sCommand);
            process.StandardInput.Close();
            for (string sLine; (sLine = process.StandardOutput.ReadLine()) != null; )
                table.Rows.Add(new object[] { sLine });
            process.WaitForExit();
        }
        table.Rows.Add(new object[] { null });
        table.Count = table.Rows.Count;
        return table;
    }
}
