// SQL Server stand-in, statement part: runs a small T-SQL subset over a SQLite file.
//
// The subset: batches and procedure bodies of statements ended by ';' (or by END/ELSE or the end
// of the text); CREATE TABLE; CREATE PROCEDURE name @p type [= default] [OUTPUT], ... AS body
// (kept in the database file); SET NOCOUNT ON|OFF; DECLARE @v type [= expr], ...; SET @v = expr;
// SELECT and WITH ... SELECT (result sets); INSERT, UPDATE, DELETE (row counts);
// IF cond stmt [ELSE stmt] with any SQLite condition incl. [NOT] EXISTS (...); BEGIN ... END;
// RETURN [expr]. Functions added to SQLite: GETDATE(), NEWID(), LEN(s), CHARINDEX(find, s).
// Everything else is SQLite's own SQL, so scripts use what both engines accept
// (COALESCE, no TOP, no '+' on strings).
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Runner
{
    // The rewrites applied to each statement's text before SQLite runs it.
    static readonly (Regex Pattern, string Replacement)[] Rewrites =
    {
        (new Regex(@"\bdbo\s*\.\s*", RegexOptions.IgnoreCase), ""),                           // owner prefix, also "dbo. name"
        (new Regex(@"\b(NON)?CLUSTERED\b", RegexOptions.IgnoreCase), ""),                    // index kinds
        (new Regex(@"\bnvarchar\s*\(\s*max\s*\)", RegexOptions.IgnoreCase), "ntext"),         // long text
        (new Regex(@"(?<![\w'])N'"), "'"),                                                   // unicode string literals
    };
    // CREATE TABLE only: text columns compare case-insensitively, as under SQL Server's default collation.
    static readonly Regex TextColumn = new Regex(@"\b(n?varchar\s*\(\s*\d+\s*\)|ntext)", RegexOptions.IgnoreCase);

    static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "BEGIN", "RETURN", "WITH", "CREATE", "DROP" };

    readonly SqliteConnection _db;
    readonly object _lock = new object();

    public Runner(string databaseFile)
    {
        _db = new SqliteConnection("Data Source=" + databaseFile);
        _db.Open();
        _db.CreateFunction("GETDATE", () => ToSqlite(DateTime.Now));
        // NEWID gives lowercase text here, while SQL Server returns a uniqueidentifier, which
        // converts to uppercase text.
        _db.CreateFunction("NEWID", () => Guid.NewGuid().ToString());
        _db.CreateFunction("LEN", (string s) => s == null ? (long?)null : s.TrimEnd(' ').Length);
        _db.CreateFunction("CHARINDEX", (string find, string s) => find == null || s == null ? (long?)null : find.Length == 0 ? 0 : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
        using var cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY, source TEXT)", _db);
        cmd.ExecuteNonQuery();
    }

    record Token(string Text, int Start, int End, bool IsWord);

    class Stmt
    {
        public int Start, End;                 // token range of a simple statement or condition
        public List<Stmt> Block;               // BEGIN ... END
        public Stmt Then, Else;                // IF
    }

    class Context
    {
        public TdsWriter Writer;
        public byte DoneToken;
        public bool NoCount, Returned;
        public int? ReturnValue;
        public Dictionary<string, (string Type, object Value)> Vars = new(StringComparer.OrdinalIgnoreCase);
    }

    class Proc
    {
        public string Sql;
        public List<Token> Tokens;
        public List<(string Name, string Type, string Default, bool Output)> Params = new();
        public int BodyStart;
    }

    public void Batch(string sql, TdsWriter w)
    {
        lock (_lock)
        {
            var ctx = new Context { Writer = w, DoneToken = 0xFD };
            try
            {
                List<Token> tokens = Tokenize(sql);
                // Only CREATE PROCEDURE is handled, so DROP PROCEDURE and ALTER PROCEDURE go to
                // SQLite, which has no such statements, and fail, unlike under SQL Server.
                if (tokens.Count > 1 && Is(tokens[0], "CREATE") && (Is(tokens[1], "PROCEDURE") || Is(tokens[1], "PROC")))
                    CreateProcedure(sql, tokens);
                else
                    Run(sql, tokens, 0, ctx);
                w.Done(0xFD, 0, 0);
            }
            catch (Exception e)
            {
                // Any failing statement ends the whole batch here, and likewise a whole call in
                // Rpc, while SQL Server goes on with the next statement after statement-level
                // errors such as a constraint violation.
                w.Error(e.Message);
                w.Done(0xFD, 0x02, 0);
            }
        }
    }

    public void Rpc(string name, List<TdsParam> parms, TdsWriter w)
    {
        lock (_lock)
        {
            var ctx = new Context { Writer = w, DoneToken = 0xFF };
            List<(string Name, string Type, string Default, bool Output)> procParams = null;
            try
            {
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    // The declaration string in the second parameter is skipped, so the values
                    // keep the types they arrived with, while SQL Server types them by that
                    // declaration.
                    for (int i = 2; i < parms.Count; i++)
                        ctx.Vars[parms[i].Name] = ("", parms[i].Value);
                    string sql = (string)parms[0].Value;
                    Run(sql, Tokenize(sql), 0, ctx);
                }
                else
                {
                    Proc proc = LoadProcedure(name);
                    procParams = proc.Params;
                    // A parameter the procedure doesn't declare (SqlClient names unnamed ones @ParameterN) goes by position.
                    for (int i = 0; i < proc.Params.Count; i++)
                    {
                        // Parameters beyond the declared count are ignored here, while SQL Server
                        // raises an error for too many arguments.
                        var decl = proc.Params[i];
                        TdsParam given = parms.Find(p => p.Name.Equals(decl.Name, StringComparison.OrdinalIgnoreCase))
                            ?? (i < parms.Count && !proc.Params.Exists(d => d.Name.Equals(parms[i].Name, StringComparison.OrdinalIgnoreCase)) ? parms[i] : null);
                        if (given == null && decl.Default == null)
                            throw new Exception("Procedure or function '" + name + "' expects parameter '" + decl.Name + "', which was not supplied.");
                        object value = given != null ? given.Value : Scalar("SELECT " + decl.Default, ctx);
                        ctx.Vars[decl.Name] = (decl.Type, Coerce(value, decl.Type));
                    }
                    Run(proc.Sql, proc.Tokens, proc.BodyStart, ctx);
                }
                w.ReturnStatus(ctx.ReturnValue ?? 0);
                for (int i = 0; i < parms.Count; i++)
                {
                    if (!parms[i].IsOutput) continue;
                    // Whether the procedure declares the parameter OUTPUT is not checked here,
                    // while SQL Server raises an error when output is asked of a parameter not
                    // declared OUTPUT.
                    parms[i].Value = ctx.Vars.TryGetValue(parms[i].Name, out var v) || (procParams != null && i < procParams.Count && ctx.Vars.TryGetValue(procParams[i].Name, out v)) ? v.Value : null;
                    w.ReturnValue((ushort)i, parms[i]);
                }
                w.Done(0xFE, 0, 0);
            }
            catch (Exception e)
            {
                w.Error(e.Message);
                w.Done(0xFE, 0x02, 0);
            }
        }
    }

    static string ProcKey(string name) => Regex.Replace(name.Replace("[", "").Replace("]", ""), @"^\s*dbo\s*\.\s*", "", RegexOptions.IgnoreCase).Trim().ToLowerInvariant();

    void CreateProcedure(string sql, List<Token> tokens)
    {
        ParseProcedure(sql, tokens);
        using var cmd = new SqliteCommand("INSERT INTO __procedures (name, source) VALUES (@name, @source)", _db);
        cmd.Parameters.AddWithValue("@name", ProcKey(ProcName(tokens, out _)));
        cmd.Parameters.AddWithValue("@source", sql);
        cmd.ExecuteNonQuery();
    }

    static string ProcName(List<Token> tokens, out int next)
    {
        string name = tokens[2].Text;
        next = 3;
        while (next + 1 < tokens.Count && tokens[next].Text == ".")
        {
            name += "." + tokens[next + 1].Text;
            next += 2;
        }
        return name;
    }

    Proc LoadProcedure(string name)
    {
        using var cmd = new SqliteCommand("SELECT source FROM __procedures WHERE name = @name", _db);
        cmd.Parameters.AddWithValue("@name", ProcKey(name));
        string sql = cmd.ExecuteScalar() as string ?? throw new Exception("Could not find stored procedure '" + name + "'.");
        return ParseProcedure(sql, Tokenize(sql));
    }

    static Proc ParseProcedure(string sql, List<Token> tokens)
    {
        var proc = new Proc { Sql = sql, Tokens = tokens };
        ProcName(tokens, out int i);
        int depth = 0, start = i;
        for (; i < tokens.Count; i++)
        {
            string t = tokens[i].Text;
            if (t == "(") depth++;
            else if (t == ")") depth--;
            if (depth == 0 && (t == "," || Is(tokens[i], "AS")))
            {
                if (i > start) proc.Params.Add(ParseParam(sql, tokens, start, i));
                start = i + 1;
                if (Is(tokens[i], "AS")) break;
            }
        }
        proc.BodyStart = i + 1;
        return proc;
    }

    static (string, string, string, bool) ParseParam(string sql, List<Token> tokens, int start, int end)
    {
        bool output = Is(tokens[end - 1], "OUTPUT") || Is(tokens[end - 1], "OUT");
        if (output) end--;
        int eq = tokens.FindIndex(start, end - start, t => t.Text == "=");
        string type = Slice(sql, tokens, start + 1, eq < 0 ? end : eq);
        return (tokens[start].Text, type, eq < 0 ? null : Slice(sql, tokens, eq + 1, end), output);
    }

    static string Slice(string sql, List<Token> tokens, int start, int end) =>
        start >= end ? "" : sql.Substring(tokens[start].Start, tokens[end - 1].End - tokens[start].Start);

    static bool Is(Token t, string word) => t.IsWord && t.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                i = sql.IndexOf('\'', i) + 1;
                while (i < sql.Length) { if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') i += 2; else { i++; break; } } else i++; }
                tokens.Add(new Token(sql.Substring(start, i - start), start, i, false));
            }
            else if (c == '[' || c == '"')
            {
                // The first ] ends a bracketed name here, so the ]] escape that SQL Server reads
                // as one ] inside the name is not understood.
                int e = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                i = e < 0 ? sql.Length : e + 1;
                tokens.Add(new Token(sql.Substring(start + 1, i - start - 2), start, i, false));
            }
            else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                tokens.Add(new Token(sql.Substring(start, i - start), start, i, !char.IsDigit(c)));
            }
            else
            {
                i++;
                tokens.Add(new Token(c.ToString(), start, i, false));
            }
        }
        return tokens;
    }

    static List<Stmt> ParseBlock(List<Token> tokens, ref int i, bool untilEnd)
    {
        var block = new List<Stmt>();
        while (i < tokens.Count)
        {
            if (tokens[i].Text == ";") { i++; continue; }
            if (untilEnd && Is(tokens[i], "END")) { i++; return block; }
            block.Add(ParseStatement(tokens, ref i));
        }
        if (untilEnd) throw new Exception("Incorrect syntax: BEGIN without END.");
        return block;
    }

    static Stmt ParseStatement(List<Token> tokens, ref int i)
    {
        while (i < tokens.Count && tokens[i].Text == ";") i++;
        if (Is(tokens[i], "BEGIN"))
        {
            i++;
            return new Stmt { Block = ParseBlock(tokens, ref i, true) };
        }
        if (Is(tokens[i], "IF"))
        {
            var s = new Stmt { Start = ++i };
            for (int depth = 0; i < tokens.Count && (depth > 0 || i == s.Start || !(tokens[i].IsWord && StatementStarts.Contains(tokens[i].Text))); i++)
                depth += tokens[i].Text == "(" ? 1 : tokens[i].Text == ")" ? -1 : 0;
            s.End = i;
            s.Then = ParseStatement(tokens, ref i);
            int next = i;
            while (next < tokens.Count && tokens[next].Text == ";") next++;
            if (next < tokens.Count && Is(tokens[next], "ELSE"))
            {
                i = next + 1;
                s.Else = ParseStatement(tokens, ref i);
            }
            return s;
        }
        var simple = new Stmt { Start = i };
        for (int depth = 0, caseDepth = 0; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if (t.Text == "(") depth++;
            else if (t.Text == ")") depth--;
            else if (Is(t, "CASE")) caseDepth++;
            else if (Is(t, "END") && caseDepth > 0) caseDepth--;
            else if (depth == 0 && caseDepth == 0 && (t.Text == ";" || Is(t, "END") || Is(t, "ELSE"))) break;
        }
        simple.End = i;
        return simple;
    }

    void Run(string sql, List<Token> tokens, int start, Context ctx)
    {
        int i = start;
        foreach (Stmt s in ParseBlock(tokens, ref i, false))
        {
            Execute(sql, tokens, s, ctx);
            if (ctx.Returned) return;
        }
    }

    void Execute(string sql, List<Token> tokens, Stmt s, Context ctx)
    {
        if (s.Block != null)
        {
            foreach (Stmt inner in s.Block)
            {
                Execute(sql, tokens, inner, ctx);
                if (ctx.Returned) return;
            }
            return;
        }
        if (s.Then != null)
        {
            bool holds = Convert.ToInt64(Scalar("SELECT CASE WHEN " + Slice(sql, tokens, s.Start, s.End) + " THEN 1 ELSE 0 END", ctx, tokens, s.Start, s.End)) == 1;
            if (holds) Execute(sql, tokens, s.Then, ctx);
            else if (s.Else != null) Execute(sql, tokens, s.Else, ctx);
            return;
        }
        if (s.Start >= s.End) return;
        Token first = tokens[s.Start];
        string text = Slice(sql, tokens, s.Start, s.End);
        // Only NOCOUNT and variable assignment take effect; other SET options are accepted and
        // ignored, while SQL Server applies them.
        if (Is(first, "SET") && s.End > s.Start + 1 && Is(tokens[s.Start + 1], "NOCOUNT"))
            ctx.NoCount = Is(tokens[s.End - 1], "ON");
        else if (Is(first, "SET") && tokens[s.Start + 1].Text.StartsWith("@"))
        {
            string name = tokens[s.Start + 1].Text;
            var v = Var(ctx, name);
            ctx.Vars[name] = (v.Type, Coerce(Scalar("SELECT " + Slice(sql, tokens, s.Start + 3, s.End), ctx, tokens, s.Start + 3, s.End), v.Type));
        }
        else if (Is(first, "SET")) { }
        else if (Is(first, "DECLARE"))
        {
            int part = s.Start + 1;
            for (int i = part, depth = 0; i <= s.End; i++)
            {
                if (i < s.End) depth += tokens[i].Text == "(" ? 1 : tokens[i].Text == ")" ? -1 : 0;
                if (i == s.End || (depth == 0 && tokens[i].Text == ","))
                {
                    var (name, type, init, _) = ParseParam(sql, tokens, part, i);
                    int eq = tokens.FindIndex(part, i - part, t => t.Text == "=");
                    // Declaring a name again overwrites it here, while SQL Server rejects a
                    // variable declared twice in one batch or procedure.
                    ctx.Vars[name] = (type, init == null ? null : Coerce(Scalar("SELECT " + init, ctx, tokens, eq + 1, i), type));
                    part = i + 1;
                }
            }
        }
        else if (Is(first, "RETURN"))
        {
            ctx.ReturnValue = s.End > s.Start + 1 ? Convert.ToInt32(Scalar("SELECT " + Slice(sql, tokens, s.Start + 1, s.End), ctx, tokens, s.Start + 1, s.End)) : 0;
            ctx.Returned = true;
        }
        else if (Is(first, "SELECT") || Is(first, "WITH"))
        {
            // SELECT @v = expr is not an assignment here: SQLite reads it as a comparison with the
            // bound value and it comes back as a result set, while SQL Server assigns the variable
            // and sends no rows.
            ResultSet rs = Query(text, ctx, tokens, s.Start, s.End);
            if (rs.Names.Length > 0)
            {
                ctx.Writer.Results(rs);
                ctx.Writer.Done(ctx.DoneToken, (ushort)(ctx.NoCount ? 0x01 : 0x11), rs.Rows.Count);
            }
        }
        else
        {
            bool createTable = Is(first, "CREATE") && Is(tokens[s.Start + 1], "TABLE");
            using SqliteCommand cmd = Command(createTable ? TextColumn.Replace(text, "$1 COLLATE NOCASE") : text, ctx, tokens, s.Start, s.End);
            int count = cmd.ExecuteNonQuery();
            if (!ctx.NoCount && (Is(first, "INSERT") || Is(first, "UPDATE") || Is(first, "DELETE")))
                ctx.Writer.Done(ctx.DoneToken, 0x11, count, 0xC5);
        }
    }

    static (string Type, object Value) Var(Context ctx, string name) =>
        ctx.Vars.TryGetValue(name, out var v) ? v : throw new Exception("Must declare the scalar variable \"" + name + "\".");

    SqliteCommand Command(string text, Context ctx, List<Token> tokens = null, int start = 0, int end = 0)
    {
        foreach (var (pattern, replacement) in Rewrites)
            text = pattern.Replace(text, replacement);
        var cmd = new SqliteCommand(text, _db);
        var names = tokens == null ? Tokenize(text) : tokens.GetRange(start, end - start);
        foreach (Token t in names)
        {
            if (t.IsWord && t.Text.StartsWith("@") && !cmd.Parameters.Contains(t.Text))
                cmd.Parameters.AddWithValue(t.Text, ToSqlite(Var(ctx, t.Text).Value));
        }
        return cmd;
    }

    object Scalar(string text, Context ctx, List<Token> tokens = null, int start = 0, int end = 0)
    {
        using SqliteCommand cmd = Command(text, ctx, tokens, start, end);
        object v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    ResultSet Query(string text, Context ctx, List<Token> tokens, int start, int end)
    {
        using SqliteCommand cmd = Command(text, ctx, tokens, start, end);
        using SqliteDataReader dr = cmd.ExecuteReader();
        var rs = new ResultSet { Names = new string[dr.FieldCount], Types = new SqlType[dr.FieldCount] };
        var declared = new string[dr.FieldCount];
        while (dr.Read())
        {
            var row = new object[dr.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = dr.IsDBNull(i) ? null : dr.GetValue(i);
                declared[i] ??= dr.GetDataTypeName(i);
            }
            rs.Rows.Add(row);
        }
        for (int i = 0; i < rs.Names.Length; i++)
        {
            rs.Names[i] = dr.GetName(i);
            rs.Types[i] = TypeOf(declared[i], rs.Rows.Select(r => r[i]).Where(v => v != null).ToList());
            foreach (object[] row in rs.Rows)
                row[i] = row[i] == null ? null : FromSqlite(row[i], rs.Types[i]);
        }
        return rs;
    }

    /// <summary>The declared column type, or for an expression the type of its values (integers as int).</summary>
    static SqlType TypeOf(string declared, List<object> values)
    {
        string d = (declared ?? "").ToLowerInvariant();
        if (d == "" || d == "integer" || d == "real" || d == "text" || d == "blob")
        {
            if (values.Count == 0) return d == "integer" ? SqlType.Int : d == "real" ? SqlType.Float : SqlType.NVarChar;
            if (values.All(v => v is long)) return values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
            return values.All(v => v is long || v is double) ? SqlType.Float : SqlType.NVarChar;
        }
        if (d.Contains("bigint")) return SqlType.BigInt;
        if (d.Contains("int")) return SqlType.Int;
        if (d == "bit") return SqlType.Bit;
        if (d.Contains("uniqueidentifier")) return SqlType.Guid;
        if (d.Contains("date")) return SqlType.DateTime;
        if (d.Contains("float") || d.Contains("real") || d.Contains("decimal") || d.Contains("numeric") || d.Contains("money")) return SqlType.Float;
        return SqlType.NVarChar;
    }

    static object FromSqlite(object v, SqlType type) => type switch
    {
        SqlType.Int => Convert.ToInt32(v, CultureInfo.InvariantCulture),
        SqlType.BigInt => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        SqlType.Bit => v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v) != 0,
        SqlType.DateTime => DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
        SqlType.Guid => Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)),
        SqlType.Float => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        Guid g => g.ToString(),
        _ => v,
    };

    /// <summary>Converts a value to a variable's declared T-SQL type.</summary>
    static object Coerce(object v, string type)
    {
        string t = (type ?? "").Trim().ToLowerInvariant();
        if (v == null || v is DBNull) return null;
        if (t.StartsWith("bigint")) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        // smallint and tinyint take any Int32 value here, and Convert rounds fractions, while SQL
        // Server truncates them toward zero and raises an overflow outside each type's range.
        if (t.StartsWith("int") || t.StartsWith("smallint") || t.StartsWith("tinyint")) return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        if (t.StartsWith("bit")) return FromSqlite(v, SqlType.Bit);
        if (t.StartsWith("datetime")) return v is DateTime ? v : FromSqlite(v, SqlType.DateTime);
        if (t.StartsWith("uniqueidentifier")) return v is Guid ? v : FromSqlite(v, SqlType.Guid);
        if (t.StartsWith("float")) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        // Strings keep their full length here, while SQL Server cuts a value assigned to a
        // varchar(n) or nvarchar(n) variable down to n characters.
        if (t.Contains("char") || t.Contains("text")) return Convert.ToString(v, CultureInfo.InvariantCulture);
        return v;
    }
}
