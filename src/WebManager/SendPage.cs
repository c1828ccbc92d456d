/*
 * Carries out a send or return request for one or more flow records. The constructor reads every
 * parameter from the query string and session, decrypts the checklist text, and builds the
 * InstanceManager and FlowManager. Send runs either Back or SendAction2016 and escapes the error
 * text it gets back. Both loops give each record its own transaction and raise the before and
 * after events with the shared DataManager, so handlers work inside that transaction. They collect
 * error text per record instead of stopping, then clear the session's task validation entry once
 * at the end.
 */
using System;
using System.Data;
using altaTec.IO;
using System.Web;
using System.Web.Util;

using Newtonsoft.Json ;
using Newtonsoft.Json.Converters;
 


using altaTec;
using altaTec.Utility;
using altaTec.Data;

namespace altaTec.WebManager
{
    public class SendPage
    {
        private FlowManager flow; // 流程核心操作
        private HttpContext context;
        private string userId; //发送操作人

        private string[] recordIdList; //记录集
        private string nodes; //要发送的节点编号集
        private string users; //处理人编号集
        private string remark; //备注
        private string sms; //智能短信
        private string superman;
        private DataManager dataManager;
        private string param;
        /// <summary>
        /// Send compares this with "return", and SendAction2016 compares it with "1" to choose
        /// between Send2016 and ApproveSend2016.
        /// </summary>
        private string action; //操作动作：send or return
        private string ck; //检查项
        private string currNodeId;

        private InstanceManager inst;
        private string wwwroot;
        private bool isSQLServer;

        public event SendEventHandler OnBeforeSend;
        public event SendEventHandler OnAfterSend;
        public event SendEventHandler OnBeforeReturn;
        public event SendEventHandler OnAfterReturn;

        /// <summary>
        /// Handlers receive the DataManager that holds the open transaction, along with the id of
        /// the record being processed.
        /// </summary>
        public delegate void SendEventHandler(DataManager dataManager, string recordId); 
        private string skipNodes = "";

        #region 构造函数

        public SendPage(HttpContext context)
        {
            this.context = context;

            dataManager = new DataManager();
            this.isSQLServer = dataManager.Operator.DbType == eDatabaseTypes.SqlServer;

            // The session userid and the query keys proid, recid, nodes, users, remark, m, param,
            // action and ck must all be present, because ToString on a missing value throws. Only
            // skipnodes may be absent, and it then defaults to empty.
            this.userId = context.Session["userid"].ToString();

            string programId = context.Request.QueryString["proid"].ToString();
            string rid = context.Request.QueryString["recid"].ToString();
            this.nodes = context.Request.QueryString["nodes"].ToString();
            this.users = context.Request.QueryString["users"].ToString();
            this.remark = DataManager.UrlDecode(context.Request.QueryString["remark"].ToString());
            this.sms = context.Request.QueryString["m"].ToString();
            this.param = context.Request.QueryString["param"].ToString();
            this.superman = "0";
            this.action = context.Request.QueryString["action"].ToString();
            this.ck = context.Request.QueryString["ck"].ToString();
            // ck arrives AES-encrypted and is stored decrypted. ChecklistSave later splits this
            // text.
            this.ck = JsSecurity.DecryptByAES(ck);
            skipNodes = context.Request.QueryString["skipnodes"] == null ? "" : context.Request.QueryString["skipnodes"].ToString();

            // recid may list several ids separated by commas, and each is processed as a separate
            // record.
            this.recordIdList = rid.Split(',');

            this.inst = new InstanceManager(context, dataManager, programId);
            // MenuID is set right after creation. currNodeId is read once here and stays fixed for
            // the rest of the request.
            this.flow = new FlowManager(this.inst);
            flow.MenuID = programId;
            this.currNodeId = this.flow.CurrentNodeID;

            this.wwwroot = context.Request.ApplicationPath;
            if (wwwroot == "/")
            {
                wwwroot = "";
            }
        }

        #endregion

        /// <summary>
        /// 当前发送的节点编码
        /// </summary>
        public string CurrentNodeID
        {
            get
            {
                return this.currNodeId;
            }
        }

        /// <summary>
        /// 获取自定义发送功能界面地址
        /// </summary>
        /// <returns></returns>
        public string GetCustomSendToUrl()
        {
            // Finds "SendTo" in the LJGJZD property and takes the text between the next pair of
            // single quotes. For example, "SendTo='/a/b.aspx'" with wwwroot "/app" gives
            // "/app/a/b.aspx". Without SendTo, the result is empty.
            string attrs = inst.Program.Properties["LJGJZD"].ToString();
            string url = "";
            int starIdx = attrs.IndexOf("SendTo");
            if (starIdx != -1)
            {
                starIdx = attrs.IndexOf("'", starIdx) + 1;
                url = wwwroot + attrs.Substring(starIdx, attrs.IndexOf("'", starIdx) - starIdx);
            }
            return url;
        }

       
        #region 公共属性

        /// <summary>
        /// 记录ID列表
        /// </summary>
        public string[] RecordIDList
        {
            get
            {
                return recordIdList;
            }
        }

        /// <summary>
        /// 操作备注
        /// </summary>
        public string Remark
        {
            get
            {
                return remark;
            }
        }

        /// <summary>
        /// 当前执行人用户ID
        /// </summary>
        public string CurrentUserID
        {
            get
            {
                return userId;
            }
        }

        /// <summary>
        /// 流程管理对象
        /// </summary>
        public FlowManager Flow
        {
            get
            {
                return flow;
            }
        }

        /// <summary>
        /// 发送的节点
        /// </summary>
        public string Nodes
        {
            get
            {
                return nodes;
            }
        }

        /// <summary>
        /// 发送到的节点
        /// </summary>
        public string ToNodes
        {
            // Returns the same value as Nodes.
            get
            {
                return nodes;
            }
        }

        /// <summary>
        /// 执行人
        /// </summary>
        public string Users
        {
            get
            {
                return users;
            }
        }

         

        /// <summary>
        /// 记录当前操作同步ID
        /// </summary>
        public void SynchronizeTask(string systemId, string recordId)
        {
        }

        private string GetTaskId(string recordId, string userId)
        {
            // Returns the XT_LCRW id that matches the record id, with its quotes doubled, and the
            // receiver id.
            return dataManager.ExecuteScalar("select id from XT_LCRW where jlid='" + recordId.Replace("'", "''") + "' and jsrid=" + userId).ToString();
        }

        #endregion

        /// <summary>
        /// 退回动作
        /// </summary>
        /// <returns>错误信息</returns>
        public string Back()
        {
            string result = "";          
            string errMessage = "";

            // Each record gets its own transaction, so a failure rolls back only that record and
            // the loop moves on to the next one.
            for (int i = 0; i < recordIdList.Length; i++)
            {
                try
                {
                    string item = recordIdList[i];
                    flow.Init(item);
                    flow.GetFlowData();
                     
                    dataManager.BeginTrans();
                    if (OnBeforeReturn != null)
                    {
                        OnBeforeReturn(dataManager, item);
                    }
                    //执行发送节点
                    errMessage = flow.Send2016(userId, "退回", nodes, users, "", "", remark, sms,"");
                    // An empty string from Send2016 means success. Only then is the flow data
                    // submitted, OnAfterReturn raised and the transaction committed.
                    if (errMessage == "")
                    {
                        flow.SubmitFlowData();
                        if (OnAfterReturn != null)
                        {
                            OnAfterReturn(dataManager, item);
                        }
                        dataManager.CommitTrans();
                    }
                    else
                    {
                        // With several records, each message is prefixed with 第n记录：, where n
                        // counts from 1. A single record gets no prefix.
                        result = result + (recordIdList.Length == 1 ? "" : "第" + (i + 1).ToString() + "记录：") + errMessage;
                        dataManager.RollbackTrans();
                    }
                }
                catch (Exception ex)
                {
                    dataManager.RollbackTrans();
                    result = result + (recordIdList.Length == 1 ? "" : "第" + (i + 1).ToString() + "记录：") + ex.Message;
                    if (superman == "1")
                    {
                        result = result + " " + ex.StackTrace;
                    }
                }
            }

            //删除流程发送表信息
            if (context.Session["loginguid"] != null)
            {
                // Runs once after all records, whether or not any failed, and only when the
                // session has a loginguid.
                flow.DeleteTaskValidate(context.Session["loginguid"].ToString());
            }
           
            return result;
        }

        /// <summary>
        /// 发送动作
        /// </summary>
        /// <returns>错误信息</returns>
        public string Send()
        {
            string errMessage;
            if (action == "return")
            {
                errMessage = Back();
            }
            else
            {
                errMessage = SendAction2016();
            }

            ////对文本进行转义
            errMessage = errMessage.Replace("\\", "\\\\");
            // Backslashes are doubled first so that the backslashes added here for quotes and line
            // breaks are not doubled again. For example, it's becomes it\'s, the form a
            // single-quoted JavaScript string needs.
            errMessage = errMessage.Replace("'", "\\'");
            errMessage = errMessage.Replace("\r", "\\r");
            errMessage = errMessage.Replace("\n", "\\n");
            return errMessage;
        }

        /// <summary>
        /// 发送动作2016
        /// </summary>
        /// <returns>错误信息</returns>
        public string SendAction2016()
        {
            string result = "";
            
            string errMessage;

            //遍历发送记录
            for(int i=0;i<recordIdList.Length;i++)
            {
                try
                {
                    string item = recordIdList[i];
                    flow.Init(item);
                    // Here the transaction opens before GetFlowData, so the flow data is read
                    // inside it, and OnBeforeSend runs within the same transaction.
                    dataManager.BeginTrans();
                    flow.GetFlowData();

                    if (OnBeforeSend != null)
                    {
                        OnBeforeSend(dataManager, item);
                    }
                   
                    //执行发送节点
                    if (action == "1")
                    {
                        // An action of "1" sends through Send2016. Any other value goes through
                        // ApproveSend2016, and both receive the raw param string.
                        errMessage = flow.Send2016(userId, "发送", nodes, users, "", "", remark, sms, param);
                    }
                    else
                    {
                        errMessage = flow.ApproveSend2016(userId, "发送", nodes, users, "", "", remark, sms, param);
                    }
                    if (errMessage != "")
                    {
                        result = result + (recordIdList.Length == 1 ? "" : "第" + (i + 1).ToString() + "记录：") + errMessage;
                    }
                    if (errMessage == "")
                    {
                        flow.SubmitFlowData();
                        if (OnAfterSend != null)
                        {
                            OnAfterSend(dataManager, item);
                        } 
                        // The checklist and the skipped nodes are saved only after a successful
                        // send and before the commit. If either save throws, the catch rolls the
                        // whole record back.
                        if (ck != "")
                        {//存储检查表
                            ChecklistSave(ck, item);
                        }

                        if (skipNodes != "")
                        {
                            flow.SaveSkipNodes(item, currNodeId, userId, skipNodes); 
                        }

                        dataManager.CommitTrans();
                    }
                    else
                    {
                        dataManager.RollbackTrans();
                    }
                }
                catch (Exception ex)
                {
                    dataManager.RollbackTrans();
                    result = result + (recordIdList.Length == 1 ? "" : "第" + (i + 1).ToString() + "记录：") + ex.Message;
                    if (superman == "1")
                    {
                        result = result + " " + ex.StackTrace;
                    }
                }
            }

            //删除流程发送表信息
            if (context.Session["loginguid"] != null)
            {
                flow.DeleteTaskValidate(context.Session["loginguid"].ToString());
            }
            

            return result;
        }


        /// <summary>
        /// 保存检查表
        /// </summary>
        /// <param name="s">格式：项目  必须/需要  YES  意见[;项目  必须/需要 YES  意见]</param>
        /// <param name="recordId"></param>
        public void ChecklistSave(string s, string recordId)
        {
            string recordIdText = recordId.Replace("'", "''");
            object yjid = dataManager.ExecuteScalar("select top 1 id from XT_LCSL_SPYJ where jlid='" + recordIdText +
                "' and jdid=" + currNodeId +
                " and fsrid=" + userId + " order by czsj desc");
            if (yjid == null) return;
            string yjidStr = yjid.ToString();
            string[] slist = s.Split(';');
            // ln stops before the last split element, which a trailing ';' leaves empty. For
            // example, "A;Must;YES;ok;" splits into five parts, ln is 4, and one row is inserted
            // from parts 0 to 3.
            for (int i = 0, ln = slist.Length - 1; i < ln; i += 4)
            {
                dataManager.ExecuteNonQuery("insert into xt_lcsl_ck(id,jlid,lcid,jdid,项目,必须,结果,意见,yjid) values (" + dataManager.GetNewID() +
                    ",'" + recordIdText + "','" + this.Flow.FlowID + "','" + currNodeId + "','" + slist[i].Replace("'", "''") + "','" + slist[i + 1].Replace("'", "''") + "','" + slist[i + 2].Replace("'", "''") + "','" + slist[i + 3].Replace("'", "''") + "','" + yjidStr + "')");
            }
        }

        
    }

}
