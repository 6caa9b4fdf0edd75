// Stand-in for SQL Server, not SQL Server: the storage side. Every statement runs on SQLite
// (Microsoft.Data.Sqlite) after the few T-SQL forms that CaldaLin and the seeds send are rewritten.
// One SQLite file per database in the data folder; all sessions share one SQLite connection.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

enum ColType { None, Int, SmallInt, BigInt, Float, DateTime, NVarChar, VarBinary }

class Result
{
    public string[] Names;
    public ColType[] Types;
    public List<object[]> Rows;
    public int Count = -1;
}

class Database
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    readonly string folder, seedFolder;
    readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    SqliteConnection conn;
    string mainName;

    public Database(string folder, string seedFolder)
    {
        this.folder = folder;
        this.seedFolder = seedFolder;
        Directory.CreateDirectory(folder);
    }

    string FileOf(string name)
    {
        return Path.Combine(folder, name + ".db");
    }

    // A database file that does not exist yet gets its seed (<name>.sql beside the program) when it has one.
    void Seed(string name)
    {
        if (File.Exists(FileOf(name)))
        {
            return;
        }
        var seed = Path.Combine(seedFolder, name + ".sql");
        using var c = new SqliteConnection("Data Source=" + FileOf(name));
        c.Open();
        if (File.Exists(seed))
        {
            foreach (var stmt in Split(Rewrite(File.ReadAllText(seed))))
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = stmt;
                cmd.ExecuteNonQuery();
            }
        }
    }

    // The first login's database is SQLite's main; the seeded and stored others are attached.
    public void Use(string name)
    {
        lock (this)
        {
            if (conn == null)
            {
                mainName = name;
                Seed(name);
                conn = new SqliteConnection("Data Source=" + FileOf(name));
                conn.Open();
                var known = Directory.GetFiles(seedFolder, "*.sql").Concat(Directory.GetFiles(folder, "*.db"));
                foreach (var other in known.Select(Path.GetFileNameWithoutExtension).Distinct())
                {
                    Attach(other);
                }
            }
            Attach(name);
        }
    }

    void Attach(string name)
    {
        if (name.Equals(mainName, StringComparison.OrdinalIgnoreCase) || attached.Contains(name))
        {
            return;
        }
        Seed(name);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ATTACH DATABASE @file AS " + name;
        cmd.Parameters.AddWithValue("@file", FileOf(name));
        cmd.ExecuteNonQuery();
        attached.Add(name);
    }

    string Rewrite(string sql)
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        // The check looks only at the name after the last dot, and only in the main database's
        // sqlite_master, so a table that exists in an attached database reads as missing, where
        // SQL Server would find it.
        sql = Regex.Replace(sql, @"IF\s+OBJECT_ID\s*\(\s*N?'([^']*)'\s*,\s*N?'U'\s*\)\s+IS\s+NOT\s+NULL\s+SELECT\s+1\s+AS\s+res\s+ELSE\s+SELECT\s+0\s+AS\s+res", m =>
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM sqlite_master WHERE type='table' AND name='" + m.Groups[1].Value.Split('.').Last() + "') THEN 1 ELSE 0 END AS res", I);
        sql = Regex.Replace(sql, @"\bN'", "'");
        sql = Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", " ", I);
        sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
        sql = Regex.Replace(sql, @"\b(INTEGER|INT)\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        sql = Regex.Replace(sql, @"\)\s*SELECT\s+SCOPE_IDENTITY\s*\(\s*\)", "); SELECT last_insert_rowid()", I);
        sql = Regex.Replace(sql, @"right\s*\(\s*'(0+)'\s*\+\s*convert\s*\(\s*varchar\s*\(\s*\d+\s*\)\s*,\s*(\w+)\s*\)\s*,\s*(\d+)\s*\)", "substr('$1' || CAST($2 AS TEXT), -$3)", I);
        sql = Regex.Replace(sql, @"(\b\w+)?\.dbo\.", m =>
        {
            var db = m.Groups[1].Value;
            if (db.Length == 0 || db.Equals(mainName, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            Attach(db);
            return db + ".";
        }, I);
        return Regex.Replace(sql, @"\bdbo\.", "", I);
    }

    // Statements split on ';' outside quotes; TOP n becomes LIMIT n; table constraints go after the columns.
    static IEnumerable<string> Split(string sql)
    {
        var parts = new List<string>();
        int start = 0;
        bool quoted = false;
        for (int i = 0; i <= sql.Length; i++)
        {
            if (i < sql.Length && sql[i] == '\'')
            {
                quoted = !quoted;
            }
            if (i == sql.Length || (sql[i] == ';' && !quoted))
            {
                parts.Add(sql.Substring(start, i - start).Trim());
                start = i + 1;
            }
        }
        foreach (var part in parts.Where(p => p.Length > 0))
        {
            var stmt = part;
            var top = Regex.Match(stmt, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                stmt = "SELECT " + stmt.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            if (Regex.IsMatch(stmt, @"^CREATE\s+TABLE", RegexOptions.IgnoreCase))
            {
                int open = stmt.IndexOf('('), close = stmt.LastIndexOf(')');
                var items = new List<string>();
                int depth = 0, from = open + 1;
                for (int i = open + 1; i <= close; i++)
                {
                    depth += stmt[i] == '(' ? 1 : stmt[i] == ')' ? -1 : 0;
                    if (i == close || (stmt[i] == ',' && depth == 0))
                    {
                        items.Add(stmt.Substring(from, i - from).Trim());
                        from = i + 1;
                    }
                }
                var ordered = items.Where(x => !x.StartsWith("CONSTRAINT", StringComparison.OrdinalIgnoreCase))
                    .Concat(items.Where(x => x.StartsWith("CONSTRAINT", StringComparison.OrdinalIgnoreCase)));
                stmt = stmt.Substring(0, open + 1) + string.Join(", ", ordered) + stmt.Substring(close);
            }
            yield return stmt;
        }
    }

    static ColType FromDeclared(string decl)
    {
        decl = (decl ?? "").ToUpperInvariant();
        if (decl.Contains("SMALLINT")) return ColType.SmallInt;
        if (decl.Contains("BIGINT")) return ColType.BigInt;
        if (decl.Contains("INT")) return ColType.Int;
        if (decl.Contains("FLOAT") || decl.Contains("REAL") || decl.Contains("DOUBLE")) return ColType.Float;
        // Any declared type containing DATE, such as date or datetime2, is reported as the 8-byte
        // datetime, whereas SQL Server keeps those types distinct.
        if (decl.Contains("DATE")) return ColType.DateTime;
        if (decl.Contains("CHAR") || decl.Contains("TEXT")) return ColType.NVarChar;
        if (decl.Contains("BINARY") || decl.Contains("IMAGE") || decl.Contains("BLOB")) return ColType.VarBinary;
        return ColType.None;
    }

    static ColType FromValue(object v)
    {
        return v switch
        {
            long l => l >= int.MinValue && l <= int.MaxValue ? ColType.Int : ColType.BigInt,
            double => ColType.Float,
            byte[] => ColType.VarBinary,
            _ => ColType.NVarChar,
        };
    }

    static object ToSqlite(object v)
    {
        return v switch
        {
            null => DBNull.Value,
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            _ => v,
        };
    }

    public static object ToColumnValue(object v, ColType type)
    {
        if (v == null || v is DBNull)
        {
            return null;
        }
        var inv = CultureInfo.InvariantCulture;
        return type switch
        {
            ColType.Int => Convert.ToInt32(v, inv),
            ColType.SmallInt => Convert.ToInt16(v, inv),
            ColType.BigInt => Convert.ToInt64(v, inv),
            ColType.Float => Convert.ToDouble(v, inv),
            ColType.DateTime => DateTime.Parse(Convert.ToString(v, inv), inv),
            ColType.VarBinary => v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, inv)),
            _ => Convert.ToString(v, inv),
        };
    }

    /// <summary>
    /// BEGIN runs on the one connection that every session shares, so statements from other
    /// sessions also fall inside the transaction until COMMIT or ROLLBACK, unlike SQL Server, where
    /// a transaction belongs to a single connection.
    /// </summary>
    public void Transaction(string verb)
    {
        lock (this)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = verb;
            cmd.ExecuteNonQuery();
        }
    }

    public List<Result> Exec(string sql, Dictionary<string, object> parameters)
    {
        lock (this)
        {
            var results = new List<Result>();
            foreach (var stmt in Split(Rewrite(sql)))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = stmt;
                foreach (var p in parameters.Where(p => Regex.IsMatch(stmt, Regex.Escape(p.Key) + @"\b")))
                {
                    cmd.Parameters.AddWithValue(p.Key, ToSqlite(p.Value));
                }
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    results.Add(new Result { Count = reader.RecordsAffected });
                    continue;
                }
                var result = new Result { Names = new string[reader.FieldCount], Types = new ColType[reader.FieldCount], Rows = new List<object[]>() };
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Names[i] = reader.GetName(i);
                    try
                    {
                        result.Types[i] = FromDeclared(reader.GetDataTypeName(i));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Rows.Add(row);
                }
                for (int i = 0; i < result.Types.Length; i++)
                {
                    if (result.Types[i] == ColType.None)
                    {
                        var first = result.Rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                        // A column with no declared type is typed from its first non-null value.
                        // If there are no rows, or every value is NULL, FromValue receives null
                        // and the column is reported as NVarChar, whereas SQL Server reports the
                        // expression's real type.
                        result.Types[i] = FromValue(first);
                    }
                }
                results.Add(result);
            }
            return results;
        }
    }
}
