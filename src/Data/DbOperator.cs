/*
 * Gives callers a narrow handle onto one DataManager. Every member forwards to that manager, so
 * statements run on its open connection and inside any transaction it has begun. The database type
 * is read from the manager's provider name.
 */
using System.Data;

namespace altaTec.Data
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum eDatabaseTypes
    {
        SqlServer,
        Oracle
    }

    /// <summary>
    /// 数据库操作，使用所属DataManager的连接和事务
    /// </summary>
    public class DbOperator
    {
        private DataManager dm;

        public DbOperator(DataManager dm)
        {
            this.dm = dm;
        }

        public eDatabaseTypes DbType
        {
            get { return dm.DatabaseType; }
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return dm.ExecuteNonQuery(sql, values);
        }

        public DataTable ExecuteTable(string sql, params object[] values)
        {
            return dm.ExecuteTable(sql, values);
        }

        public void Append(DataTable dt, string tableName)
        {
            dm.Append(dt, tableName);
        }

        /// <summary>
        /// Save maps to DataManager.Update, which inserts, updates or deletes each row according to
        /// its RowState. Append, by contrast, inserts rows whatever their state.
        /// </summary>
        public void Save(DataTable dt, string tableName, string primaryKey)
        {
            dm.Update(dt, tableName, primaryKey);
        }

        public void CloseConnection()
        {
            dm.CloseConnection();
        }
    }
}
