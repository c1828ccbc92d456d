/*
 * Covers ways into the site besides the password form. These are the address lookup for a client
 * IP, debug login as another user, tokens tied to an IP, the mobile cookie, tokens from another
 * system, and signed URL tokens. Tokens are built in the test with Site.Encrypt, Site.MD5Hash or
 * HMAC under the EncryptKey setting. Each hand-made token changes one part, so a refusal shows
 * which part the site checks. Settings changed mid-test are put back in finally, because all tests
 * share one database.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace altaTec.Tests
{
    public class OtherWaysInTests
    {
        private static object AddressOf(string ip)
        {
            // Takes the newest XT_OnlineUsers row for the IP, because one address can have several
            // logins.
            return Site.Scalar("select addr from XT_OnlineUsers where ip=? order by LoginTime desc limit 1", ip);
        }

        [Fact]
        public void AddressComesFromCompanyRangesTheIpTableOrTheService()
        {
            // Company ranges and loopback resolve from local data. An unmatched address gets 未知
            // while GetAddress is db.
            Assert.Equal("ok", new Site(clientIp: "172.18.1.1").Login());
            Assert.Equal("公司浦口内网", AddressOf("172.18.1.1"));
            Assert.Equal("ok", new Site(clientIp: "127.0.0.1").Login());
            Assert.Equal("本机", AddressOf("127.0.0.1"));
            Assert.Equal("ok", new Site(clientIp: "192.0.2.1").Login());
            Assert.Equal("未知", AddressOf("192.0.2.1"));
            try
            {
                Site.SetSetting("GetAddress", "baidu");
                Assert.Equal("ok", new Site(clientIp: "203.0.113.7").Login());
                Assert.Equal("江苏省南京市", AddressOf("203.0.113.7"));
                Assert.Equal("ok", new Site(clientIp: "192.0.2.9").Login());
                Assert.Equal("未知", AddressOf("192.0.2.9"));
                // When the lookup service cannot place an address, the login still succeeds and an
                // error row naming the IP is written.
                Assert.NotNull(Site.Scalar("select id from XT_ERRORLOG where errDesc='未知ip192.0.2.9'"));
            }
            finally
            {
                Site.SetSetting("GetAddress", "db");
            }
        }

        [Fact]
        public void OnlyASupermanLogsInAsAnotherUserForDebugging()
        {
            var admin = new Site();
            admin.Login();
            // Debug login switches the session to user 2, so login.ashx then answers 2.
            Assert.Equal("ok", admin.Post("login.ashx", "action", "debug", "userid", "2"));
            Assert.Equal("2", admin.Get("login.ashx"));

            var clerk = new Site();
            Assert.Equal("ok", clerk.Login("clerk"));
            // A clerk is refused, and an anonymous post is told it is not logged in.
            Assert.Equal("not allowed", clerk.Post("login.ashx", "action", "debug", "userid", "1"));
            Assert.Equal("not logged in", new Site().Post("login.ashx", "action", "debug", "userid", "1"));
        }

        [Fact]
        public void ATokenLogsInFromTheSameIpWithinSevenDays()
        {
            var site = new Site();
            site.Login("clerk");
            string token = site.Get("login.ashx?action=gettoken");

            var other = new Site();
            Assert.Equal("ok", other.Post("login.ashx", "token", token));
            Assert.Equal("2", other.Get("login.ashx"));

            // A token holds the user id, the days since a fixed epoch to one decimal, and the
            // client address as a number.
            double days = (DateTime.Now - new DateTime(2020, 1, 1)).TotalDays;
            string key = Site.Setting("EncryptKey");
            // A token dated eight days back is past the seven-day limit.
            Assert.Equal("token refused", new Site().Post("login.ashx", "token", Site.Encrypt("2," + (days - 8).ToString("0.0") + ",2130706433", key)));
            // A fresh token whose address number is one more than the caller's is refused.
            Assert.Equal("token refused", new Site().Post("login.ashx", "token", Site.Encrypt("2," + days.ToString("0.0") + ",2130706434", key)));
            // Text that does not decrypt to a token gets the same refusal.
            Assert.Equal("token refused", new Site().Post("login.ashx", "token", "0badc0de"));

            var v6 = new Site(clientIp: "::1");
            v6.Login("clerk");
            token = v6.Get("login.ashx?action=gettoken");
            // The rule also holds for an IPv6 client: the token works from ::1 and fails from the
            // default address.
            Assert.Equal("ok", new Site(clientIp: "::1").Post("login.ashx", "token", token));
            Assert.Equal("token refused", new Site().Post("login.ashx", "token", token));
        }

        [Fact]
        public void TheMobileCookieLogsInAgainWhenTheSessionIsGone()
        {
            var phone = new Site("Mozilla/5.0 (Linux; Android 14)");
            phone.Login(from: "mobile");

            var later = new Site("Mozilla/5.0 (Linux; Android 14)");
            // Only the uguid cookie is carried to a new client, and that is enough to log it back
            // in as user 1.
            later.Cookies.Add(new Uri(Site.Root), new System.Net.Cookie("uguid", phone.Cookie("uguid")));
            Assert.Equal("1", later.Get("login.ashx"));
            Assert.Equal("not logged in", new Site().Get("login.ashx"));
        }

        [Fact]
        public void AnotherSystemsTokenIsCheckedBeforeItsUserLogsIn()
        {
            string key = Site.Setting("EncryptKey");
            // Another system's token is the user id, a key, and an MD5 of user id, key and client
            // IP joined, all encrypted under EncryptKey.
            string token = Site.Encrypt("2,k1," + Site.MD5Hash("2k1127.0.0.1"), key);
            var site = new Site();
            Assert.Equal("ok", site.Post("login.ashx", "uid", "2", "token", token));
            Assert.Equal("2", site.Get("login.ashx"));

            // The posted uid must match the one inside the token, and a token encrypted under
            // another key is refused.
            Assert.Equal("token refused", new Site().Post("login.ashx", "uid", "1", "token", token));
            string wrongKey = Site.Encrypt("2,k1," + Site.MD5Hash("2k1127.0.0.1"), "another key");
            Assert.Equal("token refused", new Site().Post("login.ashx", "uid", "2", "token", wrongKey));
        }

        [Fact]
        public void AUrlTokenHoldsTheMenuAndTheUser()
        {
            var site = new Site();
            Assert.Equal("not logged in", site.Get("urltoken.ashx?menu=55"));
            site.Login("clerk");
            // Issuing a token needs a logged-in user. Reading it back gives the menu and the user
            // id, here 55,2.
            string token = site.Get("urltoken.ashx?menu=55");
            Assert.Equal("55,2", site.Get("urltoken.ashx?token=" + Uri.EscapeDataString(token)));

            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // An unsigned menu,user,time text is refused, so a bare text cannot name another user.
            Assert.Equal("token refused", site.Get("urltoken.ashx?token=" + Uri.EscapeDataString("55,1," + now)));
            string old = "55,2," + DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss");
            // The old token is signed with HMAC-SHA256 under EncryptKey and hex-encoded without
            // dashes, so its age is the only reason left for the refusal.
            byte[] sign = new HMACSHA256(Encoding.UTF8.GetBytes(Site.Setting("EncryptKey"))).ComputeHash(Encoding.UTF8.GetBytes(old));
            Assert.Equal("token refused", site.Get("urltoken.ashx?token=" + Uri.EscapeDataString(old + "," + BitConverter.ToString(sign).Replace("-", ""))));
        }
    }
}
