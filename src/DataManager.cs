/*
 * Wraps one ADO.NET connection and an optional transaction, built from the provider factory named
 * by the "main" connection string. It runs SQL whose "?" markers are filled from a value array in
 * order. The connection opens lazily: a call that finds it closed opens it and closes it again
 * afterwards. BeginTrans keeps it open until CloseConnection, which rolls back anything not
 * committed. DbOperator, Append and Update all go through the same Execute path, so they share
 * that connection and transaction. Static helpers add URL coding, MD5 hashing, hex conversion and
 * AES encryption keyed from the EncryptKey setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using altaTec.Data;

namespace altaTec
{
    /// <summary>
    /// 数据访问：连接、事务、执行SQL（参数用?），连接由Web.config的connectionStrings["main"]给出
    /// </summary>
    public class DataManager
    {
        /// <summary>
        /// Read once when the class is first used, so every instance shares the same connection
        /// string and provider.
        /// </summary>
        private static readonly ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["main"];
        private DbProviderFactory factory;
        private DbConnection conn;
        private DbTransaction trans;
        /// <summary>
        /// Created on first use of Operator and then reused, so it always works through this
        /// manager's connection and transaction.
        /// </summary>
        private DbOperator dbOperator;

        public DataManager()
        {
            factory = DbProviderFactories.GetFactory(settings.ProviderName);
        }

        /// <summary>
        /// 数据库类型
        /// </summary>
        public eDatabaseTypes DatabaseType
        {
            // A case-sensitive substring test: any provider name containing "Oracle" selects
            // Oracle, and every other name counts as SQL Server.
            get { return settings.ProviderName.Contains("Oracle") ? eDatabaseTypes.Oracle : eDatabaseTypes.SqlServer; }
        }

        public DbOperator Operator
        {
            get
            {
                if (dbOperator == null)
                {
                    dbOperator = new DbOperator(this);
                }
                return dbOperator;
            }
        }

        #region 连接和事务
        /// <summary>
        /// Does nothing when a connection already exists, so nested calls reuse it instead of
        /// opening a second one.
        /// </summary>
        public void OpenConnection()
        {
            if (conn == null)
            {
                conn = factory.CreateConnection();
                conn.ConnectionString = settings.ConnectionString;
                conn.Open();
            }
        }

        public void CloseConnection()
        {
            if (conn != null)
            {
                // An uncommitted transaction is rolled back before the close, so CommitTrans must
                // come first for its work to persist.
                RollbackTrans();
                conn.Close();
                conn = null;
            }
        }

        public void BeginTrans()
        {
            OpenConnection();
            // After this, conn is never null, so Execute calls see an existing connection and
            // leave it open for the transaction.
            trans = conn.BeginTransaction();
        }

        public void CommitTrans()
        {
            // Requires a prior BeginTrans. Clearing trans makes a later RollbackTrans or
            // CloseConnection leave the committed work alone.
            trans.Commit();
            trans = null;
        }

        public void RollbackTrans()
        {
            if (trans != null)
            {
                trans.Rollback();
                trans = null;
            }
        }
        #endregion

        #region 执行SQL
        private T Execute<T>(string sql, object[] values, Func<DbCommand, T> run)
        {
            // Only the call that opens the connection closes it in the finally block, which also
            // rolls back any transaction.
            bool opened = conn == null;
            OpenConnection();
            try
            {
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Transaction = trans;
                    // Values are added in array order as p0, p1 and so on, matching the "?"
                    // markers from left to right. A null entry is sent as DBNull, and a null array
                    // adds no parameters.
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        DbParameter p = factory.CreateParameter();
                        p.ParameterName = "p" + i;
                        p.Value = values[i] ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    return run(cmd);
                }
            }
            finally
            {
                if (opened)
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// 执行SQL，返回影响的行数
        /// </summary>
        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return Execute(sql, values, c => c.ExecuteNonQuery());
        }

        /// <summary>
        /// 执行SQL，返回影响的行数
        /// </summary>
        public int DmExecuteNonQuery(string sql, params object[] values)
        {
            return ExecuteNonQuery(sql, values);
        }

        public object ExecuteScalar(string sql, params object[] values)
        {
            return Execute(sql, values, c => c.ExecuteScalar());
        }

        public DataTable ExecuteTable(string sql, params object[] values)
        {
            return Execute(sql, values, c =>
            {
                // Columns take their names and CLR types from the reader. Duplicate column names
                // in the result make Columns.Add throw.
                DataTable dt = new DataTable();
                using (DbDataReader r = c.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        dt.Columns.Add(r.GetName(i), r.GetFieldType(i));
                    }
                    // One buffer serves every row, because Rows.Add copies its values into a new
                    // DataRow.
                    object[] row = new object[r.FieldCount];
                    while (r.Read())
                    {
                        r.GetValues(row);
                        dt.Rows.Add(row);
                    }
                }
                // Marks all loaded rows Unchanged, so a later Update acts only on edits made after
                // the read.
                dt.AcceptChanges();
                return dt;
            });
        }

        public DbDataReader ExecuteReader(string sql)
        {
            // The connection is opened but not closed here. It stays open until CloseConnection,
            // so the returned reader remains readable.
            OpenConnection();
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = trans;
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// 取得新的ID（序列seq_id）
        /// </summary>
        public string GetNewID()
        {
            return ExecuteScalar("select next value for seq_id").ToString();
        }
        #endregion

        #region 保存DataTable
        /// <summary>
        /// 表中存在且可写的列
        /// </summary>
        private List<DataColumn> TableColumns(DataTable dt, string tableName)
        {
            // The always-false condition returns no rows but does return the table's full column
            // set, which is all this query is used for.
            DataTable schema = ExecuteTable("select * from " + tableName + " where 1=2");
            List<DataColumn> list = new List<DataColumn>();
            foreach (DataColumn dc in dt.Columns)
            {
                // Keeps only dt columns that the table also has, and skips AutoIncrement ones so
                // generated keys are left to the database.
                if (schema.Columns.Contains(dc.ColumnName) && !dc.AutoIncrement)
                {
                    list.Add(dc);
                }
            }
            return list;
        }

        private void Insert(DataRow dr, string tableName, List<DataColumn> columns)
        {
            string names = "", marks = "";
            object[] values = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                // Example: columns id,name give "insert into T (id,name) values (?,?)", with the
                // row's current id and name as values.
                names += (i == 0 ? "" : ",") + columns[i].ColumnName;
                marks += (i == 0 ? "" : ",") + "?";
                values[i] = dr[columns[i]];
            }
            ExecuteNonQuery("insert into " + tableName + " (" + names + ") values (" + marks + ")", values);
        }

        /// <summary>
        /// 追加DataTable的行到表
        /// </summary>
        public void Append(DataTable dt, string tableName)
        {
            List<DataColumn> columns = TableColumns(dt, tableName);
            foreach (DataRow dr in dt.Rows)
            {
                // Deleted rows have no current values to read, so they are skipped. Every other
                // row is inserted, Unchanged ones included.
                if (dr.RowState != DataRowState.Deleted)
                {
                    Insert(dr, tableName, columns);
                }
            }
        }

        /// <summary>
        /// 按行的状态保存DataTable（新增、修改、删除）
        /// </summary>
        public void Update(DataTable dt, string tableName, string primaryKey)
        {
            List<DataColumn> columns = TableColumns(dt, tableName);
            foreach (DataRow dr in dt.Rows)
            {
                // Unchanged and Detached rows match no branch and produce no statement.
                if (dr.RowState == DataRowState.Added)
                {
                    Insert(dr, tableName, columns);
                }
                else if (dr.RowState == DataRowState.Deleted)
                {
                    // A deleted row keeps only its Original version, so the key is read from
                    // there.
                    ExecuteNonQuery("delete " + tableName + " where " + primaryKey + "=?", dr[primaryKey, DataRowVersion.Original]);
                }
                else if (dr.RowState == DataRowState.Modified)
                {
                    string sets = "";
                    List<object> values = new List<object>();
                    foreach (DataColumn dc in columns)
                    {
                        // Every writable column except the key is set, whether or not it changed.
                        // The key comparison ignores case.
                        if (string.Compare(dc.ColumnName, primaryKey, true) != 0)
                        {
                            sets += (sets == "" ? "" : ",") + dc.ColumnName + "=?";
                            values.Add(dr[dc]);
                        }
                    }
                    // The where clause uses the Original key, so an edited key still finds the
                    // stored row. Example: id,name,age with key id gives "update T set
                    // name=?,age=? where id=?" bound to name, age and the original id.
                    values.Add(dr[primaryKey, DataRowVersion.Original]);
                    ExecuteNonQuery("update " + tableName + " set " + sets + " where " + primaryKey + "=?", values.ToArray());
                }
            }
        }
        #endregion

        #region 静态方法
        public static string UrlEncode(string s)
        {
            return HttpUtility.UrlEncode(s, Encoding.UTF8);
        }

        public static string UrlDecode(string s)
        {
            return HttpUtility.UrlDecode(s, Encoding.UTF8);
        }

        private static ICryptoTransform Cipher(bool encrypt)
        {
            Aes aes = Aes.Create();
            // MD5 always yields 16 bytes, so this is AES-128 whatever length the setting has.
            // Encrypt and Decrypt must see the same EncryptKey.
            aes.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["EncryptKey"]));
            aes.IV = aes.Key;
            return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        }

        /// <summary>
        /// 加密，结果为16进制字符串
        /// </summary>
        public static string Encrypt(string s)
        {
            byte[] data = Encoding.UTF8.GetBytes(s);
            // With the default PKCS7 padding, a 5-byte input becomes one 16-byte block, which is
            // 32 hex characters.
            return Hex(Cipher(true).TransformFinalBlock(data, 0, data.Length));
        }

        public static string Decrypt(string s)
        {
            byte[] data = FromHex(s);
            // The input must come from Encrypt under the same key. Other input can make
            // TransformFinalBlock throw a CryptographicException.
            return Encoding.UTF8.GetString(Cipher(false).TransformFinalBlock(data, 0, data.Length));
        }

        internal static byte[] FromHex(string s)
        {
            // Integer division ignores a trailing odd character, and a non-hex pair makes
            // Convert.ToByte throw. Example: "0aff" gives bytes 10 and 255.
            byte[] data = new byte[s.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            }
            return data;
        }

        private static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                // "x2" pads each byte to two lowercase digits, so byte 10 becomes "0a".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static string MD5Hash(string s)
        {
            // UserManager compares stored passwords against exactly this 32-character lowercase
            // form.
            return Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// 本系统的ID
        /// </summary>
        public static string GetSystemID()
        {
            // FlowManager stamps new tasks with this value and treats a node's system equal to it
            // as local.
            return ConfigurationManager.AppSettings["SystemID"];
        }
        #endregion
    }
}
