// Stand-in for the Jet OLE DB provider (System.Data.OleDb), written for this project, over SQLite
// (Mono.Data.Sqlite). Each execution runs a fresh SqliteCommand on the connection's SQLite
// connection, with the Jet SQL turned into SQLite SQL by JetSql.ToSqlite.
#pragma warning disable CS0436
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Runs Jet SQL against SQLite: each execution builds a fresh SqliteCommand from the JetSql
    /// translation and the parameter values in order, and ExecuteScalar reads the first column of
    /// the first row through ExecuteReader.
    /// </summary>
    public sealed class OleDbCommand : DbCommand
    {
        private OleDbConnection _connection;
        private readonly OleDbParameterCollection _parameters = new OleDbParameterCollection();

        public OleDbCommand() { }
        public OleDbCommand(string cmdText) { CommandText = cmdText; }
        public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; _connection = connection; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; } = true;
        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

        public new OleDbConnection Connection { get { return _connection; } set { _connection = value; } }
        protected override DbConnection DbConnection { get { return _connection; } set { _connection = (OleDbConnection)value; } }
        /// <summary>
        /// The transaction is only stored, never passed to the SQLite command, whereas the real
        /// class runs the command inside it.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        public new OleDbParameterCollection Parameters { get { return _parameters; } }
        protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

        public new OleDbParameter CreateParameter() { return new OleDbParameter(); }
        protected override DbParameter CreateDbParameter() { return CreateParameter(); }
        /// <summary>
        /// Does nothing, whereas the real class tries to cancel a running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        private SqliteCommand Build()
        {
            if (_connection == null) throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            // The real class also supports StoredProcedure and TableDirect.
            if (CommandType != CommandType.Text) throw new NotSupportedException("Only CommandType.Text is supported by the Jet stand-in.");
            var cmd = new SqliteCommand(JetSql.ToSqlite(CommandText ?? string.Empty), _connection.Inner);
            cmd.CommandTimeout = CommandTimeout;
            // Jet parameters are positional ('?'): the names given to Add/AddWithValue are ignored
            foreach (OleDbParameter p in _parameters)
                cmd.Parameters.Add(new SqliteParameter { Value = p.ValueForSqlite() });
            return cmd;
        }

        public override int ExecuteNonQuery() { using (var cmd = Build()) return cmd.ExecuteNonQuery(); }

        public override object ExecuteScalar()
        {
            using (var r = ExecuteReader())
                return r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
        }

        public new OleDbDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            using (var cmd = Build())
            using (var inner = cmd.ExecuteReader(behavior & ~CommandBehavior.CloseConnection))
                return new OleDbDataReader(_connection, inner, behavior);
        }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(behavior); }
    }

    /// <summary>Turns Jet SQL into SQLite SQL. Text inside '...' literals is never changed.</summary>
    internal static class JetSql
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex DeleteStar = new Regex(@"^(\s*DELETE)\s+(?:\[?\w+\]?\.)?\*\s+(FROM\b)", RegexOptions.IgnoreCase);
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\b", RegexOptions.IgnoreCase);
        private static readonly Regex Counter = new Regex(
            @"(?<=[(,]\s*)(\[?\w+\]?)\s+(?:COUNTER|AUTOINCREMENT)\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL|\s+PRIMARY\s+KEY|\s+CONSTRAINT\s+\[?\w+\]?\s+PRIMARY\s+KEY)*",
            RegexOptions.IgnoreCase);
        private static readonly Regex TextColumn = new Regex(
            @"(?<=[(,]\s*\[?\w+\]?\s+)(?:TEXT|VARCHAR|VCHAR|CHAR|NVARCHAR|NCHAR|STRING|MEMO|LONGTEXT|NTEXT)\b(?:\s*\(\s*\d+\s*\))?",
            RegexOptions.IgnoreCase);
        private static readonly Regex Identity = new Regex(@"@@IDENTITY\b", RegexOptions.IgnoreCase);
        private static readonly Regex DateLiteral = new Regex(@"#([^#'\r\n]+)#");

        public static string ToSqlite(string sql)
        {
            string limit = null;
            Match m = Top.Match(sql);
            // Jet's TOP also returns rows tied on the ORDER BY value, but the LIMIT appended below
            // cuts off at exactly that count.
            if (m.Success) { limit = m.Groups[2].Value; sql = m.Groups[1].Value + sql.Substring(m.Length); }
            sql = DeleteStar.Replace(sql, "$1 $2");
            bool ddl = CreateTable.IsMatch(sql);

            var sb = new StringBuilder(sql.Length + 16);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {   // a string literal ('...' in both; "..." is also a string in Jet): copy as a '...' literal
                    int j = i + 1;
                    var lit = new StringBuilder();
                    while (j < sql.Length)
                    {
                        if (sql[j] == c) { if (j + 1 < sql.Length && sql[j + 1] == c) { lit.Append(c); j += 2; continue; } break; }
                        lit.Append(sql[j++]);
                    }
                    sb.Append('\'').Append(lit.ToString().Replace("'", "''")).Append('\'');
                    i = Math.Min(j + 1, sql.Length);
                }
                else
                {
                    int j = i;
                    while (j < sql.Length && sql[j] != '\'' && sql[j] != '"') j++;
                    sb.Append(Code(sql.Substring(i, j - i), ddl));
                    i = j;
                }
            }
            sql = sb.ToString();
            if (limit != null) sql = sql.TrimEnd().TrimEnd(';') + " LIMIT " + limit;
            return sql;
        }

        private static string Code(string code, bool ddl)
        {
            code = Identity.Replace(code, "last_insert_rowid()");
            code = DateLiteral.Replace(code, d =>
            {
                DateTime t;
                if (!DateTime.TryParse(d.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return d.Value;
                return "'" + OleDbParameter.FormatDate(t) + "'";
            });
            if (ddl)
            {   // Jet's COUNTER is SQLite's rowid alias; Jet compares text without regard to case
                code = Counter.Replace(code, "$1 INTEGER PRIMARY KEY AUTOINCREMENT");
                code = TextColumn.Replace(code, "$0 COLLATE NOCASE");
            }
            return code;
        }
    }
}
