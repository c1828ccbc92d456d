<%@ WebHandler Language="C#" Class="SaveHandler" %>
using System.Web;
using System.Web.SessionState;
using altaTec;
using altaTec.WebManager;

// Saves an edit page: the mobile JSON (d, p) for a mobile session, else the pc document (xmlstr).
public class SaveHandler : IHttpHandler, IRequiresSessionState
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
        IEditPage page;
        if (context.Session["ismobile"].ToString() == "1")
        {
            page = new EditPage_mobile(context);
        }
        else
        {
            page = new EditPage_pc(context);
        }
        context.Response.Write(page.Save());
    }
}
