/*
 * Sends one work message per call by serialising the arguments to JSON and posting them with
 * WebClient to the configured WeChatUrl address.
 */
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace altaTec.WebManager
{
    /// <summary>
    /// 消息：微信工作消息发到设置WeChatUrl的地址，没有设置时不发送
    /// </summary>
    public class Messaging
    {
        /// <summary>
        /// 发送微信工作消息
        /// </summary>
        /// <param name="users">接收人用户名，以|分隔</param>
        public void WeChatSend(string users, string content, string title, string description, string id)
        {
            string url = ConfigurationManager.AppSettings["WeChatUrl"];
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // The receiver list goes out unsplit as touser and the id as msgid; UploadString
                // sends a POST, and any WebException reaches the caller.
                client.UploadString(url, JsonConvert.SerializeObject(new { touser = users, title = title, description = description, content = content, msgid = id }));
            }
        }
    }
}
