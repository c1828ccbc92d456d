using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Mono.Data.Sqlite;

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

        public Site(string userAgent = "Mozilla/5.0 (X11; Linux x86_64)")
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies });
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);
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

        public string Cookie(string name)
        {
            Cookie c = Cookies.GetCookies(new Uri(Root))[name];
            return c == null ? null : c.Value;
        }

        public string Login(string user = "admin", string password = "123456", string from = "pc")
        {
            return Post("login.ashx", "username", user, "password", password, "from", from);
        }

        private static string DbPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir, "data", "app.db");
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
