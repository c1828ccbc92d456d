<%@ WebHandler Language="C#" Class="FlowAutoHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// menu, record: sends the record from the menu's node to its first branch node and that node's users.
public class FlowAutoHandler : IHttpHandler, IRequiresSessionState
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
        InstanceManager instance = new InstanceManager(context, context.Request["menu"]);
        new FlowAutoManager().Send(instance.Flow, context.Request["record"], context.Session["userid"].ToString());
        context.Response.Write("ok");
    }
}
