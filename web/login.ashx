<%@ WebHandler Language="C#" Class="LoginHandler" %>
using System;
using System.Web;
using System.Web.SessionState;
using altaTec;

// POST username, password, from (pc or mobile): log in, answers ok or the error.
// uid and token: the SSO check of another system's token, then the login as that user.
// token: log in with a token that action=gettoken gave.
// action=gettoken: a login token for the logged-in user.
// action=debug, userid: a superman acts as another user; that session's saves roll back.
// GET: the logged-in user's id, or "not logged in".
public class LoginHandler : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        LoginManager lm = new LoginManager(context);
        HttpRequest r = context.Request;
        string token = r["token"], action = r["action"];
        if (token != null)
        {
            bool ok;
            try
            {
                ok = r["uid"] != null
                    ? LoginManager.VerifyToken(token, r["uid"], r.ServerVariables["Remote_Addr"]) && lm.Login(r["uid"])
                    : lm.Login_Token(token);
            }
            catch (Exception)
            {
                ok = false;
            }
            context.Response.Write(ok ? "ok" : "token refused");
        }
        else if (r.HttpMethod == "POST" && action == null)
        {
            bool ok = lm.Login(r.Form["username"] ?? "", r.Form["password"] ?? "", r.Form["from"] ?? "pc");
            context.Response.Write(ok ? "ok" : lm.ErrorDescription);
        }
        else if (!lm.VerifyIdentity())
        {
            context.Response.Write("not logged in");
        }
        else if (action == "gettoken")
        {
            context.Response.Write(lm.GetToken(context.Session["userid"].ToString()));
        }
        else if (action == "debug")
        {
            bool ok = context.Session["superman"].ToString() == "1" && lm.Login(r["userid"], true);
            context.Response.Write(ok ? "ok" : "not allowed");
        }
        else
        {
            context.Response.Write(context.Session["userid"].ToString());
        }
    }
}
