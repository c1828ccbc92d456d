/*
 * Sends a flow record on to its next node without anyone choosing a target. Send takes the first
 * node of the manager's expression node list and collects that node's receivers. It then calls the
 * manager's Init, GetFlowData, Send2016 and SubmitFlowData, in that order, for the given record
 * and user.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using altaTec.Data;
using altaTec.Utility;

namespace altaTec.WebManager
{
    public class FlowAutoManager
    {
        public FlowAutoManager()
        {
        }

        public void Send(FlowManager flowManager,string recordId,string userId)
        {
                string status = flowManager.CurrNodeAction;  //发送,退回,修改
                string flowId = flowManager.FlowID;
                string currNodeId = flowManager.CurrentNodeID;
                string expression = flowManager.GetExpression(recordId);  //分支表达式
                string flowState = flowManager.GetFlowState(recordId);   //流程状态
                string expressionNodeIDList = flowManager.ExpressionNodeIDList;  
                string[] nodeIdArray = flowManager.ExpressionNodeIDList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int nodesCount = nodeIdArray.Length;
                int i;

                    IList<Item> list;

                    // The node list must hold at least one id, or indexing [0] throws. Any further
                    // branch nodes in the list are ignored.
                    string nodeId = nodeIdArray[0];
                    //获取默认节点的接收人
                    if (flowManager.FlowVer == "2013")
                    {
                        list = flowManager.GetNodeUsers(status, recordId, flowId, nodeId);
                    }
                    else
                    {
                        list = flowManager.GetUsers(status, recordId, flowId, nodeId);
                    }
                    //组合接收人ID
                    string users = string.Empty;
                    // Joins the receiver values with commas and no leading comma, so values 12 and
                    // 40 give "12,40".
                    for (i = 0; i < list.Count; i++)
                    {
                        users = users + (users == "" ? "" : ",") + list[i].Value;
                    }

                        // Init must run before GetFlowData, and SubmitFlowData stores what
                        // Send2016 changed. No transaction is opened here.
                        flowManager.Init(recordId);
                        flowManager.GetFlowData();                        
                        flowManager.Send2016(userId, "发送", nodeId, users, "", "", "", "", "");
                        flowManager.SubmitFlowData();
        }
    }
}
