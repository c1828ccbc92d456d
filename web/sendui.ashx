<%@ WebHandler Language="C#" Class="SendUIHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// proid (menu), recid (record ids), to, action=return to return: the send dialog, the mobile one
// for a mobile session.
public class SendUIHandler : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/html";
        if (!new LoginManager(context).VerifyIdentity())
        {
            context.Response.Write("not logged in");
            return;
        }
        string menuId = context.Request.QueryString["proid"];
        FlowManager flow = new InstanceManager(context, menuId).Flow;
        if (context.Session["ismobile"].ToString() == "1")
        {
            new MoblieSendUIPage().Render(context, flow, menuId, context.Request.QueryString["recid"]);
        }
        else
        {
            new SendUIPage().Render(context, flow);
        }
    }
}
