/*
 * Starts a workflow instance for a record, but only if XT_LCSL has none yet. It reads the menu's
 * "lcid.jdid" node from COM_XTCDB, initializes the flow for the record, then inserts the instance
 * row and a "新建" task assigned to the starting user. It returns false when an instance already
 * exists.
 */
using System;
using System.Web;
using System.Web.SessionState;
using altaTec.Data;
using System.Net.Mail;
using altaTec.Utility;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace altaTec.WebManager
{
    public class Flow
    {
        public Flow()
        {
        }

        //流程启动
        public Boolean CreateInstance(HttpContext context,string menuId, string userId, string recordId)
        {
            DataManager dm = new DataManager();
            Boolean state = true;
            if (dm.ExecuteScalar("select count(*) from XT_LCSL where jlid=?", recordId).ToString() == "0")
            {
                //流程启动
                string flowNode = dm.ExecuteScalar("select cast(lcid as varchar(30))+'.'+cast(jdid as varchar(30)) from COM_XTCDB where ID=?", menuId).ToString();
                InstanceManager instance = new InstanceManager(context,dm,menuId);
                instance.FlowNode = flowNode;
                instance.PrimaryKeyValue = recordId;
                instance.Flow.Init(recordId);
                string flowId = StringHelper.GetLeftString(flowNode);
                string des = StringHelper.GetSubString(instance.Flow.FlowInstanceDescription, 50);

                string sqlstr = "insert into XT_LCSL (lcid,jlid,STARTTIME,STARTOPERATOR,STARTOPERATORCN,STATE,OBJECTID,MS) values (?,?,getdate(),?,?,0,?,?)";
                dm.Operator.ExecuteNonQuery(sqlstr, flowId, recordId, userId, UserManager.GetUserCnName(dm, userId), instance.Flow.BusinessObjectID, des);

                sqlstr = "insert into XT_LCRW (ID,lcid,jdid,jlid,jssj,JSRID,FSRID,LX,CXMC,dl,bdlrid,fl) values (?,?,?,?,getdate(),?,?,'新建',?,0,?,?)";
                // The starting user is both receiver and sender of this first task, and the task
                // is delegated to the same user.
                dm.Operator.ExecuteNonQuery(sqlstr, dm.GetNewID(), flowId, StringHelper.GetRightString(flowNode), recordId, userId, userId, des, userId, instance.Flow.FlowName);
            }
            else
            {
                state = false;
            }
            return state;
        }
    }
}
