<%@ WebHandler Language="C#" Class="UrlTokenHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;

// menu: the token of that menu for the logged-in user; token: the menu and user it holds
// (token refused unless this site gave it within 7 days).
public class UrlTokenHandler : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        if (!new LoginManager(context).VerifyIdentity())
        {
            context.Response.Write("not logged in");
            return;
        }
        string token = context.Request["token"];
        if (token == null)
        {
            context.Response.Write(UrlParamsInfo.GetToken(context.Request["menu"], context.Session["userid"].ToString()));
            return;
        }
        UrlParamsInfo info = new UrlParamsInfo();
        context.Response.Write(info.GetParamsInfo(token) ? info.MenuID + "," + info.UserID : "token refused");
    }
}
