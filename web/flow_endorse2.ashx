<%@ WebHandler Language="C#" Class="EndorseHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// pid (menu), rid (record), fnid (lcid.jdid), nt (1 endorse, 2 forward), p (AES: remark;userid,order;…):
// endorses or forwards the task to those users; answers ok or the error.
public class EndorseHandler : IHttpHandler, IRequiresSessionState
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
        context.Response.Write(new flow_endorse2().Execute(context));
    }
}
