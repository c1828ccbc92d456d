/*
 * Runs one workflow step for a business record. InstanceManager supplies the node as
 * "flowId.nodeId", the record and the tag engine, and node settings come from cached XT_LCJD rows.
 * A send follows a fixed order: Init picks the record, GetFlowData loads the instance, task and
 * opinion tables, and Send2016 or ApproveSend2016 edits them in memory. SubmitFlowData then writes
 * them back by row state and updates the record's ZTZ. Next nodes and handlers come from node
 * conditions and handler lists after tag replacement, or, for a return, from the XT_LCRZ send
 * history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace altaTec.WebManager
{
    /// <summary>
    /// 流程：XT_LC（流程）、XT_LCJD（节点），实例数据XT_LCSL、XT_LCRW、XT_LCSL_SPYJ、XT_LCRZ
    /// </summary>
    public class FlowManager
    {
        private InstanceManager instance;
        private DataRow flowRow;
        /// <summary>
        /// Holds all XT_LCJD rows of the flow. It is loaded on the first GetNodeProperty call and
        /// kept for this object's lifetime.
        /// </summary>
        private DataTable nodes;
        /// <summary>
        /// The record being processed. Only Init sets it, and every table read and write below uses
        /// it.
        /// </summary>
        private string recordId;

        /// <summary>
        /// Working copies filled by GetFlowData, changed by Send and written by SubmitFlowData.
        /// dtLog and dtDone start empty and only collect new rows.
        /// </summary>
        private DataTable dtInstance;
        private DataTable dtTasks;
        private DataTable dtOpinions;
        private DataTable dtLog;
        private DataTable dtDone;
        /// <summary>
        /// Set only by a send that forwarded the record. Null means SubmitFlowData leaves the
        /// business record's ZTZ alone.
        /// </summary>
        private string recordState;
        /// <summary>
        /// Cached by the FlowInstance property. Init clears it so that a new record is read afresh.
        /// </summary>
        private FlowInstance flowInstance;

        public FlowManager(InstanceManager instance)
        {
            this.instance = instance;
            // Copied once, so later changes to instance.MenuID are not seen here.
            MenuID = instance.MenuID;
        }

        /// <summary>
        /// 当前动作：请求action=return时为退回，否则为发送
        /// </summary>
        public string CurrNodeAction
        {
            // Any other value of the action parameter, including none, counts as a send.
            get { return instance.Context.Request["action"] == "return" ? "退回" : "发送"; }
        }

        /// <summary>
        /// GetExpression得到的可转移节点，以逗号分隔
        /// </summary>
        public string ExpressionNodeIDList { get; private set; }

        /// <summary>
        /// 可转移节点间的关系：and、xor、or
        /// </summary>
        public string ExpressionRelation { get; private set; }

        public InstanceManager Instance
        {
            get { return instance; }
        }

        public DataManager SysDataManager
        {
            get { return instance.SystemDataManager; }
        }

        public string MenuID { get; set; }

        public string FlowID
        {
            // "12.5" gives FlowID "12" and CurrentNodeID "5".
            get { return StringHelper.GetLeftString(instance.FlowNode); }
        }

        public string CurrentNodeID
        {
            get { return StringHelper.GetRightString(instance.FlowNode); }
        }

        private DataRow FlowRow
        {
            get
            {
                if (flowRow == null)
                {
                    // Requires an XT_LC row for FlowID, since Rows[0] throws when there is none.
                    // The row is read once per FlowManager.
                    flowRow = SysDataManager.ExecuteTable("select * from XT_LC where lcid=?", FlowID).Rows[0];
                }
                return flowRow;
            }
        }

        public string FlowName
        {
            get { return FlowRow["lcmc"].ToString(); }
        }

        /// <summary>
        /// 流程版本，2013的节点用GetNodeUsers取人员
        /// </summary>
        public string FlowVer
        {
            get { return FlowRow["ver"].ToString(); }
        }

        /// <summary>
        /// 业务对象：记录所属的程序
        /// </summary>
        public string BusinessObjectID
        {
            get { return instance.Program.Code; }
        }

        /// <summary>
        /// 取得记录，准备流程数据
        /// </summary>
        public void Init(string recordId)
        {
            this.recordId = recordId;
            flowInstance = null;
            instance.PrimaryKeyValue = recordId;
            // The record's edit row becomes the tag source for descriptions, conditions and
            // handler lists.
            instance.Tag.BusinessDataRow = instance.EditDataRow;
        }

        /// <summary>
        /// 取得记录，已取得时不再读取
        /// </summary>
        private void Load(string recordId)
        {
            // Skips re-initialising when the same record is already loaded, so the cached
            // FlowInstance survives repeated calls.
            if (recordId != this.recordId)
            {
                Init(recordId);
            }
        }

        /// <summary>
        /// 流程实例描述：流程的描述模板（XT_LC.ms）替换记录的标签
        /// </summary>
        public string FlowInstanceDescription
        {
            // Recomputed on every read, so it reflects the record's field values at that moment.
            get { return instance.Tag.ReplaceExpression(FlowRow["ms"].ToString(), ""); }
        }

        public string FlowInstanceDescription2
        {
            get { return FlowInstanceDescription; }
        }

        /// <summary>
        /// 计算当前节点可转移的节点：发送时为条件成立的下级节点，退回时为记录经过的节点
        /// </summary>
        /// <returns>可转移的节点，没有时为""</returns>
        public string GetExpression(string recordId)
        {
            if (CurrNodeAction == "退回")
            {
                // A return offers every node the record was sent from, oldest first, with no
                // duplicates and without the current node. Example: logged JDIDs 1,2,1,3 at node 3
                // give "1,2".
                ExpressionRelation = "xor";
                ExpressionNodeIDList = "";
                foreach (DataRow dr in SysDataManager.ExecuteTable("select JDID from XT_LCRZ where jlid=? and LX='发送' order by CZSJ", recordId).Rows)
                {
                    string node = dr[0].ToString();
                    // Wrapping both sides in commas makes this a whole-ID match, so "1" is not
                    // found inside "12".
                    if (node != CurrentNodeID && ("," + ExpressionNodeIDList + ",").IndexOf("," + node + ",") == -1)
                    {
                        ExpressionNodeIDList += (ExpressionNodeIDList == "" ? "" : ",") + node;
                    }
                }
            }
            else
            {
                ExpressionRelation = new SendUIPage().FZLX(this, CurrentNodeID);
                // A send keeps only the XJJD successors whose conditions hold.
                ExpressionNodeIDList = GetNextNodes(GetNodeProperty(CurrentNodeID, "XJJD"), recordId);
            }
            return ExpressionNodeIDList;
        }

        /// <summary>
        /// 待转移的节点（如某节点的XJJD）中条件（TJ，记录标签替换后的SQL条件）成立的节点
        /// </summary>
        /// <param name="nodeIds">待转移的节点，以逗号分隔</param>
        public string GetNextNodes(string nodeIds, string recordId)
        {
            // Load makes the record's row the tag source before conditions are expanded.
            Load(recordId);
            string list = "";
            foreach (string next in nodeIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string condition = GetNodeProperty(next, "TJ");
                // An empty TJ always holds and, through short-circuiting, runs no query.
                bool holds = condition == "";
                try
                {
                    // The tag-expanded condition is evaluated by the database inside a CASE, and
                    // the node is kept only on 1. Example: XJJD "4,5", where 4 has no TJ and 5
                    // evaluates to 0, gives "4".
                    holds = holds || SysDataManager.ExecuteScalar("select case when " + instance.Tag.ReplaceExpression(condition, "") + " then 1 else 0 end").ToString() == "1";
                }
                catch (DbException)
                {
                    //条件无法计算（如字段为空）时不成立
                }
                if (holds)
                {
                    list += (list == "" ? "" : ",") + next;
                }
            }
            return list;
        }

        /// <summary>
        /// 记录的流程状态值
        /// </summary>
        public string GetFlowState(string recordId)
        {
            object state = SysDataManager.ExecuteScalar("select ZTZ from XT_LCSL where jlid=?", recordId);
            // A missing instance row and a null ZTZ both give "".
            return state == null ? "" : state.ToString();
        }

        public bool IsNodeType4(string nodeId)
        {
            return GetNodeProperty(nodeId, "JDLB") == "4";
        }

        /// <summary>
        /// 节点的处理人：发送时为节点设置的处理人（CLR，可含标签），退回时为处理过该节点的人
        /// </summary>
        public IList<Item> GetUsers(string action, string recordId, string flowId, string nodeId)
        {
            List<Item> list = new List<Item>();
            string ids = "";
            if (action == "退回")
            {
                // For a return, the handlers are everyone who sent from that node. The leading
                // comma added to ids is discarded by the split below.
                foreach (DataRow dr in SysDataManager.ExecuteTable("select distinct CZRID from XT_LCRZ where jlid=? and JDID=? and LX='发送'", recordId, nodeId).Rows)
                {
                    ids += "," + dr[0];
                }
            }
            else
            {
                Load(recordId);
                // For a send, CLR may mix literal IDs and tags. An unresolved tag becomes "" and
                // drops out.
                ids = instance.Tag.ReplaceExpression(GetNodeProperty(nodeId, "CLR"), "");
            }
            foreach (string id in ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each ID is paired with its xingming from COM_YHB, or "" when the user is
                // unknown.
                list.Add(new Item(id, UserManager.GetUserCnName(SysDataManager, id)));
            }
            return list;
        }

        public IList<Item> GetNodeUsers(string action, string recordId, string flowId, string nodeId)
        {
            return GetUsers(action, recordId, flowId, nodeId);
        }

        /// <summary>
        /// 读取记录的流程数据：实例、任务、审批意见
        /// </summary>
        public void GetFlowData()
        {
            // Requires Init first, because these reads use the stored recordId.
            dtInstance = SysDataManager.ExecuteTable("select * from XT_LCSL where jlid=?", recordId);
            dtTasks = SysDataManager.ExecuteTable("select * from XT_LCRW where jlid=?", recordId);
            dtOpinions = SysDataManager.ExecuteTable("select * from XT_LCSL_SPYJ where jlid=?", recordId);
            // "where 1=2" yields empty tables with the right columns, so only rows added by Send
            // are appended later.
            dtLog = SysDataManager.ExecuteTable("select * from XT_LCRZ where 1=2");
            dtDone = SysDataManager.ExecuteTable("select * from XT_TASKS_DONE where 1=2");
            recordState = null;
        }

        /// <summary>
        /// 写入流程数据和记录的状态
        /// </summary>
        public void SubmitFlowData()
        {
            // Each Save turns row states into SQL: tasks closed in Send become deletes by ID, new
            // tasks and opinions become inserts, and answered opinions and the instance row become
            // updates. All five writes share SysDataManager's connection and any transaction begun
            // on it.
            SysDataManager.Operator.Save(dtInstance, "XT_LCSL", "jlid");
            SysDataManager.Operator.Save(dtTasks, "XT_LCRW", "ID");
            SysDataManager.Operator.Save(dtOpinions, "XT_LCSL_SPYJ", "id");
            SysDataManager.Operator.Append(dtLog, "XT_LCRZ");
            SysDataManager.Operator.Append(dtDone, "XT_TASKS_DONE");
            // A send that stopped because other open tasks remained leaves recordState null, so
            // the record keeps its state.
            if (recordState != null)
            {
                SaveRecordState(recordId, recordState);
            }
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="nodes">发送到的节点，以逗号分隔</param>
        /// <param name="users">各节点的接收人，节点内以逗号、节点间以分号分隔</param>
        /// <param name="sms">1时微信通知接收人</param>
        /// <returns>错误信息，成功时为""</returns>
        public string Send2016(string userId, string action, string nodes, string users, string ccNodes, string ccUsers, string remark, string sms, string param)
        {
            // Uses the action itself as the opinion result. An empty users string falls back to
            // each node's default handlers.
            return Send(userId, action, nodes, NodeUsers(action, nodes, users), remark, sms, action);
        }

        /// <summary>
        /// 审批节点的发送，param为审批结果
        /// </summary>
        public string ApproveSend2016(string userId, string action, string nodes, string users, string ccNodes, string ccUsers, string remark, string sms, string param)
        {
            // Follows the same path as Send2016, but stores param as the approval result.
            return Send(userId, action, nodes, NodeUsers(action, nodes, users), remark, sms, param);
        }

        /// <summary>
        /// 没有给出接收人时为各节点按动作的处理人（GetUsers）：发送时为节点设置的处理人，退回时为处理过该节点的人
        /// </summary>
        private string NodeUsers(string action, string nodes, string users)
        {
            if (users == "")
            {
                // Builds one comma list per node, joined by ';' in node order. Example: nodes
                // "4,5" with handlers 7,8 and 9 give "7,8;9".
                foreach (string node in nodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string list = "";
                    foreach (Item user in GetUsers(action, recordId, FlowID, node))
                    {
                        list += (list == "" ? "" : ",") + user.Value;
                    }
                    users += (users == "" ? "" : ";") + list;
                }
            }
            return users;
        }

        private string Send(string userId, string action, string nodes, string users, string remark, string sms, string result)
        {
            string current = CurrentNodeID;
            // IDs go unquoted into the filter, so node and user IDs must be numeric. Select skips
            // rows already marked Deleted.
            DataRow[] tasks = dtTasks.Select("jdid=" + current + " and jsrid=" + userId + " and qtid=0");
            if (tasks.Length == 0)
            {
                // No open task for this user at this node means the work was already handled, so
                // nothing is changed.
                return "该工作已经处理！";
            }
            // Unless the node's JDLB is "2", this one send closes every open task at the node.
            // With "2", only the sender's own task closes.
            if (GetNodeProperty(current, "JDLB") != "2")
            {
                tasks = dtTasks.Select("jdid=" + current + " and qtid=0");
            }
            DateTime now = DateTime.Now;
            foreach (DataRow task in tasks)
            {
                DataRow done = dtDone.NewRow();
                // Columns are copied by name from the task. wcsj and czrid then record when and by
                // whom it was finished.
                foreach (DataColumn dc in dtDone.Columns)
                {
                    if (dtTasks.Columns.Contains(dc.ColumnName))
                    {
                        done[dc] = task[dc.ColumnName];
                    }
                }
                done["wcsj"] = now;
                done["czrid"] = userId;
                dtDone.Rows.Add(done);
                // Loaded rows are only marked Deleted here; SubmitFlowData turns the mark into a
                // delete statement.
                task.Delete();
            }
            // Closes the sender's pending opinions at this node (the zt '0' rows that
            // AddPendingOpinion creates), storing the result and remark.
            foreach (DataRow opinion in dtOpinions.Select("jdid=" + current + " and fsrid=" + userId + " and zt='0'"))
            {
                opinion["zt"] = "1";
                opinion["czsj"] = now;
                opinion["spjg"] = result;
                opinion["yj"] = remark;
            }
            string description = FlowInstanceDescription;
            string userName = UserManager.GetUserCnName(SysDataManager, userId);
            // Open tasks can remain only in the JDLB "2" case. The step is logged, but nothing
            // moves forward and recordState stays null.
            if (dtTasks.Select("jdid=" + current + " and qtid=0").Length != 0)
            {
                //会签节点还有人未处理
                AddLog(userId, current, action, remark, "", now);
                return "";
            }
            string[] nodeIds = nodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] userLists = users.Split(';');
            for (int i = 0; i < nodeIds.Length; i++)
            {
                string node = nodeIds[i];
                // users is split by ';' in step with nodes. A node without a matching segment gets
                // no receivers.
                string receivers = i < userLists.Length ? userLists[i] : "";
                string names = "";
                // A node without successors ends the flow. Its receivers' names are logged, but no
                // task, opinion or message is created for them.
                bool isEnd = GetNodeProperty(node, "XJJD") == "";
                foreach (string receiver in receivers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = UserManager.GetUserCnName(SysDataManager, receiver);
                    names += (names == "" ? "" : ",") + name;
                    if (isEnd)
                    {
                        continue;
                    }
                    string taskId = SysDataManager.GetNewID();
                    // Values bind by position, so their order must follow XT_LCRW's column order.
                    dtTasks.Rows.Add(taskId, FlowID, node, recordId, now, receiver, userId, action, description, 0, receiver, FlowName, DataManager.GetSystemID(), 0, remark, GetNodeProperty(node, "JDMC"), name, userName);
                    // Adds a pending opinion with type, pid and hqid "0", which a later send finds
                    // by zt '0'.
                    AddPendingOpinion(dtOpinions, description, GetNodeProperty(node, "JDMC"), node, recordId, receiver, name, now, "0", "0", "0", userId);
                    if (sms == "1")
                    {
                        instance.Messaging.WeChatSend(UserManager.GetUsersName(SysDataManager, receiver, "|"), GetTaskWeiChatContent(description, taskId, receiver), description, FlowName, taskId);
                    }
                }
                AddLog(userId, node, action, remark, names, now);
                // Only the first target node sets the state: a first node of 5 gives "N5A". STATE
                // is 1 when that node ends the flow and 0 otherwise.
                if (i == 0)
                {
                    recordState = "N" + node + "A";
                    foreach (DataRow dr in dtInstance.Rows)
                    {
                        dr["ZTZ"] = recordState;
                        dr["STATE"] = isEnd ? 1 : 0;
                    }
                }
            }
            return "";
        }

        private void AddLog(string userId, string toNode, string action, string remark, string receivers, DateTime now)
        {
            // Logs the current node as origin, toNode as destination and the receivers' names,
            // bound by position like the task row.
            dtLog.Rows.Add(SysDataManager.GetNewID(), FlowID, CurrentNodeID, GetNodeProperty(CurrentNodeID, "JDMC"), recordId, action, now, userId, remark, toNode, 1, receivers, null, FlowInstanceDescription);
        }

        /// <summary>
        /// 记录自动发送跳过的节点
        /// </summary>
        public void SaveSkipNodes(string recordId, string currentNodeId, string userId, string skipNodes)
        {
            foreach (string node in skipNodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Written straight to the database rather than through dtLog. JDID is the sending
                // node, while JDMC and JDID_D describe the skipped one.
                SysDataManager.ExecuteNonQuery("insert into XT_LCRZ (ID,LCID,JDID,JDMC,JLID,LX,CZSJ,CZRID,JDID_D,ZT) values (?,?,?,?,?,'跳过',getdate(),?,?,1)",
                    SysDataManager.GetNewID(), FlowID, currentNodeId, GetNodeProperty(node, "JDMC"), recordId, userId, node);
            }
        }

        /// <summary>
        /// 删除登录的任务验证信息
        /// </summary>
        public void DeleteTaskValidate(string loginGuid)
        {
            SysDataManager.ExecuteNonQuery("delete XT_TASK_VALIDATE where guid=?", loginGuid);
        }

        /// <summary>
        /// 记录的流程实例
        /// </summary>
        public FlowInstance FlowInstance
        {
            get
            {
                if (flowInstance == null)
                {
                    // Needs an XT_LCSL row for the record. The row is read once and kept until
                    // Init.
                    DataRow dr = SysDataManager.ExecuteTable("select ZTZ,ZTMS,MS from XT_LCSL where jlid=?", recordId).Rows[0];
                    flowInstance = new FlowInstance();
                    flowInstance.StateValue = dr["ZTZ"].ToString();
                    flowInstance.StateDescription = dr["ZTMS"].ToString();
                    flowInstance.Description = dr["MS"].ToString();
                }
                return flowInstance;
            }
        }

        public void FlowInstanceSave()
        {
            // Writes back whatever the caller changed on the cached FlowInstance, loading the row
            // first if it has not been read.
            SysDataManager.ExecuteNonQuery("update XT_LCSL set ZTZ=?,ZTMS=?,MS=? where jlid=?", FlowInstance.StateValue, FlowInstance.StateDescription, FlowInstance.Description, recordId);
        }

        /// <summary>
        /// 业务记录的状态（ZTZ）
        /// </summary>
        private void SaveRecordState(string recordId, string stateValue)
        {
            // Table and key column come from the instance's program, and the write goes through
            // the business manager rather than the system one.
            instance.BusinessDataManager.ExecuteNonQuery("update " + instance.Program.EditTableName + " set ZTZ=? where " + instance.Program.PrimaryKey + "=?", stateValue, recordId);
        }

        /// <summary>
        /// 保存记录的状态，并记入流转日志
        /// </summary>
        public void RecordStateSave(string recordId, string stateValue, string stateDescription, string action)
        {
            SaveRecordState(recordId, stateValue);
            // Logs against the current node as both JDID and JDID_D, with the description in BZ
            // and the permission user as operator.
            SysDataManager.ExecuteNonQuery("insert into XT_LCRZ (ID,LCID,JDID,JDMC,JLID,LX,CZSJ,CZRID,BZ,JDID_D,ZT) values (?,?,?,?,?,?,getdate(),?,?,?,1)",
                SysDataManager.GetNewID(), FlowID, CurrentNodeID, GetNodeProperty(CurrentNodeID, "JDMC"), recordId, action, instance.PopedomUserID, stateDescription, CurrentNodeID);
        }

        /// <summary>
        /// 增加用户已提交的审批意见
        /// </summary>
        /// <returns>意见ID</returns>
        public string AddNewApprovalOpinion2(DataTable dt, string recordId, string userId, string nodeId, string userIds, string remark, string result, string type, string nodeDescription, string pid, string hqid)
        {
            string id = SysDataManager.GetNewID();
            DateTime now = DateTime.Now;
            // Adds an opinion that is already answered (zt "1"). Its description is the stored
            // instance MS, not the expanded template.
            dt.Rows.Add(id, FlowID, FlowInstance.Description, nodeDescription, nodeId, recordId, userId, GetUserCnName(SysDataManager, userId), now, result, "1", type, pid, hqid, userId, now, remark);
            return id;
        }

        /// <summary>
        /// 为用户增加待处理的审批意见
        /// </summary>
        public void AddNewApproval2(DataTable dt, string recordId, string fromUserId, string nodeId, string userId, string type, string nodeDescription, string pid, string hqid)
        {
            AddPendingOpinion(dt, FlowInstance.Description, nodeDescription, nodeId, recordId, userId, GetUserCnName(SysDataManager, userId), DateTime.Now, type, pid, hqid, fromUserId);
        }

        /// <summary>
        /// 增加用户待处理（zt=0）的审批意见行
        /// </summary>
        private void AddPendingOpinion(DataTable dt, string description, string nodeDescription, string nodeId, string recordId, string userId, string userName, DateTime now, string type, string pid, string hqid, string fromUserId)
        {
            // The status text and zt "0" mark the row pending. Values bind by position to the
            // opinion table's columns.
            dt.Rows.Add(SysDataManager.GetNewID(), FlowID, description, nodeDescription, nodeId, recordId, userId, userName, now, "待处理", "0", type, pid, hqid, fromUserId);
        }

        public string GetUserCnName(DataManager dm, string userId)
        {
            return UserManager.GetUserCnName(dm, userId);
        }

        /// <summary>
        /// 节点设置（PARAM的system）中的另一系统，没有时为""
        /// </summary>
        public string GetSynchronizeSystemID(string nodeId)
        {
            string systemId = StringHelper.GetParamValue(GetNodeProperty(nodeId, "PARAM"), "system");
            // Example: PARAM "system=S2;x=1" gives "S2", but gives "" when this system's own ID is
            // S2.
            return systemId == DataManager.GetSystemID() ? "" : systemId;
        }

        /// <summary>
        /// 保存待办，供另一系统取走
        /// </summary>
        public void SynchronizeTask2(string systemId, string taskId, DataRow task)
        {
            // Written at once, outside SubmitFlowData.
            SysDataManager.ExecuteNonQuery("insert into XT_LCRW_SYNC (SYSTEM_ID,rwid,jlid,jsrid,cxmc,jssj) values (?,?,?,?,?,getdate())", systemId, taskId, recordId, task["JSRID"], task["CXMC"]);
        }

        /// <summary>
        /// 当前用户在当前节点的待办记为已办
        /// </summary>
        public void XT_TASKS_DONE_SAVE()
        {
            // Copies rather than moves: the open tasks stay in XT_LCRW, and czrid is set to the
            // receiver.
            SysDataManager.ExecuteNonQuery("insert into XT_TASKS_DONE (ID,LCID,JDID,JLID,JSSJ,JSRID,FSRID,LX,CXMC,fl,wcsj,czrid) select ID,lcid,jdid,jlid,jssj,JSRID,FSRID,LX,CXMC,fl,getdate(),JSRID from XT_LCRW where jlid=? and jdid=? and JSRID=? and qtid=0",
                recordId, CurrentNodeID, instance.PopedomUserID);
        }

        /// <summary>
        /// 待办的微信通知内容
        /// </summary>
        public string GetTaskWeiChatContent(string description, string taskId, string userId)
        {
            return description + "（待办编号：" + taskId + "）";
        }

        /// <summary>
        /// 节点的属性（XT_LCJD的列），没有时为""
        /// </summary>
        public string GetNodeProperty(string nodeId, string name)
        {
            if (nodes == null)
            {
                // Loaded for the FlowID current at the first call. Later calls reuse these rows.
                nodes = SysDataManager.ExecuteTable("select * from XT_LCJD where lcid=?", FlowID);
            }
            // long.Parse requires a numeric node ID and throws otherwise. A missing node or column
            // gives "".
            DataRow[] drs = nodes.Select("jdid=" + long.Parse(nodeId));
            return drs.Length == 0 || !nodes.Columns.Contains(name) ? "" : drs[0][name].ToString();
        }
    }
}
