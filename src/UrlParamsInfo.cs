/*
 * Issues and checks signed URL tokens that carry a menu ID and a user ID. GetToken joins the IDs
 * with the issue time, appends an HMAC-SHA256 signature and URL-encodes the result. GetParamsInfo
 * reverses this and fills MenuID and UserID only when the signature matches and the token is at
 * most seven days old.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace altaTec
{
    /// <summary>
    /// 参数类
    /// </summary>
    public class UrlParamsInfo
    {
        
        /// <summary>
        /// 菜单ID
        /// </summary>
        public string MenuID;

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID;


        public UrlParamsInfo()
        {

        }

        /// <summary>
        /// 获取参数的实例化
        /// </summary>
        /// <param name="token">URL编码的String</param>
        /// <returns>本系统7天内签发的Token时为true</returns>
        public bool GetParamsInfo(string token)
        {
            string[] tokenInfo = DataManager.UrlDecode(token).Split(',');
            DateTime time;
            // Any field count other than four fails, so an ID containing a comma makes its own
            // token unreadable; the signature is recomputed over the first three fields before the
            // time is parsed.
            if (tokenInfo.Length != 4 || tokenInfo[3] != Sign(tokenInfo[0] + "," + tokenInfo[1] + "," + tokenInfo[2])
                || !DateTime.TryParse(tokenInfo[2], out time) || DateTime.Now.Subtract(time).TotalDays > 7)
            {
                return false;
            }
            this.MenuID = tokenInfo[0];
            this.UserID = tokenInfo[1];
            return true;
        }

        /// <summary>
        /// 获得Token
        /// </summary>
        /// <param name="menuId">菜单ID</param>
        /// <param name="userId">用户ID</param>
        /// <returns></returns>
        public static string GetToken(string menuId, string userId)
        {
            // The time uses a fixed format that DateTime.TryParse reads back in GetParamsInfo.
            string info = menuId + "," + userId + "," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return DataManager.UrlEncode(info + "," + Sign(info));
        }

        /// <summary>
        /// 以EncryptKey签名（HMAC-SHA256）
        /// </summary>
        private static string Sign(string info)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["EncryptKey"])))
            {
                // Yields 64 uppercase hex characters; issuing and checking both depend on the same
                // EncryptKey setting.
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(info))).Replace("-", "");
            }
        }




    }//_end class
}//_end namespace
