// Stands in for SQL Server: a SQLite connection that rewrites the T-SQL forms the project sends
// (Dapper reads in src/ and stubs/Framework.DB.cs) into SQLite before running them. EF Core shares it
// through UseSqlite(connection); its SQLite SQL passes through unchanged. Not a general translator.
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>A SQLite connection ("Data Source=/tmp/x.db") whose commands accept the project's T-SQL.</summary>
    public class SqlServerConnection : SqliteConnection
    {
        static SqlServerConnection()
        {
            // GUIDs are stored as TEXT (as EF Core's SQLite provider does); Dapper reads them back as
            // Guid and Guid?. The built-in Guid mapping has to go for the handler to be used.
            SqlMapper.RemoveTypeMap(typeof(Guid));
            SqlMapper.RemoveTypeMap(typeof(Guid?));
            SqlMapper.AddTypeHandler(typeof(Guid), new GuidHandler()); // Guid? too
        }

        public SqlServerConnection(string connectionString) : base(connectionString)
        {
        }

        public override SqliteCommand CreateCommand() =>
            new SqlServerCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };

        private sealed class GuidHandler : SqlMapper.ITypeHandler
        {
            public object Parse(Type destinationType, object value) => value switch
            {
                null or DBNull => null,
                Guid g => g,
                byte[] b => new Guid(b),
                _ => Guid.Parse(value.ToString()),
            };

            public void SetValue(IDbDataParameter parameter, object value)
            {
                parameter.DbType = DbType.String;
                parameter.Value = value is Guid g ? TSql.GuidText(g) : DBNull.Value;
            }
        }
    }

    /// <summary>Keeps the text as the caller set it and runs its SQLite rewrite.</summary>
    internal class SqlServerCommand : SqliteCommand
    {
        private string _source;

        public override string CommandText
        {
            get => base.CommandText;
            set { _source = value; base.CommandText = value; }
        }

        // ExecuteNonQuery, ExecuteScalar, ExecuteDbDataReader and the async forms all end here.
        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (!string.IsNullOrEmpty(_source) && Connection?.State == ConnectionState.Open)
            {
                base.CommandText = TSql.Translate(_source, this);
                TSql.BindParameters(this);
            }

            return base.ExecuteReader(behavior);
        }
    }

    /// <summary>The rewrite rules, each for the forms the project sends.</summary>
    internal static class TSql
    {
        private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        private const string Lit = "'\u0001*'"; // a string literal in masked text

        private static readonly Regex CreateProc = new(@"^\s*(?:--[^\n]*\n\s*)*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\s+BEGIN\b(.*)\bEND\s*;?\s*$", O);
        private static readonly Regex Exec = new(@"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*)$", O);
        private static readonly Regex NPrefix = new(@"(?<!\w)N(?=')", O);
        private static readonly Regex PlusAfterLiteral = new($@"({Lit}\s*)\+", O);
        private static readonly Regex PlusBeforeLiteral = new($@"\+(\s*{Lit})", O);
        private static readonly Regex NextSelect = new(@"\G\r?\n[ \t]*SELECT\b", O);
        private static readonly Regex SplittableStart = new(@"^\s*(SELECT|UPDATE|DELETE)\b", O);
        private static readonly Regex ContinuedEnd = new(@"(\b(UNION|ALL|EXCEPT|INTERSECT|AS)|[(,=])\s*$", O);
        private static readonly Regex NoCount = new(@"^\s*SET\s+NOCOUNT\s+(ON|OFF)\s*$", O);
        private static readonly Regex Top = new(@"\bSELECT\s+(TOP\s*\(\s*(\d+)\s*\)\s*)", O);
        private static readonly Regex OffsetFetch = new(@"\bOFFSET\s+(\S+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+)\s+ROWS?\s+ONLY\b", O);
        private static readonly Regex IsJson = new(@"\bISJSON\s*\(", O);
        private static readonly Regex OpenJson = new(@"\bOPENJSON\s*\(", O);
        private static readonly Regex OpenJsonWith = new(@"\G\s*WITH\s*\(", O);
        private static readonly Regex OpenJsonAlias = new(@"\G\s*AS\s+(\w+)", O);
        private static readonly Regex OpenJsonColumn = new(@"^\s*(\[?\w+\]?)\s.*?('(?:[^']|'')*')\s*$", O);
        private static readonly Regex Merge = new(@"^\s*MERGE\s+(?:INTO\s+)?(\S+)\s+(?:AS\s+)?target\s+USING\s*\(\s*SELECT\s+(.*?)\)\s*(?:AS\s+)?source\s+" +
            @"ON\s+target\.\[?(\w+)\]?\s*=\s*source\.\[?\w+\]?\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(.*?)\s+" +
            @"WHEN\s+NOT\s+MATCHED(?:\s+BY\s+TARGET)?\s+THEN\s+INSERT\s*\((.*?)\)\s*VALUES\s*\((.*?)\)\s*$", O);
        private static readonly Regex AsAlias = new(@"^\s*(.*?)\s+AS\s+\[?(\w+)\]?\s*$", O);
        private static readonly Regex SetItem = new(@"^\s*(?:target\.)?(\[?\w+\]?)\s*=\s*(.*?)\s*$", O);
        private static readonly Regex SourceRef = new(@"^\s*source\.\[?(\w+)\]?\s*$", O);
        private static readonly Regex DeleteNoFrom = new(@"^\s*DELETE\b(?!\s+FROM\b)", O);
        private static readonly Regex GetUtcDate = new(@"\bGETUTCDATE\s*\(\s*\)", O);
        private static readonly Regex CountOne = new(@"\(\s*SELECT\s+COUNT\(1\)", O);
        private static readonly Regex CountCompare = new(@"\G\s*>=\s*(@\w+)", O);
        private static readonly Regex GuidLiteral = new("'\u0001{36}'", O);
        private static readonly Regex Param = new(@"(?<![\w@])@\w+", O);
        private static readonly Regex CreateTable = new(@"^\s*CREATE\s+TABLE\b", O);
        private static readonly Regex TextColumn = new(@"""\s+TEXT\b", O);

        // UTC now as "yyyy-MM-dd HH:mm:ss.FFFFFFF" (trailing zeros of the fraction dropped).
        private const string UtcNowSql = "(rtrim(rtrim(strftime('%Y-%m-%d %H:%M:%f', 'now'), '0'), '.'))";
        private const string ProcTable = "CREATE TABLE IF NOT EXISTS __Procedures (Name TEXT PRIMARY KEY COLLATE NOCASE, Parameters TEXT NOT NULL, Body TEXT NOT NULL)";

        public static string GuidText(Guid g) => g.ToString("D").ToUpperInvariant();

        public static string Translate(string sql, SqliteCommand command)
        {
            var proc = CreateProc.Match(Mask(sql));
            if (proc.Success)
            {
                // Store the procedure in the database file instead of running it.
                var parameters = string.Join(",", Param.Matches(Mask(Text(sql, proc.Groups[2]))).Select(m => m.Value));
                return $"{ProcTable};\nINSERT OR REPLACE INTO __Procedures (Name, Parameters, Body) VALUES " +
                       $"({Quote(Text(sql, proc.Groups[1]))}, {Quote(parameters)}, {Quote(Text(sql, proc.Groups[3]))})";
            }

            // N'..' -> '..', and + beside a string literal -> ||.
            sql = Edit(sql, NPrefix, _ => "");
            sql = Edit(sql, PlusAfterLiteral, m => Text(sql, m.Groups[1]) + "||");
            sql = Edit(sql, PlusBeforeLiteral, m => "||" + Text(sql, m.Groups[1]));
            // Guid literals: '<guid>' (WorkContentRepository writes them lowercase) -> uppercase.
            sql = Edit(sql, GuidLiteral, m => Guid.TryParseExact(sql.Substring(m.Index + 1, 36), "D", out var g) ? $"'{GuidText(g)}'" : sql.Substring(m.Index, m.Length));
            sql = SeparateStatements(sql);

            var statements = Split(sql, Mask(sql), 0, sql.Length, ';');
            return string.Join(";", statements.Select(s => TranslateStatement(s, command)));
        }

        private static string TranslateStatement(string s, SqliteCommand command)
        {
            var exec = Exec.Match(Mask(s));
            if (exec.Success)
            {
                return RunProcedure(Text(s, exec.Groups[1]), Text(s, exec.Groups[2]), command);
            }

            if (NoCount.IsMatch(s))
            {
                return "";
            }

            // SELECT TOP (n) ... -> SELECT ... LIMIT n.
            var top = Top.Match(Mask(s));
            if (top.Success)
            {
                var rest = s[(top.Groups[1].Index + top.Groups[1].Length)..];
                s = s[..top.Groups[1].Index] + rest.TrimEnd() + " LIMIT " + top.Groups[2].Value + rest[rest.TrimEnd().Length..];
            }

            // OFFSET x ROWS FETCH NEXT y ROWS ONLY -> LIMIT y OFFSET x.
            s = Edit(s, OffsetFetch, m => $"LIMIT {Text(s, m.Groups[2])} OFFSET {Text(s, m.Groups[1])}");
            // ISJSON -> json_valid, OPENJSON ... WITH (...) AS alias -> a json_each subquery.
            s = Edit(s, IsJson, _ => "json_valid(");
            s = ReplaceOpenJson(s);
            // MERGE ... -> INSERT ... ON CONFLICT DO UPDATE.
            var merge = Merge.Match(Mask(s));
            if (merge.Success)
            {
                s = MergeToUpsert(s, merge);
            }

            s = CastCountComparison(s);
            // Text columns (EF Core's CREATE TABLE) compare ignoring case, as under SQL
            // Server's default collation, where a uniqueidentifier also equals its lowercase text.
            if (CreateTable.IsMatch(s))
            {
                s = Edit(s, TextColumn, m => m.Value + " COLLATE NOCASE");
            }

            // DELETE table -> DELETE FROM table, and GETUTCDATE().
            s = Edit(s, DeleteNoFrom, m => m.Value + " FROM");
            return Edit(s, GetUtcDate, _ => UtcNowSql);
        }

        // EXEC [dbo].[Name] @a,@b runs the stored body with the declared parameters replaced
        // by the arguments, in order.
        private static string RunProcedure(string name, string argumentText, SqliteCommand command)
        {
            string declared, body;
            using (var lookup = new SqliteCommand(ProcTable + "; SELECT Parameters, Body FROM __Procedures WHERE Name = $name", command.Connection, command.Transaction))
            {
                lookup.Parameters.AddWithValue("$name", name);
                using var reader = lookup.ExecuteReader();
                if (!reader.Read())
                {
                    throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
                }

                declared = reader.GetString(0);
                body = reader.GetString(1);
            }

            var names = declared.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var args = Split(argumentText, Mask(argumentText), 0, argumentText.Length, ',').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            body = Edit(body, Param, m =>
            {
                var i = names.FindIndex(n => n.Equals(m.Value, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i < args.Count ? args[i] : m.Value;
            });
            return Translate(body, command);
        }

        // A line starting with SELECT after a finished SELECT/UPDATE/DELETE statement (no ;
        // between them) starts a new statement.
        private static string SeparateStatements(string sql)
        {
            var mask = Mask(sql);
            var sb = new StringBuilder();
            int depth = 0, start = 0;
            for (var i = 0; i < sql.Length; i++)
            {
                var c = mask[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ';') start = i + 1;
                else if (c is '\r' or '\n' && depth == 0 && NextSelect.IsMatch(mask, i))
                {
                    var current = mask[start..i];
                    if (SplittableStart.IsMatch(current) && !ContinuedEnd.IsMatch(current))
                    {
                        sb.Append(';');
                        start = i;
                    }
                }

                sb.Append(sql[i]);
            }

            return sb.ToString();
        }

        private static string ReplaceOpenJson(string s)
        {
            for (Match m; (m = OpenJson.Match(Mask(s))).Success;)
            {
                var mask = Mask(s);
                var argEnd = Close(mask, m.Index + m.Length - 1);
                var with = OpenJsonWith.Match(mask, argEnd + 1);
                var withEnd = with.Success ? Close(mask, with.Index + with.Length - 1) : -1;
                var alias = withEnd > 0 ? OpenJsonAlias.Match(mask, withEnd + 1) : Match.Empty;
                if (!alias.Success)
                {
                    throw new NotSupportedException("OPENJSON is only supported as OPENJSON(col) WITH (...) AS alias.");
                }

                var columns = Split(s, mask, with.Index + with.Length, withEnd, ',').Select(def =>
                {
                    var c = OpenJsonColumn.Match(def);
                    // NOCASE follows SQL Server's default case-insensitive collation.
                    return $"json_extract(value, {c.Groups[2].Value}) COLLATE NOCASE AS {c.Groups[1].Value}";
                });
                var column = s[(m.Index + m.Length)..argEnd];
                s = s[..m.Index] + $"(SELECT {string.Join(", ", columns)} FROM json_each({column})) AS {alias.Groups[1].Value}" +
                    s[(alias.Index + alias.Length)..];
            }

            return s;
        }

        // MetadataFilterExtensions compares "(SELECT COUNT(1) ...) >= @p" with a string parameter, which
        // SQL Server converts to a number and SQLite would compare as text (always greater).
        private static string CastCountComparison(string s)
        {
            for (var at = 0; CountOne.Match(Mask(s), at) is { Success: true } m;)
            {
                at = Close(Mask(s), m.Index) + 1;
                var p = CountCompare.Match(Mask(s), at);
                if (p.Success)
                {
                    s = s[..p.Groups[1].Index] + $"CAST({p.Groups[1].Value} AS INTEGER)" + s[(p.Groups[1].Index + p.Groups[1].Length)..];
                }
            }

            return s;
        }

        private static string MergeToUpsert(string s, Match m)
        {
            var mask = Mask(s);
            // source alias -> expression, from "SELECT @Id AS Id, ...".
            var source = Split(s, mask, m.Groups[2].Index, m.Groups[2].Index + m.Groups[2].Length, ',')
                .Select(x => AsAlias.Match(x)).ToDictionary(x => x.Groups[2].Value, x => x.Groups[1].Value, StringComparer.OrdinalIgnoreCase);
            string Resolve(string e) => SourceRef.Match(e) is { Success: true } r ? source[r.Groups[1].Value] : e.Trim();

            var columns = Split(s, mask, m.Groups[5].Index, m.Groups[5].Index + m.Groups[5].Length, ',').Select(c => c.Trim()).ToList();
            var values = Split(s, mask, m.Groups[6].Index, m.Groups[6].Index + m.Groups[6].Length, ',').ToList();
            var updates = Split(s, mask, m.Groups[4].Index, m.Groups[4].Index + m.Groups[4].Length, ',').Select(x =>
            {
                var set = SetItem.Match(x);
                var i = values.FindIndex(v => v.Trim().Equals(set.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
                return $"{set.Groups[1].Value} = " + (i >= 0 ? $"excluded.{columns[i]}" : Resolve(set.Groups[2].Value));
            });
            return $"INSERT INTO {m.Groups[1].Value} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values.Select(Resolve))}) " +
                   $"ON CONFLICT({m.Groups[3].Value}) DO UPDATE SET {string.Join(", ", updates)}";
        }

        // Guid values as uppercase text; @names bound ignoring case.
        public static void BindParameters(SqliteCommand command)
        {
            var parameters = command.Parameters.Cast<SqliteParameter>().ToList();
            foreach (var p in parameters.Where(p => p.Value is Guid))
            {
                var text = GuidText((Guid)p.Value);
                p.DbType = DbType.String;
                p.Value = text;
            }

            foreach (var name in Param.Matches(Mask(command.CommandText)).Select(m => m.Value).Distinct())
            {
                if (parameters.Any(p => p.ParameterName == name || p.ParameterName == name[1..]))
                {
                    continue;
                }

                var match = parameters.FirstOrDefault(p => p.ParameterName.TrimStart('@', '$', ':').Equals(name[1..], StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    command.Parameters.Add(new SqliteParameter(name, match.Value) { SqliteType = match.SqliteType, Size = match.Size });
                }
            }
        }

        // The SQL with the inside of each string literal replaced by \u0001, so patterns only match code.
        private static string Mask(string s)
        {
            var c = s.ToCharArray();
            for (var i = 0; i < c.Length; i++)
            {
                if (c[i] != '\'') continue;
                for (i++; i < c.Length; i++)
                {
                    if (c[i] == '\'' && (i + 1 == c.Length || c[i + 1] != '\'')) break; // closing quote
                    if (c[i] == '\'') c[i++] = '\u0001'; // '' inside the literal
                    c[i] = '\u0001';
                }
            }

            return new string(c);
        }

        // Replaces each match of the pattern in the masked text with what the function returns.
        private static string Edit(string s, Regex pattern, Func<Match, string> replace)
        {
            var sb = new StringBuilder();
            var last = 0;
            foreach (Match m in pattern.Matches(Mask(s)))
            {
                sb.Append(s, last, m.Index - last).Append(replace(m));
                last = m.Index + m.Length;
            }

            return sb.Append(s, last, s.Length - last).ToString();
        }

        private static string Text(string s, Group g) => s.Substring(g.Index, g.Length);

        private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

        // The index of the ) that closes the ( at open.
        private static int Close(string mask, int open)
        {
            for (int i = open, depth = 0; i < mask.Length; i++)
            {
                if (mask[i] == '(') depth++;
                else if (mask[i] == ')' && --depth == 0) return i;
            }

            throw new NotSupportedException("Unbalanced parentheses in SQL.");
        }

        // Splits s[from..to] at each separator outside literals and parentheses.
        private static List<string> Split(string s, string mask, int from, int to, char separator)
        {
            var parts = new List<string>();
            var depth = 0;
            var start = from;
            for (var i = from; i < to; i++)
            {
                if (mask[i] == '(') depth++;
                else if (mask[i] == ')') depth--;
                else if (mask[i] == separator && depth == 0)
                {
                    parts.Add(s[start..i]);
                    start = i + 1;
                }
            }

            parts.Add(s[start..to]);
            return parts;
        }
    }
}
