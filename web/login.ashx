<%@ WebHandler Language="C#" Class="LoginHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;

// POST username, password, from (pc or mobile): log in, answers ok or the error.
// GET: the logged-in user's id, or "not logged in".
public class LoginHandler : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        LoginManager lm = new LoginManager(context);
        HttpRequest r = context.Request;
        if (r.HttpMethod == "POST")
        {
            bool ok = lm.Login(r.Form["username"] ?? "", r.Form["password"] ?? "", r.Form["from"] ?? "pc");
            context.Response.Write(ok ? "ok" : lm.ErrorDescription);
        }
        else
        {
            context.Response.Write(lm.VerifyIdentity() ? context.Session["userid"].ToString() : "not logged in");
        }
    }
}
