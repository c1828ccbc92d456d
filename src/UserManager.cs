/*
 * Authenticates a user against COM_YHB, either by name and MD5-hashed password or by a known ID.
 * On success it copies the row's fields into the read-only properties. Unless Debug is set, each
 * success also inserts an XT_OnlineUsers row keyed by a new GUID. A failed login sets
 * ErrorDescription and returns a non-zero code, leaving the previous user's properties untouched.
 * Static helpers look up display names by ID.
 */
using System;
using System.Data;

namespace altaTec
{
    /// <summary>
    /// 用户登录和用户信息（用户表COM_YHB，在线用户XT_OnlineUsers）
    /// </summary>
    public class UserManager
    {
        private DataManager dm;

        public UserManager(DataManager dm)
        {
            this.dm = dm;
        }

        public string UserID { get; private set; }
        public string UserName { get; private set; }
        public string CnName { get; private set; }
        public string UserDeptID { get; private set; }
        public string RoleLevel { get; private set; }
        public string Supervisor { get; private set; }
        public string Position { get; private set; }
        public bool IsSuperMan { get; private set; }
        public string OnlineGuid { get; private set; }
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// 调试登录：不记入在线用户
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// 用户名和密码登录
        /// </summary>
        /// <returns>0成功，1用户不存在，2密码错误</returns>
        public int Login(string type, string ip, string addr, string addr2, string userName, string password)
        {
            // If several rows share the name, only the first one is checked.
            DataTable dt = dm.ExecuteTable("select * from COM_YHB where yhm=?", userName);
            if (dt.Rows.Count == 0)
            {
                ErrorDescription = "用户不存在";
                return 1;
            }
            // The stored mm must equal the lowercase hex MD5 of the UTF-8 password, as
            // DataManager.MD5Hash produces it.
            if (dt.Rows[0]["mm"].ToString() != DataManager.MD5Hash(password))
            {
                ErrorDescription = "密码错误";
                return 2;
            }
            return Login(type, ip, addr, addr2, dt.Rows[0]);
        }

        /// <summary>
        /// 已确认用户ID的登录
        /// </summary>
        /// <returns>0成功，1用户不存在</returns>
        public int Login(string type, string ip, string addr, string addr2, string userId)
        {
            DataTable dt = dm.ExecuteTable("select * from COM_YHB where id=?", userId);
            if (dt.Rows.Count == 0)
            {
                ErrorDescription = "用户不存在";
                return 1;
            }
            return Login(type, ip, addr, addr2, dt.Rows[0]);
        }

        /// <summary>
        /// Both public logins end here. The row must carry every column read below, or indexing
        /// throws.
        /// </summary>
        private int Login(string type, string ip, string addr, string addr2, DataRow dr)
        {
            UserID = dr["id"].ToString();
            UserName = dr["yhm"].ToString();
            CnName = dr["xingming"].ToString();
            UserDeptID = dr["keshi_id"].ToString();
            RoleLevel = dr["rolelevel"].ToString();
            Supervisor = dr["supervisor"].ToString();
            Position = dr["position"].ToString();
            // Only the exact text "1" grants super-user status.
            IsSuperMan = dr["superman"].ToString() == "1";
            OnlineGuid = "";
            if (!Debug)
            {
                OnlineGuid = Guid.NewGuid().ToString();
                // The seven values bind in order to the seven "?" markers. getdate() fills both
                // timestamps on the server.
                dm.ExecuteNonQuery("insert into XT_OnlineUsers (guid,userid,usercnname,type,ip,addr,addr2,LoginTime,LastRegTime) values (?,?,?,?,?,?,?,getdate(),getdate())", OnlineGuid, UserID, CnName, type, ip, addr, addr2);
            }
            ErrorDescription = "";
            return 0;
        }

        /// <summary>
        /// 取得用户中文名
        /// </summary>
        public static string GetUserCnName(DataManager dm, string userId)
        {
            object o = dm.ExecuteScalar("select xingming from COM_YHB where id=?", userId);
            // A missing user and a null name both give "", since DBNull converts to an empty
            // string.
            return o == null ? "" : o.ToString();
        }

        /// <summary>
        /// 取得多个用户（ID以逗号分隔）的用户名，以sep分隔
        /// </summary>
        public static string GetUsersName(DataManager dm, string userIds, string sep)
        {
            string names = "";
            // Runs one query per ID and skips empty entries and unknown IDs. For example, "3,,9"
            // with sep "|" gives two names joined by "|", or one name if ID 9 does not exist.
            foreach (string id in userIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                object o = dm.ExecuteScalar("select yhm from COM_YHB where id=?", id);
                if (o != null)
                {
                    names += (names == "" ? "" : sep) + o.ToString();
                }
            }
            return names;
        }
    }
}
