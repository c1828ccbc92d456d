/*
 * Signs a web user in and loads their profile into the ASP.NET session. There are four entry
 * points: a password login, resuming from a "uguid" cookie through VerifyIdentity, an encrypted
 * token carrying a day count and client IP, and a debug login; the last three all end in
 * Login(userId). Each login packs the client's IPv4 address into a number to pick a location
 * label, hands it to UserManager.Login, and on success fills session keys for the user, their
 * default organisation units and query-driven path tags. Calls share the HttpContext, the last
 * UserManager, the initExpires flag and a construction-time clock.
 */
using System;
using System.Web;
using System.Data;

namespace altaTec
{
    public class LoginManager
    {
        /// <summary>
        /// Request whose session, cookies and server variables every member reads or writes; it is
        /// set only by the constructor.
        /// </summary>
        private HttpContext context;
        /// <summary>
        /// Last UserManager created by a login attempt; ErrorDescription reads its message.
        /// </summary>
        private UserManager um;
        private string getAddressMethod;
        /// <summary>
        /// Set by the debug login and copied to UserManager.Debug by Login(userId).
        /// </summary>
        private bool debug;


        public LoginManager(HttpContext context)
        {

            this.context = context;

        }

        /// <summary>
        /// 验证用户ID
        /// </summary>
        /// <param name="token">用户的Token</param>
        /// <param name="uid">用户ID</param>
        /// <returns></returns>
        public static bool VerifyUser(string token, string uid)
        {
            // Compares only the first comma-separated field of the decrypted token with uid; the
            // remaining fields are not checked.
            return DataManager.Decrypt(token).Split(',')[0] == uid;
        }

        /// <summary>
        /// 验证Token
        /// </summary>
        /// <param name="token">用户的Token</param>
        /// <param name="uid">用户ID</param>
        /// <param name="ip">用户IP</param>
        /// <returns></returns>
        public static bool VerifyToken(string token, string uid, string ip)
        {
            // Expects the decrypted text as userId,key,hash with at least three fields, where hash
            // must equal MD5Hash(uid + key + ip), which ties the token to one client IP.
            string[] encrStr = DataManager.Decrypt(token).Split(',');
            string userId = encrStr[0];
            string key = encrStr[1];
            string ktoken = encrStr[2];

            if (userId != uid)
            {
                return false;
            }

            if (DataManager.MD5Hash(uid + key + ip) != ktoken)
            {
                return false;
            }

            return true;

        }

        #region 验证身份
        /// <summary>
        /// 验证身份
        /// </summary>
        /// <returns>当前的身份是否有人员</returns>
        public bool VerifyIdentity()
        {
            bool isLogin = false;
            // An existing session userid counts as logged in; the cookie is consulted only when
            // there is none.
            if (context.Session["userid"] == null)
            {
                if (context.Request.Cookies["uguid"] != null)
                {
                    string guid = context.Request.Cookies["uguid"].Value;
                    // The cookie GUID is honoured only while its xt_m_session row has not expired;
                    // the logins below write these rows with a six-hour expiry.
                    DataTable dt = new DataManager().ExecuteTable("select userid from xt_m_session where guid=? and expires>getdate()", new object[] { guid });
                    if (dt.Rows.Count != 0)
                    {
                        string uid = dt.Rows[0][0].ToString();
                        // Cleared so the resumed login issues no new cookie or session row and the
                        // original expiry stays in place.
                        this.initExpires = false;
                        isLogin = this.Login(uid);
                    }
                }

            }
            else
            {
                isLogin = true;
            }

            return isLogin;

        }
        #endregion

        #region 属性
        /// <summary>
        /// 当前时间的字符串
        /// </summary>
        public string NowString
        {
            get
            {
                // Formatted once from now, which is fixed when the instance is created, so every
                // read on one instance returns the same text.
                if (nowString == null)
                {
                    nowString = now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return nowString;
            }
        }
        #endregion

        /// <summary>
        /// While true, Login(userId) issues a new "uguid" cookie; VerifyIdentity turns it off for
        /// resumed logins.
        /// </summary>
        bool initExpires = true;
        /// <summary>
        /// Captured at construction; NowString and GetTokenDays measure from this instant, not from
        /// the time of the call.
        /// </summary>
        DateTime now = DateTime.Now;


        #region 登录
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="password">密码</param>
        /// <returns>是否成功</returns>

        public bool Login(string userName, string password)
        {
            // Defaults the source to "pc", which skips the persistent cookie.
            return Login(userName, password, "pc");
        }

        public bool Login(string userName, string password, string from)
        {
            bool isSuccess = true;
            string ismobile = this.IsMobile ? "1" : "0";

            context.Session["ismobile"] = ismobile;

            DataManager dm = new DataManager();
            dm.OpenConnection();

            // Returns false before um is assigned, so on a fresh instance ErrorDescription then
            // reports the empty-field message.
            if (userName == "" || password == "")
            {
                isSuccess = false;
                dm.CloseConnection();
                return isSuccess;
            }

            // Removes online-user rows not refreshed in the last 60 seconds; on Oracle,
            // 60/(24*60*60) expresses 60 seconds as a fraction of a day, and elsewhere dateadd
            // subtracts 60 seconds.
            if (dm.DatabaseType == altaTec.Data.eDatabaseTypes.Oracle)
            {
                dm.ExecuteNonQuery("delete XT_OnlineUsers where LastRegTime<sysdate-60/(24*60*60)");
            }
            else
            {
                dm.ExecuteNonQuery("delete XT_OnlineUsers where LastRegTime<dateadd(ss,-60,getdate())");
            }


            string ip = context.Request.ServerVariables.Get("Remote_Addr").ToString();
            //获取地址
            string addr = "";
            altaTec.Address.AddressInfo ai = null;
            // Only addresses containing a dot are classified; anything else, such as an IPv6
            // address, keeps an empty location.
            if (ip.IndexOf(".") != -1)
            {
                string[] ips = ip.Split('.');
                double dIp = double.Parse(ips[0]) * 256.0 * 256.0 * 256.0 + double.Parse(ips[1]) * 256.0 * 256.0 + double.Parse(ips[2]) * 256 + double.Parse(ips[3]);

                // The three fixed ranges are exclusive at both ends; the first and third also
                // build a full AddressInfo, while the middle one only sets a label.
                if (dIp > 2886860800 && dIp < 2886926335)
                {
                    addr = "公司浦口内网";
                    ai = new altaTec.Address.AddressInfo();
                    ai.Address = addr;
                    ai.PointX = "118.600000";
                    ai.PointY = "32.100000";
                    ai.CityCode = "315";
                    ai.City = "南京市";
                    ai.Province = "江苏省";

                }
                else if (dIp > 2886991872 && dIp < 2887057407)
                {
                    addr = "公司内网";
                }
                else if (dIp > 2887057408 && dIp < 2887122943)
                {
                    addr = "公司江宁内网";
                    ai = new altaTec.Address.AddressInfo();
                    ai.Address = addr;
                    ai.PointX = "118.900000";
                    ai.PointY = "31.900000";
                    ai.CityCode = "315";
                    ai.City = "南京市";
                    ai.Province = "江苏省";
                }
                else
                {
                    // The GetAddress app setting picks the source: "baidu" calls AddressManager,
                    // and any other value uses the XT_IP range table; the setting must exist for
                    // ToString to succeed.
                    getAddressMethod = System.Configuration.ConfigurationManager.AppSettings["GetAddress"].ToString();
                    if (getAddressMethod == "baidu")
                    {
                        ai = altaTec.Address.AddressManager.GetAddress(ip);
                        if (ai != null)
                        {
                            addr = ai.Address;
                        }
                        else
                        {
                            addr = "未知";
                            // A failed remote lookup is recorded in XT_ERRORLOG with the IP, and
                            // the login continues with the unknown label.
                            dm.ExecuteNonQuery("insert into XT_ERRORLOG (id,errdesc) values (?,?)", new object[] { dm.GetNewID(), "未知ip" + ip });
                        }
                    }
                    else
                    {
                        // The XT_IP lookup runs only on non-Oracle databases; on Oracle this
                        // branch always yields the unknown label.
                        if (dm.DatabaseType != altaTec.Data.eDatabaseTypes.Oracle)
                        {
                            // Finds a row whose inclusive ip1..ip2 range holds the packed address
                            // and uses its first column as the label.
                            DataTable dt = dm.ExecuteTable("select ip3,ip4 from XT_IP where ip1<=? and ip2>=?", new object[] { dIp, dIp });
                            if (dt.Rows.Count != 0)
                            {
                                addr = dt.Rows[0][0].ToString();
                            }
                            else
                            {
                                addr = "未知";
                            }
                        }
                        else
                        {
                            addr = "未知";
                        }
                    }
                }
            }
            // Only this password path stores the label in the session; Login(userId) does not.
            context.Session["addr"] = addr;

            um = new UserManager(dm);
            // A return of 0 means success; any other value abandons the session further down.
            if (um.Login("2", ip, addr, addr, userName, password) == 0)
            {
                //如果不是PC端登录
                if (from !="pc")
                {
                    HttpCookie guidCookie = new HttpCookie("uguid");
                    string guid = Guid.NewGuid().ToString();
                    guidCookie.Value = guid;
                    DateTime expires = System.DateTime.Now.AddHours(6d);
                    guidCookie.Expires = expires;
                    context.Response.AppendCookie(guidCookie);
                    dm.ExecuteNonQuery("delete xt_m_session where expires<getdate() or userid=?",new string []{um.UserID});
                    dm.ExecuteNonQuery("insert into xt_m_session (guid,userid,expires) values (?,?,?)", new object[] { guid, um.UserID, expires });

                }
   


                string userdeptid = um.UserDeptID;
                context.Session["usercnname"] = um.CnName;
                // VerifyIdentity tests this key to treat later requests in the same session as
                // logged in.
                context.Session["userid"] = um.UserID;
                context.Session["username"] = um.UserName;
                context.Session["userdeptid"] = userdeptid;

                context.Session["rolelevel"] = um.RoleLevel;
                context.Session["supervisor"] = um.Supervisor;
                context.Session["position"] = um.Position;

                context.Session["superman"] = um.IsSuperMan ? "1" : "0";

                context.Session["theme"] = "spr";
                context.Session["userguid"] = um.OnlineGuid;

                // Each row ties the user to an organisation unit of type zzdm; rows with mrzz =
                // "1" supply the session value for that type.
                DataTable odt = dm.ExecuteTable("select keshi_id,keshi_mc,zzdm,zzcs,mrzz from COM_YHB_ZZ where renyuan_id=?", new object[] { um.UserID });
                int rowCount = odt.Rows.Count;
                string deptid;
                string deptname;
                string zzdm;
                for (int i = 0; i < rowCount; i++)
                {
                    deptid = odt.Rows[i][0].ToString();
                    deptname = odt.Rows[i][1].ToString();
                    zzdm = odt.Rows[i][2].ToString();
                    string mr = odt.Rows[i]["mrzz"].ToString();


                    // Builds a comma list per type, appending to any value already in the session;
                    // e.g. two rows of type A with ids 3 and 5 give A_list = "3,5".
                    context.Session[zzdm + "_list"] = (context.Session[zzdm + "_list"] == null ? "" : context.Session[zzdm + "_list"].ToString() + ",") + deptid;

                    // For flagged rows the type key holds the unit id, type_n its name and
                    // org_{zzcs}_n the name again; a later flagged row of the same type overwrites
                    // an earlier one.
                    if (mr == "1")
                    {
                        if (deptid == userdeptid)
                        {
                            // Set only when a flagged unit is the user's own department, so
                            // userdeptname may remain unset.
                            context.Session["userdeptname"] = deptname;
                        }

                        context.Session[zzdm] = deptid;
                        context.Session[zzdm + "_n"] = deptname;

                        context.Session["org_" + odt.Rows[i][3].ToString() + "_n"] = deptname;
                    }

                }//_end loop

                #region 路径标签

                // Each COM_XTBL row with fl=1 names a session key (blm) and a SQL text (blz) whose
                // tag expressions TagManager resolves against the current context.
                DataTable dt = DataCaching.GetDataTable(dm, "COM_XTBL", "select blm,blz from COM_XTBL where fl=1");
                rowCount = dt.Rows.Count;

                TagManager tagm = null;
                // TagManager is created only when there are rows, which is also the only case in
                // which the loop below uses it.
                if (rowCount > 0)
                {
                    tagm = new TagManager();
                    tagm.Context = context;
                }

                string tableName;
                string sql;
                
                for (int i = 0; i < rowCount; i++)
                {
                    tableName = dt.Rows[i][0].ToString();
                    sql = dt.Rows[i][1].ToString();
                    sql = tagm.ReplaceExpression(sql, "");
                    // Stores the first cell of the first row; each query must return at least one
                    // row or the indexing throws.
                    context.Session[tableName] = dm.ExecuteTable(sql).Rows[0][0].ToString();
                }

                #endregion




            }
            else
            {
                // A rejected login drops the whole session, including the ismobile value set at
                // the start.
                context.Session.Abandon();
                isSuccess = false;
            }




            // Closes the connection opened at the top on both the success and the rejection path.
            dm.CloseConnection();


            return isSuccess;

        }//_end Login
        #endregion


        #region 判断是否为手机
        /// <summary>
        /// 是否手机
        /// </summary>
        public bool IsMobile
        {
            get
            {
                // A null user agent is treated as empty; the lower-cased substring test counts any
                // agent containing android, iphone or ipad as mobile.
                string userAgent = (context.Request.UserAgent ?? "").ToLower();

                if ((userAgent.IndexOf("android") != -1) || (userAgent.IndexOf("iphone") != -1) || (userAgent.IndexOf("ipad") != -1))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion


        #region 调试用的登录
        /// <summary>
        /// 调试用的登录
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="debug">是否调试</param>
        /// <returns>如果成功返回true</returns>
        public bool Login(string userId, bool debug)
        {
            // Kept in a field so Login(userId) can pass it to UserManager, and mirrored in the
            // session as the text "true" or "false".
            this.debug = debug;
            if (debug)
            {
                context.Session["debug"] = "true";
            }
            else
            {
                context.Session["debug"] = "false";
            }
            return Login(userId);
        } 
        #endregion


        #region Token登录
        /// <summary>
        /// ip地址转化为double类型
        /// </summary>
        public double TokenIP
        {
            get
            {
                // While tokenIp is zero, the value is recomputed from the request on each read.
                if (tokenIp == 0)
                {
                    string ip = context.Request.ServerVariables.Get("Remote_Addr").ToString();
                    //IPv4为a*256^3+b*256^2+c*256+d，IPv6同样按字节计算
                    double dIp = 0;
                    foreach (byte b in System.Net.IPAddress.Parse(ip).GetAddressBytes())
                    {
                        dIp = dIp * 256.0 + b;
                    }
                    return dIp;
                }
                else
                {
                    return tokenIp;
                }
            }
        }
        /// <summary>
        /// 获得当前时间与指定时间的天数
        /// </summary>
        /// <returns></returns>
        public double GetTokenDays()
        {
            // Duration makes the span non-negative, so the result is the absolute fractional
            // number of days between now and a fixed reference instant.
            TimeSpan sTime = new TimeSpan(DateTime.Parse("2020-01-01 00:00:00").Ticks);
            TimeSpan nowTime = new TimeSpan(now.Ticks);
            TimeSpan tTime = sTime.Subtract(nowTime).Duration();
            return tTime.TotalDays;
        }

        /// <summary>
        /// 判断token365时间是否过期
        /// </summary>
        /// <param name="time">传进来的时间</param>
        /// <returns></returns>
        public bool Compare_TokenTime(string time)
        {
            // Accepts a day count within seven days of the current one in either direction: with a
            // current value of 100.3, "97.0" gives 3.3 and passes, while "92.0" gives 8.3 and
            // fails. Non-numeric text makes double.Parse throw.
            double tokenday = Math.Abs(GetTokenDays() - double.Parse(time));
            if (double.IsNaN(tokenday) || tokenday > 7)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// 获得登录用的token
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string GetToken(string userId)
        {

            // The plain text is userId,days,ip with days rounded to one decimal, e.g.
            // u1,1234.5,167772161, before encryption; Login_Token reads the fields back by
            // position.
            return DataManager.Encrypt(userId + "," + GetTokenDays().ToString("0.0") + "," + TokenIP.ToString());
        }

        /// <summary>
        /// 使用Token登录
        /// </summary>
        /// <param name="token">token</param>
        /// <returns>如果成功返回true，否则false</returns>
        public bool Login_Token(string token)
        {
            // Reads the fields written by GetToken: user id, day count and packed client IP.
            string[] encrStr = DataManager.Decrypt(token).Split(',');
            string userId = encrStr[0];
            string key = encrStr[1];
            string ktoken = encrStr[2];

            // The IP is compared as text, so it matches only when the request comes from the
            // address the token was issued to.
            if (!Compare_TokenTime(key) || TokenIP.ToString() != ktoken)
            {
                return false;
            }

            // Unless initExpires was cleared, a token login also issues a fresh "uguid" cookie.
            return Login(userId);

        }
        #endregion


        double tokenIp;
        /// <summary>
        /// Cache for NowString; it stays null until the first read.
        /// </summary>
        string nowString;

        #region 当用户已经确认时的登录
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <returns>是否成功</returns>
        public bool Login(string userId)
        {
            // Follows the password login for an already identified user, but without a credential
            // check, online-user cleanup, storing addr in the session, or explicit connection open
            // and close.
            bool isSuccess = true;
            string ismobile = this.IsMobile ? "1" : "0";

            context.Session["ismobile"] = ismobile;

            DataManager dm = new DataManager();
            string ip = context.Request.ServerVariables.Get("Remote_Addr").ToString();


            //获取地址
            string addr = "";
            altaTec.Address.AddressInfo ai = null;
            if (ip.IndexOf(".") != -1)
            {
                string[] ips = ip.Split('.');
                double dIp = double.Parse(ips[0]) * 256.0 * 256.0 * 256.0 + double.Parse(ips[1]) * 256.0 * 256.0 + double.Parse(ips[2]) * 256 + double.Parse(ips[3]);

                if (dIp > 2886860800 && dIp < 2886926335)
                {
                    addr = "公司浦口内网";
                    ai = new altaTec.Address.AddressInfo();
                    ai.Address = addr;
                    ai.PointX = "118.600000";
                    ai.PointY = "32.100000";
                    ai.CityCode = "315";
                    ai.City = "南京市";
                    ai.Province = "江苏省";

                }
                else if (dIp > 2886991872 && dIp < 2887057407)
                {
                    addr = "公司内网";
                }
                else if (dIp > 2887057408 && dIp < 2887122943)
                {
                    addr = "公司江宁内网";
                    ai = new altaTec.Address.AddressInfo();
                    ai.Address = addr;
                    ai.PointX = "118.900000";
                    ai.PointY = "31.900000";
                    ai.CityCode = "315";
                    ai.City = "南京市";
                    ai.Province = "江苏省";
                }
                else
                {
                    getAddressMethod = System.Configuration.ConfigurationManager.AppSettings["GetAddress"].ToString();
                    if (getAddressMethod == "baidu")
                    {
                        ai = altaTec.Address.AddressManager.GetAddress(ip);
                        if (ai != null)
                        {
                            addr = ai.Address;
                        }
                        else
                        {
                            addr = "未知";
                            dm.ExecuteNonQuery("insert into XT_ERRORLOG (id,errdesc) values (?,?)", new object[] { dm.GetNewID(), "未知ip" + ip });
                        }
                    }
                    else
                    {
                        // Unlike the password login, the XT_IP range table is queried on every
                        // database type.
                        DataTable dt = dm.ExecuteTable("select ip3,ip4 from XT_IP where ip1<=? and ip2>=?", new object[] { dIp, dIp });
                        if (dt.Rows.Count != 0)
                        {
                            addr = dt.Rows[0][0].ToString();
                        }
                        else
                        {
                            addr = "未知";
                        }
                    }
                }
            }

            um = new UserManager(dm);
            um.Debug = this.debug;
            // Passes the user id without a password; 0 again means success.
            if (um.Login("2", ip, addr, addr, userId) == 0)
            {
                // The cookie and xt_m_session row are issued for every caller except a resumed
                // login from VerifyIdentity.
                if (this.initExpires)
                {
                    HttpCookie guidCookie = new HttpCookie("uguid");
                    string guid = Guid.NewGuid().ToString();
                    guidCookie.Value = guid;
                    DateTime expires = System.DateTime.Now.AddHours(6d);
                    guidCookie.Expires = expires;
                    context.Response.AppendCookie(guidCookie);
                    dm.ExecuteNonQuery("delete xt_m_session where expires<getdate() or userid=?", new string[] { um.UserID });
                    dm.ExecuteNonQuery("insert into xt_m_session (guid,userid,expires) values (?,?,?)", new object[] { guid, um.UserID, expires });

                }

                string userdeptid = um.UserDeptID;
                context.Session["usercnname"] = um.CnName;
                context.Session["userid"] = um.UserID;
                context.Session["username"] = um.UserName;
                context.Session["userdeptid"] = userdeptid;

                context.Session["superman"] = um.IsSuperMan ? "1" : "0";

                context.Session["rolelevel"] = um.RoleLevel;
                context.Session["supervisor"] = um.Supervisor;
                context.Session["position"] = um.Position;

                context.Session["theme"] = "spr";
                context.Session["userguid"] = um.OnlineGuid;

                // The unit list and default-unit keys are filled exactly as in the password login.
                DataTable dt = dm.ExecuteTable("select keshi_id,keshi_mc,zzdm,zzcs,mrzz from COM_YHB_ZZ where renyuan_id=?", new object[] { um.UserID });
                int rowCount = dt.Rows.Count;
                string deptid;
                string deptname;
                string zzdm;
                for (int i = 0; i < rowCount; i++)
                {
                    deptid = dt.Rows[i][0].ToString();
                    deptname = dt.Rows[i][1].ToString();
                    zzdm = dt.Rows[i][2].ToString();
                    string mr = dt.Rows[i]["mrzz"].ToString();


                    context.Session[zzdm + "_list"] = (context.Session[zzdm + "_list"] == null ? "" : context.Session[zzdm + "_list"].ToString() + ",") + deptid;

                    if (mr == "1")
                    {
                        if (deptid == userdeptid)
                        {
                            context.Session["userdeptname"] = deptname;
                        }


                        context.Session[zzdm] = deptid;
                        context.Session[zzdm + "_n"] = deptname;

                        context.Session["org_" + dt.Rows[i][3].ToString() + "_n"] = deptname;

                   
                    }

                }//_end loop

                #region 路径标签

                // Unlike the password login, the path tag definitions are read straight from the
                // database rather than through DataCaching.
                dt = dm.ExecuteTable("select blm,blz from COM_XTBL where fl=1");
                rowCount = dt.Rows.Count;

                TagManager tagm = null;
                if (rowCount > 0)
                {
                    tagm = new TagManager();
                    tagm.Context = context;
                }

                string tableName;
                string sql;

                for (int i = 0; i < rowCount; i++)
                {
                    tableName = dt.Rows[i][0].ToString();
                    sql = dt.Rows[i][1].ToString();
                    sql = tagm.ReplaceExpression(sql, "");
                    context.Session[tableName] = dm.ExecuteTable(sql).Rows[0][0].ToString();
                }

                #endregion


            }
            else
            {
                context.Session.Abandon();
                isSuccess = false;
            }

            return isSuccess;

        }//end Login
        #endregion


        #region 获得最后出错信息
        /// <summary>
        /// 获得最后出错信息
        /// </summary>
        public string ErrorDescription
        {
            get
            {
                // Until a UserManager exists, as on a fresh instance after the empty-credential
                // return, the empty-field message is returned; otherwise UserManager's own message
                // is used.
                return um == null ? "用户名和密码不能为空" : um.ErrorDescription;
            }
        }
        #endregion



    }
}
