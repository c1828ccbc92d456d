/*
 * Handles an endorse (nt "1") or forward request for a record. It decrypts "p" into a remark and
 * receiver entries, loads the record's tasks, countersign rows and opinions into DataTables, and
 * edits them in memory. Endorsing first removes the pending tasks at the node and marks the
 * instance "加签中". Both actions find or create the sender's countersign row, add one per receiver,
 * record an opinion, and create tasks plus WeChat messages for the first receiver group. All three
 * tables are saved only at the end. The result is "ok" or a message.
 */
using System;
using System.Web;
using System.Data;
using System.Web.SessionState;
using altaTec.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using altaTec.Utility;
using System.Diagnostics;

namespace altaTec.WebManager
{
    public class flow_endorse2
    {
        /// <summary>
        /// flowId, nodeId, action and endorseNodeType are set by Execute and read by WriteLog, so
        /// WriteLog gives correct rows only after Execute has set them.
        /// </summary>
        string flowId;
        string nodeId;
        string action;
        string endorseNodeType = "1";

        public string Execute(HttpContext context)
        {
            if (context.Session["userid"] == null)
            {
                context.Response.End();
                return "回话丢失";
            }

            DataManager dm = new DataManager();
            Stopwatch sw = new Stopwatch();  // 计时器
            sw.Start();
            string timings = "";

            DateTime curr = DateTime.Now;


            string res = "ok";
            // These query values are required. A missing one throws before anything is written.
            string pid = context.Request.QueryString["pid"].ToString();
            string recordId = context.Request.QueryString["rid"].ToString();
            string flowNode = context.Request.QueryString["fnid"].ToString();
            string UserId = context.Session["userid"].ToString();
            string UserName = context.Session["usercnname"].ToString();

            // The first ";" part is the remark, and each later part is "userId,cx". For example,
            // "See note;101,1;102,2" gives receivers 101 (cx 1) and 102 (cx 2).
            string[] parts = JsSecurity.DecryptByAES(context.Request.QueryString["p"].ToString()).Split(';');
            endorseNodeType = context.Request.QueryString["nt"].ToString(); //1加签,2转发
            action = endorseNodeType == "1" ? "加签" : "转发";
            string[] flowNodeParts = flowNode.Split('.');
            //流程、节点为数字，下面的筛选条件由它们拼成
            flowId = long.Parse(flowNodeParts[0]).ToString();
            nodeId = long.Parse(flowNodeParts[1]).ToString();
            string remark = parts[0];
            InstanceManager instance = new InstanceManager(context,dm,pid);
            // When the permission user differs from the session user, that id is stored as ryid3
            // and QUERY_AUTH on the new rows.
            string popedomUserId = instance.PopedomUserID;

            instance.FlowNode = flowNode;
            instance.Flow.Init(recordId);

            // Captured before any change, so the state value can be restored while only the
            // description changes.
            string originalState = instance.Flow.GetFlowState(recordId);
            string nodeType = instance.Flow.GetNodeProperty(instance.Flow.CurrentNodeID, "JDLB");


            int k, k2;
            DataTable tasks = dm.ExecuteTable("select * from XT_LCRW where jlid=?",recordId);
            DataTable countersigns = dm.ExecuteTable("select * from XT_LCSL_HQ where jlid=?", recordId);
            DataTable opinions = dm.ExecuteTable("select * from XT_LCSL_SPYJ where jlid=?", recordId);
            DataRow[] drs = null;
            DataRow[] drs2 = null;
            DataRow tdr = null;
            if (endorseNodeType == "1")
            {
                if (nodeType == "2")
                {
                    // Tasks with qtid '0' are the pending node tasks. For node type "2" only the
                    // current user's are removed, and otherwise every one at this node is removed.
                    drs = tasks.Select("qtid='0' and jsrid=" + UserId + " and lcid=" + flowId + " and jdid=" + nodeId);
                    k2 = drs.Length;
                    if (k2 == 0)
                    {
                        res = "该工作已经处理！";
                    }
                    else
                    {
                        for (k = 0; k < k2; k++)
                        {
                            drs[k].Delete();
                        }
                    }
                }
                else
                {
                    //待处理标记
                    drs = tasks.Select("qtid='0' and lcid=" + flowId + " and jdid=" + nodeId);
                    k2 = drs.Length;
                    if (k2 == 0)
                    {
                        res = "该工作已经处理！";
                    }
                    else
                    {
                        for (k = 0; k < k2; k++)
                        {
                            drs[k].Delete();
                        }
                    }
                }
                // The early return happens before any table is saved, so nothing is changed.
                if (res != "ok")
                {
                    return res;
                }
                //记录状态、写流转日志
                instance.Flow.FlowInstance.StateValue = originalState;
                instance.Flow.FlowInstance.StateDescription = "加签中";
                instance.Flow.FlowInstanceSave();
                instance.Flow.RecordStateSave(recordId, originalState, "加签中", "加签");
            }
            timings += "01:" + sw.ElapsedMilliseconds.ToString() + "; ";

            string receivers = "";
            string ryid;
            string uuid;
            string pc = "";
            // One batch value shared by every receiver row of this request. It lets the rows just
            // added be selected back below.
            string batch = DateTime.Now.Ticks.ToString();
            string notify;

            string hqid = "";
            // An existing top-level countersign row for the sender at this node is reused as the
            // parent. Otherwise one is created with state "2" and its own id as pc.
            drs = countersigns.Select("jd1="+nodeId+" and ryid="+UserId+" and nt=0");
            if(drs.Length!=0)
            {
                hqid = drs[0]["hqid"].ToString();
            }

            if(hqid=="")
            {
                hqid = dm.GetNewID();
                tdr = countersigns.NewRow();
                tdr["hqid"] = hqid;
                tdr["jlid"] = recordId;
                tdr["jd1"] = nodeId;
                tdr["jd2"] = nodeId;
                tdr["ryid"] = UserId;
                tdr["zt"] = "2"; //发送者状态为已处理
                tdr["cx"] = "0";
                tdr["ryid2"] = UserId;
                tdr["lx"] = "0";
                tdr["fromid"] = "0";
                tdr["pc"] = hqid;
                tdr["nt"] = "0";
                countersigns.Rows.Add(tdr);
            }

            timings += "02:" + sw.ElapsedMilliseconds.ToString() + "; ";
            //endorseNodeType 1、加签 2、转发
            //增加任务操作人
            for (k = 1; k < parts.Length; k++)
            {
                string[] receiver = parts[k].Split(',');
                ryid = receiver[0];
                receivers = receivers + (k == 1 ? "" : ",") + ryid;
                tdr = countersigns.NewRow();
                tdr["hqid"] = dm.GetNewID();
                tdr["jlid"] = recordId;
                tdr["jd1"] = nodeId;
                tdr["jd2"] = nodeId;
                tdr["ryid"] = ryid;
                tdr["zt"] = "0";
                tdr["cx"] = receiver[1];
                tdr["ryid2"] = UserId;
                tdr["lx"] = "1";
                tdr["fromid"] = hqid;
                tdr["pc"] = batch;
                tdr["nt"] = endorseNodeType;
                if(popedomUserId!= UserId)
                {
                    tdr["ryid3"] = popedomUserId;
                }
                countersigns.Rows.Add(tdr);
            }
            timings += "03:" + sw.ElapsedMilliseconds.ToString() + "; ";
            string parentId = "";

            // Select also sees rows added in memory. Here it returns this batch's receiver rows
            // ordered by cx.
            drs = countersigns.Select("nt=" + long.Parse(endorseNodeType) + " and jd1=" + nodeId + " and lx=1 and fromid=" + hqid + " and pc=" + batch, "cx asc");
            int count = drs.Length;
            // The sender's open top-level opinion at the current node becomes the parent. Without
            // one, the parent is "0".
            drs2 = opinions.Select("zt=0 and pid=0 and hqid=0 and jdid=" + long.Parse(instance.Flow.CurrentNodeID) + " and fsrid=" + UserId);
            if (drs2.Length != 0)
            {
                parentId = drs2[0]["id"].ToString();
            }
            else
            {
                parentId = "0";
            }

            // One opinion row covers the whole action. Its id links each receiver's approval
            // created in the loop.
            string approvalOpinionId = instance.Flow.AddNewApprovalOpinion2(opinions, recordId, UserId, instance.Flow.CurrentNodeID, receivers, remark, "提交" + action, endorseNodeType, instance.Flow.GetNodeProperty(instance.Flow.CurrentNodeID, "JDMC") + "加签", parentId, hqid);
            timings += "04:" + sw.ElapsedMilliseconds.ToString() + "; ";

            for (k = 0; k < drs.Length; k++)
            {
                string fromId = drs[k]["hqid"].ToString();
                // pc starts empty, and each processed row sets it to its cx. Because rows are
                // sorted by cx, only the lowest cx group gets tasks now. For example, cx values 1,
                // 1, 2 give tasks to the first two rows only.
                if (pc == "" || pc == drs[k]["cx"].ToString())
                {
                    ryid = drs[k]["ryid"].ToString();
                    uuid = dm.GetNewID();
                    notify = "";
                    if (endorseNodeType == "1")
                    {
                        notify = "1"; //加签时站内短信和微信处理,转发时走全局设置
                    }
                    else
                    {
                        notify = "0";
                    }


                    instance.Flow.AddNewApproval2(opinions, recordId, UserId, nodeId, ryid, endorseNodeType, instance.Flow.GetNodeProperty(nodeId, "JDMC") + action, approvalOpinionId, fromId);
                    //发送待办
                    string taskTitle = action + "(" + instance.Flow.FlowInstance.Description + ")";
                    // The task title is capped at 100 characters.
                    if (taskTitle.Length > 100)
                    {
                        taskTitle = taskTitle.Substring(0, 100);
                    }

                    tdr = tasks.NewRow();
                    tdr["ID"] = uuid;
                    tdr["LCID"] = flowId;
                    tdr["JDID"] = nodeId;
                    tdr["JLID"] = recordId;
                    tdr["JSSJ"] = curr;
                    tdr["JSRID"] = ryid;
                    tdr["FSRID"] = UserId;
                    tdr["LX"] = "加签";
                    tdr["fl"] = "加签";
                    tdr["CXMC"] = taskTitle;
                    tdr["dl"] = 0;
                    tdr["bdlrid"] = ryid;
                    tdr["bz"] = remark;
                    tdr["jdms"] = instance.Flow.GetNodeProperty(nodeId, "JDMC");
                    tdr["jsr"] = instance.Flow.GetUserCnName(dm,ryid);
                    tdr["fsr"] = UserName;
                    // qtid links the task to the receiver's countersign row. Its value is never
                    // '0', so the pending-task filters above skip it.
                    tdr["qtid"] = fromId;
                    tdr["tb"] = notify;
                    tdr["SYSTEM_ID"] = DataManager.GetSystemID();
                    tdr["QUERY_AUTH"] = popedomUserId;

                    tasks.Rows.Add(tdr);

                    // Nodes configured with a sync system also receive the task there.
                    string syncSystemId = instance.Flow.GetSynchronizeSystemID(nodeId);
                    if (syncSystemId != "")
                    {
                        instance.Flow.SynchronizeTask2(syncSystemId, uuid, tdr);
                    }

                    string wdesc = action + "("+instance.Flow.FlowInstance.Description+")";
                    instance.Messaging.WeChatSend(UserManager.GetUsersName(instance.SystemDataManager, ryid, "|"), instance.Flow.GetTaskWeiChatContent(wdesc, uuid, ryid), instance.Flow.FlowInstance.Description, wdesc, uuid);
                    pc = drs[k]["cx"].ToString();
                    timings += "05:" + sw.ElapsedMilliseconds.ToString() + "; ";
                }
            }//for

            if (receivers != "")
            {
                string[] ids = receivers.Split(',');
                // The ids are bound as parameters of an IN list. Names come back in query order,
                // not in the order they were given.
                DataTable dtNames = dm.ExecuteTable("select xingming from com_yhb where id in (" + string.Join(",", Array.ConvertAll(ids, id => "?")) + ")", ids);
                receivers = "";
                count = dtNames.Rows.Count;
                for (k = 0; k < count; k++)
                {
                    receivers = receivers + "、" + dtNames.Rows[k][0].ToString();
                }
                if (receivers != "")
                {
                    // Each name is prefixed by "、", so the first character is dropped. A longer
                    // list keeps the 100 characters after it.
                    if (receivers.Length > 100)
                    {
                        receivers = receivers.Substring(1, 100);
                    }
                    else
                    {
                        receivers = receivers.Substring(1);
                    }
                }
            }
            timings += "06:" + sw.ElapsedMilliseconds.ToString() + "; ";

            // The receiver name list is passed as userCnName, which is stored in JSR.
            WriteLog(dm, instance, remark, recordId, UserId, receivers);
            timings += "07:" + sw.ElapsedMilliseconds.ToString() + "; ";

            //完成待办事项及SESSION
            if(context.Session["loginguid"]!=null)
            {
                instance.Flow.DeleteTaskValidate(context.Session["loginguid"].ToString());
            }
            timings += "08:" + sw.ElapsedMilliseconds.ToString() + "; ";
            // Requests slower than 2 seconds log their step timings with funcode 4.
            if (sw.ElapsedMilliseconds > 2000)
            {
                dm.Operator.ExecuteNonQuery("insert into XT_ERRORLOG (id,funcode,xml) values ('" + dm.GetNewID() + "','4','flow_endorse2.ashx:" + timings + "')");
            }

            // Tasks, countersign rows and opinions reach the database only here, each saved with
            // "id" as key.
            instance.Flow.XT_TASKS_DONE_SAVE();
            dm.Operator.Save(tasks, "XT_LCRW", "id");
            dm.Operator.Save(countersigns, "XT_LCSL_HQ", "id");
            dm.Operator.Save(opinions, "XT_LCSL_SPYJ", "id");
            dm.Operator.CloseConnection();

            return res;
        }
        //写日志
        public void WriteLog(DataManager dm, InstanceManager instance, string remark, string recordId, string fromUserId, string userCnName)
        {
            DataTable dtl = dm.ExecuteTable("select * from XT_LCRZ where 1=2");
            DataRow drl = dtl.NewRow();
            drl["ID"] = instance.GetNewID();
            drl["CXMC"] = instance.Flow.FlowInstanceDescription;
            object lastTime = dm.ExecuteScalar("select max(czsj) from XT_LCRZ where jlid=? and jdid_d=?", recordId, instance.Flow.CurrentNodeID);
            if (lastTime != null && lastTime.ToString() != "")
            {
                drl["jssj"] = lastTime.ToString();
            }
            drl["LCID"] = flowId;
            drl["JDID"] = nodeId;
            drl["JDMC"] = action;
            drl["JLID"] = recordId;
            if (endorseNodeType == "1")
            {
                drl["LX"] = "提交加签";
            }
            else
            {
                drl["LX"] = "转发";
            }
            drl["CZSJ"] = DateTime.Now;
            drl["CZRID"] = fromUserId;
            drl["BZ"] = remark;
            drl["JDID_D"] = instance.Flow.CurrentNodeID;
            drl["ZT"] = 1;
            drl["JSR"] = userCnName;
            dtl.Rows.Add(drl);
            instance.SystemDbOperator.Append(dtl, "XT_LCRZ");

            if (instance.SystemDbOperator.ExecuteNonQuery("update xt_lcsl_czr set lasttime=getdate() where jlid=? and ryid=" + fromUserId, recordId) == 0)
            {
                instance.SystemDbOperator.ExecuteNonQuery("insert into xt_lcsl_czr (jlid,ryid,lasttime) values (?," + fromUserId + ",getdate())", recordId);
            }
        }
    }

}
