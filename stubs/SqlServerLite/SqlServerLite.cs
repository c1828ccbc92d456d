// Stand-in for SQL Server (which cannot be had here): an ADO.NET provider that takes the T-SQL
// the project sends, with "?" parameters, rewrites the few SQL Server forms it uses and runs
// them on SQLite through Mono.Data.Sqlite. A value longer than a declared varchar/nvarchar
// length is refused with SQL Server's message.
// Connection string: Data Source=file;Schema=ddl file;Seed=data file (both read when the file is new).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerLite
{
    public sealed class SqlServerLiteFactory : DbProviderFactory
    {
        public static readonly SqlServerLiteFactory Instance = new SqlServerLiteFactory();
        public override DbConnection CreateConnection() { return new LiteConnection(); }
        public override DbCommand CreateCommand() { return new LiteCommand(); }
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
    }

    public class SqlServerLiteException : DbException
    {
        public SqlServerLiteException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class LiteConnection : DbConnection
    {
        internal SqliteConnection Inner;
        private string connectionString = "";

        public override string ConnectionString { get { return connectionString; } set { connectionString = value; } }
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return Setting("Data Source"); } }
        public override string ServerVersion { get { return "SqlServerLite"; } }
        public override ConnectionState State { get { return Inner == null ? ConnectionState.Closed : Inner.State; } }
        /// <summary>
        /// In this stub ChangeDatabase does nothing and Database always reports main, whereas
        /// SqlConnection.ChangeDatabase switches the open connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { }

        private string Setting(string name)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object v;
            if (!b.TryGetValue(name, out v)) return null;
            string s = v.ToString();
            return name == "Data Source" || name == "Schema" || name == "Seed" ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s) : s;
        }

        public override void Open()
        {
            string file = Setting("Data Source");
            bool isNew = !File.Exists(file);
            Inner = new SqliteConnection("Data Source=" + file + ";Default Timeout=30;Journal Mode=Wal");
            Inner.Open();
            Run("pragma busy_timeout=30000; create table if not exists sys_sequences (name varchar(128) primary key, val bigint)");
            if (isNew)
            {
                foreach (string key in new[] { "Schema", "Seed" })
                {
                    string path = Setting(key);
                    if (path == null) continue;
                    foreach (string statement in Regex.Split(Regex.Replace(File.ReadAllText(path), @"^\s*--.*$", "", RegexOptions.Multiline), @";\s*\r?\n"))
                    {
                        if (statement.Trim() != "") new LiteCommand { Connection = this, CommandText = statement }.ExecuteNonQuery();
                    }
                }
            }
        }

        internal void Run(string sql)
        {
            using (var c = Inner.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
        }

        public override void Close()
        {
            if (Inner != null) { Inner.Close(); Inner = null; }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The requested isolation level is ignored here and SQLite's default transaction is
            // begun; SqlConnection.BeginTransaction applies the level passed in.
            return new LiteTransaction(this, Inner.BeginTransaction());
        }

        protected override DbCommand CreateDbCommand() { return new LiteCommand { Connection = this }; }
    }

    public sealed class LiteTransaction : DbTransaction
    {
        private readonly LiteConnection connection;
        internal readonly SqliteTransaction Inner;
        public LiteTransaction(LiteConnection connection, SqliteTransaction inner) { this.connection = connection; Inner = inner; }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public sealed class LiteCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private LiteConnection connection;
        private LiteTransaction transaction;

        public override string CommandText { get; set; }
        /// <summary>
        /// In this stub CommandTimeout is fixed at 30 and assignments are dropped; SqlCommand keeps
        /// the value set, with 30 only as its default.
        /// </summary>
        public override int CommandTimeout { get { return 30; } set { } }
        /// <summary>
        /// CommandType always reads Text and assignments are dropped, so CommandText is always run
        /// as SQL text; SqlCommand runs it as a stored procedure name when CommandType is
        /// StoredProcedure.
        /// </summary>
        public override CommandType CommandType { get { return CommandType.Text; } set { } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get { return connection; } set { connection = (LiteConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return transaction; } set { transaction = (LiteTransaction)value; } }
        /// <summary>
        /// Cancel and Prepare do nothing in this stub; SqlCommand.Cancel tries to stop a running
        /// command, and Prepare creates a prepared version of it on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SqliteParameter(); }

        public override int ExecuteNonQuery()
        {
            // if not exists (select ...) insert ...: the check, then the insert; 0 rows when it did not insert
            Match m = Regex.Match(CommandText, @"^\s*if\s+not\s+exists\s*(\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))\s*(insert\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                string check = m.Groups[1].Value;
                int n = Regex.Matches(StripStrings(check), @"\?").Count;
                var all = new List<object>();
                foreach (SqliteParameter p in inner.Parameters) all.Add(p.Value);
                using (var r = Run("select 1 where exists " + check, all.GetRange(0, n), c => c.ExecuteReader()))
                {
                    if (r.Read()) return 0;
                }
                return Run(m.Groups[2].Value, all.GetRange(n, all.Count - n), c => c.ExecuteNonQuery());
            }
            return Run(CommandText, null, c => c.ExecuteNonQuery());
        }

        public override object ExecuteScalar() { return Run(CommandText, null, c => c.ExecuteScalar()); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(CommandText, null, c => c.ExecuteReader(behavior));
        }

        private T Run<T>(string sql, List<object> values, Func<SqliteCommand, T> execute)
        {
            if (values == null)
            {
                values = new List<object>();
                foreach (SqliteParameter p in inner.Parameters) values.Add(p.Value);
            }
            using (var c = connection.Inner.CreateCommand())
            {
                c.Transaction = transaction == null ? null : transaction.Inner;
                c.CommandText = Translate(sql);
                for (int i = 0; i < values.Count; i++)
                {
                    c.Parameters.Add(new SqliteParameter("@p" + i, values[i] ?? DBNull.Value));
                }
                try
                {
                    return execute(c);
                }
                catch (SqliteException ex)
                {
                    if (ex.Message.Contains("CHECK constraint failed")) throw new SqlServerLiteException("将截断字符串或二进制数据。", ex);
                    throw new SqlServerLiteException(ex.Message, ex);
                }
            }
        }

        private static string StripStrings(string sql) { return Regex.Replace(sql, "'[^']*'", "''"); }

        private string NextValue(string name)
        {
            connection.Run("update sys_sequences set val=val+1 where name='" + name + "'");
            using (var c = connection.Inner.CreateCommand())
            {
                c.CommandText = "select val from sys_sequences where name='" + name + "'";
                return c.ExecuteScalar().ToString();
            }
        }

        private string Translate(string sql)
        {
            const RegexOptions I = RegexOptions.IgnoreCase;
            // "?" outside string literals becomes @p0, @p1, ...
            var sb = new StringBuilder();
            bool quoted = false;
            int n = 0;
            foreach (char ch in sql)
            {
                if (ch == '\'') quoted = !quoted;
                if (ch == '?' && !quoted) sb.Append("@p" + n++); else sb.Append(ch);
            }
            sql = sb.ToString();
            Match seq = Regex.Match(sql, @"^\s*create\s+sequence\s+(\w+)(?:\s+as\s+\w+)?(?:\s+start\s+with\s+(\d+))?", I);
            if (seq.Success)
            {
                long start = seq.Groups[2].Success ? long.Parse(seq.Groups[2].Value) : 1;
                return "insert into sys_sequences (name,val) values ('" + seq.Groups[1].Value + "'," + (start - 1) + ")";
            }
            sql = Regex.Replace(sql, @"next\s+value\s+for\s+(\w+)", x => NextValue(x.Groups[1].Value), I);
            if (Regex.IsMatch(sql, @"^\s*(create|alter)\s+table\b", I))
            {
                sql = Regex.Replace(sql, @"\b(big)?int\s+identity\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null)?(\s+primary\s+key)?", "integer primary key autoincrement", I);
                sql = Regex.Replace(sql, @"n?varchar\s*\(\s*max\s*\)", "text", I);
                sql = Regex.Replace(sql, @"\b(\w+)\s+(n?varchar\s*\(\s*(\d+)\s*\))", "$1 $2 check(length($1)<=$3)", I);
                return sql;
            }
            sql = Regex.Replace(sql, @"dateadd\s*\(\s*ss\s*,\s*(-?\d+)\s*,\s*(getdate\s*\(\s*\)|[^(),]+)\s*\)", "datetime($2,'$1 seconds')", I);
            sql = Regex.Replace(sql, @"getdate\s*\(\s*\)", "datetime('now','localtime')", I);
            sql = Regex.Replace(sql, @"^(\s*)delete\s+(?!from\b)", "$1delete from ", I);
            // '…' + … and … + '…' join with ||; literals are read whole, so a + inside one stays
            sql = Regex.Replace(sql, @"'[^']*'\s*\+|\+(?=\s*')|'[^']*'", x => x.Value.EndsWith("+") ? x.Value.TrimEnd('+') + "||" : x.Value);
            Match top = Regex.Match(sql, @"^(\s*select\s+)top\s+(\d+)\s+", I);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length) + " limit " + top.Groups[2].Value;
            }
            return sql;
        }
    }
}
