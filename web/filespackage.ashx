<%@ WebHandler Language="C#" Class="FilesPackageHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// menu, ids (record ids, comma-separated): packs their attachments into one zip under temp/;
// answers its address, or "" when they have none.
public class FilesPackageHandler : IHttpHandler, IRequiresSessionState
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
        FilesPackage package = new FilesPackage(context, context.Request["menu"]);
        context.Response.Write(package.Pack(context.Server.MapPath("~/temp"), context.Request["ids"]));
    }
}
