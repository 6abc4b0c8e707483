// Stand-in for SQL Server: an ADO.NET provider over Mono.Data.Sqlite (one SQLite file holds
// every table). Its command rewrites just the T-SQL forms the program's SQL uses:
// x.dbo.T / [x].[dbo].T / dbo.T -> T, statements without ';' between them, getdate(),
// "if not exists(select ...) begin insert ... values(...); end", and the column IsNull
// (a keyword in SQLite) -> [IsNull].
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace GalvoZa.Stubs
{
    public sealed class TSqlSqliteFactory : DbProviderFactory
    {
        public static readonly TSqlSqliteFactory Instance = new TSqlSqliteFactory();
        public override DbConnection CreateConnection() { return new SqliteConnection(); }
        public override DbCommand CreateCommand() { return new TSqlCommand(); }
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new TSqlDataAdapter(); }
    }

    public sealed class TSqlDataAdapter : DbDataAdapter { }

    public sealed class TSqlCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private static readonly Regex Schema = new Regex(@"(\[\w+\]|\b\w+)\.\[dbo\]\.|\b\w+\.dbo\.|\bdbo\.", RegexOptions.IgnoreCase);
        private static readonly Regex Statement = new Regex(@"\b(select|insert|delete|update|if)\b", RegexOptions.IgnoreCase);
        private static readonly Regex IfNotExists = new Regex(@"\bif\s+not\s+exists\s*\((select\b.*?)\)\s*begin\s+insert\s+into\s+([\w\[\]]+\s*\([^)]*\))\s*values\s*\((.*?)\)\s*;?\s*end\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static string Rewrite(string sql)
        {
            sql = Schema.Replace(sql ?? "", "");
            // T-SQL runs statements one after another without ';': mark each start at top level
            var sb = new StringBuilder();
            int depth = 0; bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])))
                {
                    var m = Statement.Match(sql, i);
                    if (m.Success && m.Index == i)
                    {
                        string before = sb.ToString().TrimEnd();
                        if (before.Length > 0 && !before.EndsWith(";") && !Regex.IsMatch(before, @"\b(begin|union|all|except|intersect|exists|not)$", RegexOptions.IgnoreCase))
                            sb.Append(';');
                    }
                }
                sb.Append(c);
            }
            // For example, "if not exists(select 1 from A where k=1) begin insert into A(k)
            // values(1); end" becomes "insert into A(k) select 1 where not exists(select 1 from A
            // where k=1);".
            sql = IfNotExists.Replace(sb.ToString(), "insert into $2 select $3 where not exists($1);");
            sql = Regex.Replace(sql, @"(?<!\[)\bIsNull\b(?!\s*\()", "[IsNull]", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bgetdate\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The getter returns the text after Rewrite, not the T-SQL that was assigned. SqlCommand,
        /// by contrast, returns CommandText exactly as it was set.
        /// </summary>
        public override string CommandText { get { return inner.CommandText; } set { inner.CommandText = Rewrite(value); } }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        public override bool DesignTimeVisible { get; set; }
        protected override DbConnection DbConnection { get { return inner.Connection; } set { inner.Connection = (SqliteConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction)value; } }
        public override void Cancel() { inner.Cancel(); }
        public override void Prepare() { inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return inner.ExecuteScalar(); }
    }
}
