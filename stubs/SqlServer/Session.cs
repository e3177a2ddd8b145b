// Part of the SQL Server stand-in (see Program.cs): one client connection, from login to close.
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Session
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string NamePattern = @"(\[(?:[^\]]|\]\])+\]|[^\s\[\]]+)";
    private const string CollationName = "SQL_Latin1_General_CP1_CI_AS";
    private readonly Server server;
    private readonly Socket socket;
    private readonly TdsStream tds;
    private SqliteConnection sqlite;
    private string bulkTable;
    public int Spid;
    public string Database = "", HostName = "", LoginName = "";

    public Session(Server server, TcpClient client)
    {
        this.server = server;
        socket = client.Client;
        tds = new TdsStream(client.GetStream());
    }

    /// <summary>Ends the session from another one (kill, or SINGLE_USER).</summary>
    public void End()
    {
        lock (server) server.Sessions.Remove(this);
        try
        {
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
        }
        socket.Close();
    }

    public void Run()
    {
        try
        {
            if (tds.Read() is not { Type: 0x12 }) return;
            tds.Send(TdsStream.Response, PreLoginAnswer());
            if (tds.Read() is not { Type: 0x10 } login || !Login(login.Data)) return;
            while (tds.Read() is { } message)
            {
                var answer = new TokenWriter();
                try
                {
                    switch (message.Type)
                    {
                        case 0x01: Batch(answer, message.Data); break;
                        case 0x03: Rpc(answer, message.Data); break;
                        case 0x07: BulkLoad(answer, message.Data); break;
                        case 0x06: answer.DoneToken(TokenWriter.Done, TokenWriter.DoneAttention, 0, 0); break;
                        default: throw new SqlError(40000, 16, $"The stand-in does not take TDS messages of type 0x{message.Type:X2}.");
                    }
                }
                catch (SqlError e)
                {
                    answer = new TokenWriter();
                    answer.Message(e.Number, e.Class, e.Message);
                    answer.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
                }
                tds.Send(TdsStream.Response, answer.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }
        finally
        {
            End();
            sqlite?.Dispose();
        }
    }

    /// <summary>VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), then the terminator.</summary>
    private byte[] PreLoginAnswer()
    {
        var version = server.Version.Split('.').Select(int.Parse).Concat(new[] { 0, 0, 0, 0 }).ToArray();
        return new byte[]
        {
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            (byte)version[0], (byte)version[1], (byte)(version[2] >> 8), (byte)version[2], 0, 0,
            0x02, 0x00, 0x00,
        };
    }

    private bool Login(byte[] data)
    {
        var reader = new TdsReader(data);
        string Field(int at)
        {
            reader.Position = at;
            int offset = reader.UShort(), length = reader.UShort();
            reader.Position = offset;
            return reader.Unicode(length);
        }
        HostName = Field(36);
        LoginName = Field(40);
        // The password's bytes are stored with their halves swapped, then XORed with 0xA5.
        var password = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(Field(44))
            .Select(b => (byte)(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) << 4) & 0xF0))).ToArray());
        string database = Field(68);
        var answer = new TokenWriter();
        try
        {
            // Only the login sa with the server's single password gets in, whereas SQL Server
            // checks the name and password against its own logins.
            if (LoginName != "sa" || password != server.Password)
                throw new SqlError(18456, 14, $"Login failed for user '{LoginName}'.");
            lock (server)
            {
                // A missing initial database is created empty here, whereas SQL Server fails the
                // login when the database asked for does not exist.
                EnterDatabase(database == "" ? "master" : database, true);
                Spid = tds.Spid = server.NextSpid();
                server.Sessions.Add(this);
            }
        }
        catch (SqlError e)
        {
            answer.Message(e.Number, e.Class, e.Message);
            answer.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
            tds.Send(TdsStream.Response, answer.ToArray());
            return false;
        }
        answer.EnvChange(1, Database, "master");
        answer.CollationChange();
        answer.LoginAck(server.Version);
        // The packet size is fixed at 4096, whatever size the client asked for at login; SQL
        // Server uses the size the client requests.
        answer.EnvChange(4, "4096", "4096");
        answer.DoneToken(TokenWriter.Done, 0, 0, 0);
        tds.Send(TdsStream.Response, answer.ToArray());
        return true;
    }

    /// <summary>Makes a database the session's own, with its schemas attached; call under lock (server).</summary>
    private void EnterDatabase(string name, bool create)
    {
        if (!create && !File.Exists(server.FileOf(name)))
            throw new SqlError(911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        if (server.SingleUser.Contains(name) && server.Sessions.Any(s => s != this && Same(s.Database, name)))
            throw new SqlError(924, 14, $"Database '{name}' is already open and can only have one user at a time.");
        var connection = Open(name);
        if (Directory.Exists(server.SchemaFolderOf(name)))
            foreach (var file in Directory.GetFiles(server.SchemaFolderOf(name), "*.db"))
                Attach(connection, file, Path.GetFileNameWithoutExtension(file));
        sqlite?.Dispose();
        sqlite = connection;
        Database = name;
    }

    private SqliteConnection Open(string database)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = server.FileOf(database), Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static void Attach(SqliteConnection connection, string file, string schema)
    {
        using var command = Command(connection, $"ATTACH DATABASE $file AS [{schema.Replace("]", "]]")}]", new() { ["$file"] = file });
        command.ExecuteNonQuery();
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Unquote(string name) =>
        name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;

    private void Batch(TokenWriter answer, byte[] data)
    {
        var reader = new TdsReader(data);
        reader.SkipAllHeaders();
        bool ok = RunStatements(answer, reader.Unicode((data.Length - reader.Position) / 2), new(), TokenWriter.Done);
        answer.DoneToken(TokenWriter.Done, ok ? (ushort)0 : TokenWriter.DoneError, 0, 0);
    }

    /// <summary>sp_executesql (its statement with named parameters) or a stored procedure called by name.</summary>
    private void Rpc(TokenWriter answer, byte[] data)
    {
        var reader = new TdsReader(data);
        reader.SkipAllHeaders();
        int nameLength = reader.UShort();
        // Of the procedure ids, only 10 (sp_executesql) is known; any other id gives an empty
        // name, while SQL Server runs the system procedure the id names.
        string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "") : reader.Unicode(nameLength);
        reader.UShort();
        var parameters = new List<(string Name, object Value)>();
        while (!reader.AtEnd)
        {
            string name = reader.BVarChar();
            reader.Byte();
            parameters.Add((name, reader.Value(reader.TypeInfo())));
        }
        bool ok;
        if (Same(procedure, "sp_executesql"))
            ok = RunStatements(answer, (string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value), TokenWriter.DoneInProc);
        else
            ok = RunStatements(answer, "exec " + procedure + " " + string.Join(", ", parameters.Select(p => p.Name)),
                parameters.ToDictionary(p => p.Name, p => p.Value), TokenWriter.DoneInProc);
        answer.ReturnStatus(ok ? 0 : 1);
        answer.DoneToken(TokenWriter.DoneProc, ok ? (ushort)0 : TokenWriter.DoneError, 0, 0);
    }

    /// <summary>Runs a batch statement by statement; an error stops it and goes back as an ERROR token.</summary>
    private bool RunStatements(TokenWriter answer, string text, Dictionary<string, object> parameters, byte done)
    {
        try
        {
            // The first error ends the whole batch here, unlike SQL Server, which goes on with the
            // next statement after most errors.
            foreach (var statement in Split(text))
                Statement(answer, statement, parameters, done);
            return true;
        }
        catch (SqlError e)
        {
            answer.Message(e.Number, e.Class, e.Message);
        }
        catch (SqliteException e)
        {
            // SQLite errors keep SQLite's message and are numbered 50000 plus SQLite's error code,
            // instead of SQL Server's own error numbers.
            answer.Message(50000 + e.SqliteErrorCode, 16, e.Message);
        }
        return false;
    }

    /// <summary>Splits at semicolons outside quotes, brackets and comments.</summary>
    private static IEnumerable<string> Split(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\'' or '"' or '[')
                i = text.IndexOf(c == '[' ? ']' : c, i + 1) is var end and >= 0 ? end : text.Length;
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                i = text.IndexOf('\n', i) is var end and >= 0 ? end : text.Length;
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                i = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var end and >= 0 ? end + 1 : text.Length;
            else if (c == ';')
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
        yield return text[start..];
    }

    private void Statement(TokenWriter answer, string statement, Dictionary<string, object> parameters, byte done)
    {
        string sql = Regex.Replace(statement, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase).Trim();
        Match m;
        if (sql.Length == 0)
            return;
        if ((m = Regex.Match(sql, $@"^use\s+{NamePattern}$", Options)).Success)
        {
            string old = Database;
            lock (server) EnterDatabase(Unquote(m.Groups[1].Value), false);
            answer.EnvChange(1, Database, old);
        }
        else if ((m = Regex.Match(sql, $@"^alter\s+database\s+{NamePattern}\s+set\s+(single_user|multi_user)\b", Options)).Success)
            SetUserMode(Unquote(m.Groups[1].Value), Same(m.Groups[2].Value, "single_user"));
        else if ((m = Regex.Match(sql, $@"^alter\s+database\s+{NamePattern}\s+set\s+compatibility_level\s*=\s*(\d+)$", Options)).Success)
        {
            using var connection = Open(Existing(Unquote(m.Groups[1].Value)));
            // Any number is stored as the level, while SQL Server accepts only the levels its
            // version supports.
            using var command = Command(connection, "PRAGMA user_version = " + int.Parse(m.Groups[2].Value), null);
            command.ExecuteNonQuery();
        }
        else if ((m = Regex.Match(sql, @"^exec\s+(?:master\.\.)?sp_helpdb\s+(@\w+)$", Options)).Success)
        {
            string name = Existing(Convert.ToString(parameters[m.Groups[1].Value]));
            using var connection = Open(name);
            using var command = Command(connection, "PRAGMA user_version", null);
            long level = Convert.ToInt64(command.ExecuteScalar());
            // SQL Server's sp_helpdb for one database returns more columns and a second result set
            // of files; here only the name and level come back, the level falling back to the
            // server option when never set.
            Result(answer, done, new[] { new Column("name", ColumnKind.NVarChar), new Column("compatibility_level", ColumnKind.BigInt) },
                new[] { new object[] { name, level == 0 ? server.CompatibilityLevel : level } });
        }
        else if ((m = Regex.Match(sql, @"^select\s+serverproperty\s*\(\s*'productversion'\s*\)(?:\s+as\s+\[?(\w+)\]?)?$", Options)).Success)
            Result(answer, done, new[] { new Column(m.Groups[1].Value, ColumnKind.NVarChar) }, new[] { new object[] { server.Version } });
        else if (Regex.IsMatch(sql, @"\bfrom\s+sys\.objects\b", Options))
            Result(answer, done, new[] { new Column("type", ColumnKind.NVarChar), new Column("name", ColumnKind.NVarChar), new Column("owner", ColumnKind.NVarChar) },
                Query("SELECT name FROM pragma_database_list WHERE name NOT IN ('main', 'temp')").SelectMany(schema =>
                    Query($"SELECT CASE type WHEN 'view' THEN 'V' ELSE 'U' END, name, $schema FROM [{schema[0]}].sqlite_master WHERE type IN ('table', 'view')",
                        new() { ["$schema"] = schema[0] })).ToArray());
        else if ((m = Regex.Match(sql, $@"^create\s+schema\s+{NamePattern}$", Options)).Success)
        {
            string schema = Unquote(m.Groups[1].Value), file = Path.Combine(server.SchemaFolderOf(Database), schema + ".db");
            if (File.Exists(file)) throw new SqlError(2714, 16, $"There is already an object named '{schema}' in the database.");
            Directory.CreateDirectory(server.SchemaFolderOf(Database));
            Attach(sqlite, file, schema);
        }
        else if ((m = Regex.Match(sql, @"^select\s+spid\s*,\s*hostname\s*,\s*loginame\s+from\s+(?:master\.\.)?sysprocesses\s+where\s+db_name\s*\(\s*dbid\s*\)\s*=\s*(@\w+)$", Options)).Success)
        {
            string name = Convert.ToString(parameters[m.Groups[1].Value]);
            object[][] rows;
            lock (server) rows = server.Sessions.Where(s => Same(s.Database, name)).Select(s => new object[] { s.Spid, s.HostName, s.LoginName }).ToArray();
            Result(answer, done, new[] { new Column("spid", ColumnKind.BigInt), new Column("hostname", ColumnKind.NVarChar), new Column("loginame", ColumnKind.NVarChar) }, rows);
        }
        else if ((m = Regex.Match(sql, @"^kill\s+(\d+)$", Options)).Success)
            Kill(int.Parse(m.Groups[1].Value));
        else if ((m = Regex.Match(sql, @"^print\s+(.+)$", Options)).Success)
            answer.Message(0, 0, Convert.ToString(Query("SELECT " + m.Groups[1].Value, parameters)[0][0]));
        else if (Regex.IsMatch(sql, @"^select\s+@@trancount$", Options))
            Result(answer, done, new[] { new Column("", ColumnKind.BigInt) }, new[] { new object[] { 0 } });
        else if ((m = Regex.Match(sql, @"^set\s+fmtonly\s+on\s+select\s+\*\s+from\s+(.+?)\s+set\s+fmtonly\s+off\s*(.*)$", Options)).Success)
        {
            // FMTONLY is only matched as a single SELECT * between SET FMTONLY ON and OFF, which
            // sends the table's column metadata with no rows.
            answer.ColumnMetadata(TableColumns(m.Groups[1].Value));
            answer.DoneToken(done, TokenWriter.DoneMore | TokenWriter.DoneCount, 0xC1, 0);
            Statement(answer, m.Groups[2].Value, parameters, done);
            return;
        }
        else if ((m = Regex.Match(sql, @"^exec\s+\S*sp_tablecollations\w*\s+N'((?:[^']|'')*)'$", Options)).Success)
            Result(answer, done, new[] { new Column("colid", ColumnKind.BigInt), new Column("name", ColumnKind.NVarChar),
                    new Column("tds_collation", ColumnKind.NVarChar), new Column("collation_name", ColumnKind.NVarChar) },
                TableColumns(m.Groups[1].Value.Replace("''", "'")).Select((c, i) => new object[]
                    { i + 1, c.Name, DBNull.Value, c.Kind == ColumnKind.NVarChar ? CollationName : DBNull.Value }).ToArray());
        else if ((m = Regex.Match(sql, @"^insert\s+bulk\s+((?:\[(?:[^\]]|\]\])+\]|[^\s\[\]()]+)+)", Options)).Success)
            bulkTable = m.Groups[1].Value;
        else if ((m = Regex.Match(sql, @"^exec(?:ute)?\s+(\S+)", Options)).Success)
            throw new SqlError(2812, 16, $"Could not find stored procedure '{m.Groups[1].Value}'.");
        else
        {
            SqliteStatement(answer, sql, parameters, done);
            return;
        }
        answer.DoneToken(done, TokenWriter.DoneMore, 0, 0);
    }

    private string Existing(string database)
    {
        if (!File.Exists(server.FileOf(database)))
            throw new SqlError(15010, 16, $"The database '{database}' does not exist.");
        return database;
    }

    /// <summary>SINGLE_USER ends every other session in the database (ROLLBACK AFTER, without the wait).</summary>
    private void SetUserMode(string database, bool singleUser)
    {
        Existing(database);
        lock (server)
        {
            if (!singleUser)
            {
                server.SingleUser.Remove(database);
                return;
            }
            server.SingleUser.Add(database);
            foreach (var other in server.Sessions.Where(s => s != this && Same(s.Database, database)).ToList())
                other.End();
        }
    }

    private void Kill(int spid)
    {
        if (spid == Spid) throw new SqlError(6104, 16, "Cannot use KILL to kill your own process.");
        Session target;
        lock (server) target = server.Sessions.FirstOrDefault(s => s.Spid == spid);
        if (target == null) throw new SqlError(6106, 16, $"Process ID {spid} is not an active process ID.");
        target.End();
    }

    /// <summary>The columns of a table named as [schema].[table], schema.table or table.</summary>
    private Column[] TableColumns(string tableName)
    {
        var parts = Regex.Matches(tableName, NamePattern).Select(p => Unquote(p.Value)).Where(p => p != ".").ToArray();
        string schema = parts.Length > 1 && parts[^2].Length > 0 ? parts[^2] : "main", table = parts[^1];
        var columns = Query($"SELECT name, type FROM pragma_table_info($table, $schema)", new() { ["$table"] = table, ["$schema"] = schema })
            .Select(c => new Column((string)c[0], KindOf((string)c[1]))).ToArray();
        if (columns.Length == 0) throw new SqlError(208, 16, $"Invalid object name '{tableName}'.");
        return columns;
    }

    private static ColumnKind KindOf(string declaredType)
    {
        string type = declaredType.ToUpperInvariant();
        if (type.Contains("INT")) return ColumnKind.BigInt;
        if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return ColumnKind.Float;
        return ColumnKind.NVarChar;
    }

    private void Result(TokenWriter answer, byte done, Column[] columns, object[][] rows)
    {
        answer.ColumnMetadata(columns);
        foreach (var row in rows) answer.Row(columns, row);
        answer.DoneToken(done, TokenWriter.DoneMore | TokenWriter.DoneCount, 0xC1, rows.Length);
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters ?? new())
            if (Regex.IsMatch(sql, Regex.Escape(name) + @"\b"))
                command.Parameters.AddWithValue(name, value);
        return command;
    }

    private object[][] Query(string sql, Dictionary<string, object> parameters = null)
    {
        using var command = Command(sqlite, sql, parameters);
        using var reader = command.ExecuteReader();
        return ReadRows(reader);
    }

    private static object[][] ReadRows(SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows.ToArray();
    }

    /// <summary>Any other statement goes to SQLite; rows come back typed by the values they hold.</summary>
    private void SqliteStatement(TokenWriter answer, string sql, Dictionary<string, object> parameters, byte done)
    {
        using var command = Command(sqlite, sql, parameters);
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            answer.DoneToken(done, TokenWriter.DoneMore | TokenWriter.DoneCount, 0, Math.Max(0, reader.RecordsAffected));
            return;
        }
        var declared = Enumerable.Range(0, reader.FieldCount).Select(i => KindOf(reader.GetDataTypeName(i))).ToArray();
        var rows = ReadRows(reader);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i =>
        {
            var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            var kind = values.Count == 0 ? declared[i]
                : values.All(v => v is long) ? ColumnKind.BigInt
                : values.All(v => v is long or double) ? ColumnKind.Float
                : ColumnKind.NVarChar;
            return new Column(reader.GetName(i), kind);
        }).ToArray();
        Result(answer, done, columns, rows);
    }

    /// <summary>A bulk load after INSERT BULK: the client's COLMETADATA, its ROWs, then DONE.</summary>
    private void BulkLoad(TokenWriter answer, byte[] data)
    {
        var reader = new TdsReader(data);
        try
        {
            if (bulkTable == null || reader.Byte() != 0x81) throw new SqlError(4804, 16, "A bulk load must follow INSERT BULK.");
            var columns = new (string Name, (byte, int) Type)[reader.UShort()];
            for (int i = 0; i < columns.Length; i++)
            {
                reader.Int();
                reader.UShort();
                var type = reader.TypeInfo();
                columns[i] = (reader.BVarChar(), type);
            }
            int count = 0;
            using var transaction = sqlite.BeginTransaction();
            using var insert = sqlite.CreateCommand();
            insert.CommandText = $"INSERT INTO {bulkTable} ({string.Join(", ", columns.Select(c => "[" + c.Name.Replace("]", "]]") + "]"))}) " +
                $"VALUES ({string.Join(", ", columns.Select((c, i) => "$p" + i))})";
            while (reader.Byte() == 0xD1)
            {
                insert.Parameters.Clear();
                for (int i = 0; i < columns.Length; i++)
                    insert.Parameters.AddWithValue("$p" + i, reader.Value(columns[i].Type));
                count += insert.ExecuteNonQuery();
            }
            transaction.Commit();
            answer.DoneToken(TokenWriter.Done, TokenWriter.DoneCount, 0, count);
        }
        catch (SqliteException e)
        {
            throw new SqlError(4815, 16, e.Message);
        }
        finally
        {
            bulkTable = null;
        }
    }
}
