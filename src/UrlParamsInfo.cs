using System;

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
        /// <returns></returns>
        public bool GetParamsInfo(string token)
        {
            string[] tokenInfo = DataManager.UrlDecode(token).Split(',');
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
            return DataManager.UrlEncode(menuId + "," + userId + "," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }




    }//_end class
}//_end namespace
