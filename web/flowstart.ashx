<%@ WebHandler Language="C#" Class="FlowStartHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// menu, record: starts the menu's flow for the record; answers True, or False when it has one.
public class FlowStartHandler : IHttpHandler, IRequiresSessionState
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
        context.Response.Write(new Flow().CreateInstance(context, context.Request["menu"], context.Session["userid"].ToString(), context.Request["record"]));
    }
}
