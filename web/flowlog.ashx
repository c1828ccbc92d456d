<%@ WebHandler Language="C#" Class="FlowLogHandler" %>
using System.Data;
using System.Web;
using System.Web.SessionState;
using altaTec;

// rid: the flow log (XT_LCRZ) of the record, as the send dialog's 日志 button opens it.
public class FlowLogHandler : IHttpHandler, IRequiresSessionState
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
        DataTable dt = new DataManager().ExecuteTable("select r.CZSJ,r.JDMC,r.LX,u.xingming,r.JSR,r.BZ from XT_LCRZ r left join COM_YHB u on u.id=r.CZRID where r.JLID=? order by r.CZSJ,r.ID", context.Request["rid"]);
        context.Response.Write("<html><head><meta charset='utf-8'><title>流程日志</title></head><body><table border='1' cellspacing='0' cellpadding='4'>");
        context.Response.Write("<tr><th>时间</th><th>节点</th><th>动作</th><th>处理人</th><th>接收人</th><th>备注</th></tr>");
        foreach (DataRow dr in dt.Rows)
        {
            context.Response.Write("<tr>");
            foreach (object value in dr.ItemArray)
            {
                context.Response.Write("<td>" + HttpUtility.HtmlEncode(value.ToString()) + "</td>");
            }
            context.Response.Write("</tr>");
        }
        context.Response.Write("</table></body></html>");
    }
}
