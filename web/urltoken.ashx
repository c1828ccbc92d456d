<%@ WebHandler Language="C#" Class="UrlTokenHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;

// menu: the token of that menu for the logged-in user; token: the menu and user it holds.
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
        info.GetParamsInfo(token);
        context.Response.Write(info.MenuID + "," + info.UserID);
    }
}
