<%@ WebHandler Language="C#" Class="SendHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// Sends, approves or returns records (the query SendPage reads: proid, recid, nodes, users, remark,
// m, param, action, ck, skipnodes); answers "" or the error.
public class SendHandler : IHttpHandler, IRequiresSessionState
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
        context.Response.Write(new SendPage(context).Send());
    }
}
