using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Xunit;

// Some tests change web/Web.config, which restarts the site: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace altaTec.Tests
{
    /// <summary>
    /// A client of the running start (./start.sh) on 127.0.0.1:8080, with its own cookies,
    /// and a look into its database.
    /// </summary>
    public class Site
    {
        public const string Root = "http://127.0.0.1:8080/";
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient client;

        public Site(string userAgent = "Mozilla/5.0 (X11; Linux x86_64)", string clientIp = null)
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies });
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);
            if (clientIp != null)
            {
                client.DefaultRequestHeaders.Add("X-Forwarded-For", clientIp);
            }
        }

        public string Post(string path, params string[] nameValues)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            }
            return client.PostAsync(Root + path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        public string Get(string path)
        {
            return client.GetStringAsync(Root + path).Result;
        }

        private static long lastId = long.Parse(DateTime.Now.ToString("MMddHHmmss")) * 100;

        /// <summary>
        /// A record id no earlier run has used.
        /// </summary>
        public static string NewId()
        {
            return System.Threading.Interlocked.Increment(ref lastId).ToString();
        }

        /// <summary>
        /// Saves the edit page document as the pc page sends it.
        /// </summary>
        public string SavePc(string xml)
        {
            return Post("save.ashx", "xmlstr", Uri.EscapeDataString(xml));
        }

        public byte[] GetBytes(string path)
        {
            return client.GetByteArrayAsync(Root + path).Result;
        }

        public string Cookie(string name)
        {
            Cookie c = Cookies.GetCookies(new Uri(Root))[name];
            return c == null ? null : c.Value;
        }

        public string Login(string user = "admin", string password = "123456", string from = "pc")
        {
            return Post("login.ashx", "username", user, "password", password, "from", from);
        }

        private static string ProjectPath(string path)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir, path);
        }

        private static string DbPath()
        {
            return ProjectPath("data/app.db");
        }

        public static string Setting(string name)
        {
            return Regex.Match(File.ReadAllText(ProjectPath("web/Web.config")), "key=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>
        /// Changes a setting in web/Web.config; the site restarts with it.
        /// </summary>
        public static void SetSetting(string name, string value)
        {
            string path = ProjectPath("web/Web.config");
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(key=\"" + name + "\" value=\")[^\"]*", "${1}" + value));
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// What DataManager.Encrypt gives with this key (another system's tokens).
        /// </summary>
        public static string Encrypt(string s, string key)
        {
            Aes aes = Aes.Create();
            aes.Key = aes.IV = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            byte[] data = Encoding.UTF8.GetBytes(s);
            return BitConverter.ToString(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// What the send dialog's script gives with crypto-js: AES, key and IV the JsAesKey setting, hex.
        /// </summary>
        public static string EncryptForScript(string s)
        {
            Aes aes = Aes.Create();
            aes.Key = aes.IV = Encoding.UTF8.GetBytes(Setting("JsAesKey"));
            byte[] data = Encoding.UTF8.GetBytes(s);
            return BitConverter.ToString(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Saves a new leave form of menu 10 with so many days (and attachments, path|path), entered in its flow at node 1.
        /// </summary>
        public string NewLeave(string title, object days, string files = "")
        {
            string id = NewId();
            SavePc("<root><p10 mid=\"\" flow=\"1.1\" originalpk=\"\" temppk=\"" + id + "\"><id></id><e1001>" + title + "</e1001><e1002>" + days
                + "</e1002><e1003></e1003><e1004>" + files + "</e1004></p10></root>");
            return id;
        }

        /// <summary>
        /// Sends records as the send dialog does: action 1 sends, 0 approves, return returns.
        /// </summary>
        public string Send(string menu, string records, string nodes, string users, string action, string param = "", string ck = "", string m = "0")
        {
            return Get("send.ashx?proid=" + menu + "&recid=" + records + "&nodes=" + nodes + "&users=" + Uri.EscapeDataString(users) + "&remark=" + Uri.EscapeDataString(Uri.EscapeDataString("备注"))
                + "&m=" + m + "&param=" + Uri.EscapeDataString(param) + "&action=" + action + "&ck=" + Uri.EscapeDataString(ck));
        }

        /// <summary>
        /// The messages the WeChat stand-in received.
        /// </summary>
        public static string WeChatMessages()
        {
            return new WebClient { Encoding = Encoding.UTF8 }.DownloadString("http://127.0.0.1:8090/messages");
        }

        public static string MD5Hash(string s)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
        }

        public static string Text(string sql, params object[] values)
        {
            return Convert.ToString(Scalar(sql, values));
        }

        /// <summary>
        /// The first column of the first row, or null.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var conn = new SqliteConnection("Data Source=" + DbPath() + ";Journal Mode=Wal"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    foreach (object v in values)
                    {
                        cmd.Parameters.Add(new SqliteParameter { Value = v });
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
