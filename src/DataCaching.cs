/*
 * Keeps query results in the ASP.NET application cache, so repeated requests for the same key skip
 * the database.
 */
using System.Data;
using System.Web;

namespace altaTec
{
    /// <summary>
    /// 数据缓存
    /// </summary>
    public static class DataCaching
    {
        /// <summary>
        /// 按key取缓存的数据表，没有时执行sql并缓存
        /// </summary>
        public static DataTable GetDataTable(DataManager dm, string key, string sql)
        {
            DataTable dt = HttpRuntime.Cache[key] as DataTable;
            if (dt == null)
            {
                dt = dm.ExecuteTable(sql);
                // The table is stored with no expiry, and later callers get this same DataTable
                // object. A query that returns no rows is cached too.
                HttpRuntime.Cache.Insert(key, dt);
            }
            return dt;
        }
    }
}
