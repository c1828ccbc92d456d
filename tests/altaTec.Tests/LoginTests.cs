/*
 * Checks login.ashx: it answers the session's user id or "not logged in", and Login answers ok or
 * the reason it failed.
 */
using Xunit;

namespace altaTec.Tests
{
    public class LoginTests
    {
        [Fact]
        public void PcLoginAnswersOkAndTheSessionHoldsTheUser()
        {
            var site = new Site();
            Assert.Equal("not logged in", site.Get("login.ashx"));
            Assert.Equal("ok", site.Login());
            Assert.Equal("1", site.Get("login.ashx"));
            // A PC login keeps the user in the session only and sets no uguid cookie.
            Assert.Null(site.Cookie("uguid"));
        }

        [Fact]
        public void MobileLoginSetsTheCookieAndItsSessionRow()
        {
            var site = new Site("Mozilla/5.0 (iPhone)");
            Assert.Equal("ok", site.Login(from: "mobile"));
            string guid = site.Cookie("uguid");
            Assert.NotNull(guid);
            // A mobile login stores the cookie's guid in xt_m_session, bound to user id 1.
            Assert.Equal(1L, Site.Scalar("select userid from xt_m_session where guid=?", guid));
        }

        [Theory]
        [InlineData("admin", "wrong", "密码错误")]
        [InlineData("nobody", "123456", "用户不存在")]
        [InlineData("admin", "", "用户名和密码不能为空")]
        public void FailedLoginAnswersWhyAndLeavesNoSession(string user, string password, string answer)
        {
            var site = new Site();
            // Each failure reason comes back as the login answer, and the check that follows shows
            // that no session was created.
            Assert.Equal(answer, site.Login(user, password));
            Assert.Equal("not logged in", site.Get("login.ashx"));
        }
    }
}
