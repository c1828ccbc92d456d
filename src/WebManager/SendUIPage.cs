/*
 * Renders the workflow "send" dialog as one HTML page written straight to the response. Render
 * reads the program, record and target node from the query string and asks FlowManager for the
 * current node, its branch expression and candidate next nodes. It then emits either an approval
 * form (agree/reject) or a list of next nodes, each with its assignable users. An optional
 * check-list table can come before either form. When the first next node is flagged autosend,
 * GetNextNodes walks forward past nodes whose only user is the current user, and FZLX picks the
 * branch relation for the node reached. The fields required, nodeChecked and expressionRelation
 * carry per-node state from Render into GetElementHtml, so they must be set before that call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using altaTec.Data;
using System.Data;
using System.Text;
namespace altaTec.WebManager
{
	public class SendUIPage
	{        
		public SendUIPage()
		{
            
        }

        /// <summary>
        /// Set by Render for each node and read by GetElementHtml to decide whether a node checkbox
        /// starts checked. The "and" branch of GetElementHtml also forces it to true.
        /// </summary>
        private bool nodeChecked;
        /// <summary>
        /// The "required" parameter of the node currently being rendered. GetElementHtml disables
        /// the node input when it equals "2".
        /// </summary>
        private string required;
        /// <summary>
        /// Stays null unless the autosend path ran. When set, it overrides
        /// flowManager.ExpressionRelation in GetElementHtml.
        /// </summary>
        private string expressionRelation;

        public void Render(HttpContext context, FlowManager flowManager)
        {                   
            string wwwroot = context.Request.ApplicationPath;
            if (wwwroot == "/")
            {
                wwwroot = "";
            }
            // Session "Theme", "userid" and the proid, recid and to query values are dereferenced
            // directly, so they must be present for the page to render.
            string theme = wwwroot + "/Themes/" + context.Session["Theme"].ToString();
            string programId = context.Request.QueryString["proid"].ToString();
            string recordIds = context.Request.QueryString["recid"].ToString();
            string toNodeId = context.Request.QueryString["to"].ToString();
            string[] recordIdAry = recordIds.Split(',');


            string currNodeAction = flowManager.CurrNodeAction;
            // Node properties, the expression and user lists are resolved against the first record
            // only. The full recid list is passed to the client script and to GetNextNodes.
            string recordId = recordIdAry[0];
            string userId = context.Session["userid"].ToString();
            string flowId = flowManager.FlowID;
            string currNodeId = flowManager.CurrentNodeID;
            string funcNode = flowManager.GetNodeProperty(currNodeId, "flzd");
            string flowCondition = flowManager.GetNodeProperty(currNodeId, "flbl");
            string expression = flowManager.GetExpression(recordId);
            flowManager.GetFlowState(recordId);
            // Tick count used as a query string on the program-specific send.js so each render
            // fetches it fresh.
            string random = System.DateTime.Now.Ticks.ToString();

            string strNodesId;
            StringBuilder strHtml = new StringBuilder();

            bool isAudit = flowManager.IsNodeType4(currNodeId);

            string skipNodes = "";
            // An empty expression means no branch condition matched. An alert is written and the
            // response ended, so nothing below reaches the browser.
            if (expression == "")
            {
                strNodesId = "";
                context.Response.Write("<script>alert('没有可操作的节点，请联系管理员查看流程自动分支条件！');parent.hideDialog();</script>");
                context.Response.End();
            }
            else
            {
                strNodesId = flowManager.ExpressionNodeIDList;
            }
            // Even with an expression, an empty node list ends the response in the same way and
            // reports the record's flow state in the alert.
            if (strNodesId == "")
            {
                context.Response.Write("<script>alert('没有可操作的节点(状态:" + flowManager.GetFlowState(recordId) + ")，请联系管理员！');parent.hideDialog();</script>");
                context.Response.End();
            }

            // The send button label comes from the "senddesc" entry of the node's PARAM and falls
            // back to "发送" when absent.
            string senddesc = StringHelper.GetParamValue(flowManager.GetNodeProperty(currNodeId, "PARAM"), "senddesc");
            if (senddesc == "")
            {
                senddesc = "发送";
            }

            strHtml.Append("<html>");
            strHtml.Append("<head>");
            strHtml.Append("<meta http-equiv='Content-Type' content='text/html; charset=utf-8'>");
            strHtml.Append("<title>");
            strHtml.Append(flowManager.GetNodeProperty(currNodeId, "JDMC"));
            strHtml.Append(" - ");
            strHtml.Append(currNodeAction);
            strHtml.Append("</title>");
            strHtml.Append("<style type='text/css'>.table1 td{ border:solid 1px #D2D2D2;color:#4D4D4D; }</style>");
            strHtml.Append("<link href='../Css/Default.css' rel='stylesheet' type='text/css'>");
            strHtml.Append("<script type='text/javascript' src='scripts/common.js?201807'></script>");
            strHtml.Append("<script src='Scripts/core-min.js?201807'></script>");
            strHtml.Append("<script src='Scripts/cipher-core-min.js?201807'></script>");
            strHtml.Append("<script src='Scripts/aes-min.js?201807'></script>");
            strHtml.Append("<link rel='stylesheet' href='" + theme + "/web.css' type='text/css'>");
            strHtml.Append("</head>");
            strHtml.Append("<body style='margin:4px;' bgcolor='#ffffff'>");
            int qcount;
            // isqz is passed to the client's ok()/prok(): "1" means no check list, "2" means a
            // check list was rendered and must be answered.
            string isqz = "1";
            IList<Item> autoUsers = null;

            // A non-empty QZZD turns on the check list. QZTJ supplies the WHERE condition for
            // XT_LCJD_CheckList.
            if (flowManager.GetNodeProperty(currNodeId, "QZZD") != "")
            {
                isqz = "2";//检查项目                           
                string qztj = flowManager.GetNodeProperty(currNodeId, "QZTJ");
                if (qztj.IndexOf("<#") != -1)
                {
                    // The business row is assigned before ReplaceExpression so that "<#"
                    // placeholders in the condition are substituted from the current edit row.
                    flowManager.Instance.Tag.BusinessDataRow = flowManager.Instance.EditDataRow;
                    qztj = flowManager.Instance.Tag.ReplaceExpression(qztj, "");
                }
                DataTable dtCheckList = flowManager.SysDataManager.ExecuteTable("select ms,sfbx,id from XT_LCJD_CheckList where " + qztj);
                qcount = dtCheckList.Rows.Count;
                // When no check items match, isqz reverts to "1" and no table is emitted.
                if (qcount == 0)
                {
                    isqz = "1";
                }
                else
                {
                    string mustOrNeed = "";
                    strHtml.Append("<table class='table1' id='table1' style='BORDER-COLLAPSE: collapse'  border='0' cellspacing='0' cellpadding='4' ><tr align=center style='height:25px;background-image:url(../../UI/frame/default/line4.gif);'><td>检查项目</td><td>必须/需要</td><td>需要检查</td><td>检查结果</td><td>检查意见</td></tr>");
                    for (int qi = 0; qi < qcount; qi++)
                    {
                        // sfbx "是" marks a Must item. It is shown as fixed "needs checking" and
                        // its hidden _310 value starts empty until YES or NO is picked.
                        mustOrNeed = dtCheckList.Rows[qi]["sfbx"].ToString() == "是" ? "Must" : "Need";
                        strHtml.Append("<tr>");
                        if (mustOrNeed == "Must")
                        {
                            strHtml.Append("<td id='item_" + qi + "_1' ckid='" + dtCheckList.Rows[qi]["id"] + "'>" + dtCheckList.Rows[qi]["ms"] + "</td><td align=center id='item_" + qi + "_2'>" + mustOrNeed + "</td><td align='center'><input type='checkbox' checked disabled ></td><td id='td" + qi + "'><input type='hidden' id='item_" + qi + "_310' value=''>YES&nbsp;<input type='checkbox' name='item_" + qi + "_31' onclick='checklist_select(this," + qi + ")' value='YES'>&nbsp;&nbsp;NO&nbsp;<input value='NO' type='checkbox' name='item_" + qi + "_31' onclick='checklist_select(this," + qi + ")'></td><td><input type='input' style='width:80px;border:0px;' id='item_" + qi + "_4'></td>");
                        }
                        else
                        {
                            // A Need item has a toggle (_32), and its YES/NO span starts hidden.
                            // Its hidden _310 value starts as "NA", so an unchecked item reports
                            // not applicable.
                            strHtml.Append("<td id='item_" + qi + "_1' ckid='" + dtCheckList.Rows[qi]["id"] + "'>" + dtCheckList.Rows[qi]["ms"] + "</td><td align=center id='item_" + qi + "_2'>" + mustOrNeed + "</td><td align='center'><input type='checkbox' name='item_" + qi + "_32' onclick='checklist_select32(this," + qi + ")' value='YES'></td><td id='td" + qi + "'><input type='hidden' id='item_" + qi + "_310' value='NA'><span id='span_" + qi + "_31' style='display:none;'>YES&nbsp;<input type='checkbox' name='item_" + qi + "_31' onclick='checklist_select(this," + qi + ")' value='YES'>&nbsp;&nbsp;NO&nbsp;<input value='NO' type='checkbox' name='item_" + qi + "_31' onclick='checklist_select(this," + qi + ")'></span></td><td><input type='input' style='width:80px;border:0px;' id='item_" + qi + "_4'></td>");
                        }
                        strHtml.Append("</tr>");
                    }
                    strHtml.Append("</table>");
                    // itemsLength tells the client script how many item_N rows to read back.
                    strHtml.Append("<script type='text/javascript'>var itemsLength=" + qcount + ";</script>");
                }
            }

            // Audit nodes (IsNodeType4) get an agree/reject form instead of node and user
            // selection.
            if (isAudit)
            {
                strHtml.Append("<script type='text/javascript'>parent.setDialogTitle('审批意见 - " + flowManager.GetNodeProperty(currNodeId, "JDMC") + "');</script>");
                strHtml.Append("<table cellpadding='6'>");
                strHtml.Append("<tr><td style='font-size:16px;color:#555555;'>意见:</td><td><table><tr><td><input type='radio' name='rad_yj'></td><td style='color:green;cursor:pointer;font-size:14px;' onclick='setflowresult(0)'>同意</td><td>&nbsp;&nbsp;&nbsp;&nbsp;</td><td><input type='radio' name='rad_yj'></td><td style='font-size:14px;color:red;cursor:pointer;' onclick='setflowresult(1)'>拒绝</td></tr></table></td></tr>");
                strHtml.Append("<tr><td style='font-size:16px;color:#555555;' valign='top'>备注:</td><td><textarea id='tex_remark' style='width:450px;height:75px;overflow:auto;' class=blueborder></textarea></td></tr>");

                strHtml.Append("</table><table width='100%'><tr><td>&nbsp;</td></tr>");

                strHtml.Append("<tr><td><div style='height:80px;'>&nbsp;</div></td></tr>");
                strHtml.Append("<tr><td align='right'>");
                strHtml.Append("<input type='button' value='确定' style='width:4rem;height:2rem;' onclick='prok(" + isqz + ");'>");
                strHtml.Append(" <input id='butClose' type='button' style='width:4rem;height:2rem;' value='取消' onclick='parent.hideDialog();'> ");
                // The record ID is JavaScript-encoded, then attribute-encoded, because it lands
                // inside a quoted JS string inside an HTML attribute.
                strHtml.Append("<input style='width:4rem;height:2rem;' type='button' value='日志'  onclick=\"OpenFlowLog('" + flowId + "','" + currNodeId + "','" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(recordId)) + "');\">");
                strHtml.Append("</td></tr>");
                strHtml.Append("</table>");
            }
            else
            {
                strHtml.Append("<script type='text/javascript'>parent.setDialogTitle('请选择节点和执行人');</script>");
                strHtml.Append("<table width='100%' border='0' cellspacing='0' cellpadding='0'>");
                strHtml.Append("<tr><td style='height:4px'></td></tr></table>");
                strHtml.Append("<div id='div_nodes' style='width:100%;height:210px;overflow:auto;'>");

                string strDisplay = "";
                // When a flzd field is configured, the node rows are rendered but hidden with
                // display:none.
                if (funcNode != "")
                {
                    strDisplay = "style='display:none'";
                }
                string isHiddenUsers, checkName;
                string[] tempNodesIdAry = flowManager.ExpressionNodeIDList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int count;

                // Auto-skipping is only considered for the "发送" action and only when the first
                // candidate node's PARAM has autosend=1.
                if (currNodeAction == "发送")
                {
                    //检查自动跳转节点
                    string tempParam = flowManager.GetNodeProperty(tempNodesIdAry[0], "PARAM");
                    if (StringHelper.GetParamValue(tempParam, "autosend") == "1")
                    {
                        string lastNodeId;
                        autoUsers = GetNextNodes(flowManager, recordIds, flowId, tempNodesIdAry[0], userId, out lastNodeId, out skipNodes);
                        // When nodes were skipped, the candidate list becomes the node(s) where
                        // the walk stopped. The branch relation is then taken from the first SJJD
                        // entry of that node through FZLX. Otherwise autoUsers is cleared so users
                        // are looked up normally.
                        if (skipNodes != "")
                        {
                            tempNodesIdAry = lastNodeId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            string nextNode = tempNodesIdAry[0];
                            nextNode = flowManager.GetNodeProperty(nextNode, "SJJD");
                            nextNode = nextNode.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];

                            expressionRelation = FZLX(flowManager, nextNode);
                        }
                        else
                        {
                            autoUsers = null;
                        }
                    }
                }

                count = tempNodesIdAry.Length;
                for (int i = 0; i < count; i++)
                {
                    string nodeParam = flowManager.GetNodeProperty(tempNodesIdAry[i], "PARAM");
                    required = StringHelper.GetParamValue(nodeParam, "required");
                    // A node starts checked when there are exactly two candidates or its required
                    // flag is "1" or "2". This must be set before GetElementHtml reads it.
                    if (count == 2 || required == "2" || required == "1")
                    {
                        nodeChecked = true;
                    }
                    else
                    {
                        nodeChecked = false;
                    }


                    strHtml.Append("<table border='0' cellspacing='0' cellpadding='2'>");
                    strHtml.Append("<tr " + strDisplay + ">");

                    strHtml.Append("<td width=150 style='font-weight:bold;color:blue'>");
                    strHtml.Append(GetElementHtml(flowManager, tempNodesIdAry[i]));
                    strHtml.Append("</td>");
                    string jdlb = flowManager.GetNodeProperty(tempNodesIdAry[i], "JDLB");

                    strHtml.Append("<td><input type='checkbox' style='width:14px;height:14px;' ");
                    strHtml.Append("id='che_node" + tempNodesIdAry[i] + "_users_all' onclick='selectall(" + tempNodesIdAry[i] + ")'> 全选</td>");
                    strHtml.Append("<td width='80' align=right><input type='hidden' id='endorseType" + tempNodesIdAry[i] + "' value=''></td>");
                    strHtml.Append("</tr>");
                    strHtml.Append("</table>");

                    strHtml.Append("<table width='100%' border='0' cellspacing='0' cellpadding='2'>");
                    strHtml.Append("<tr " + strDisplay + ">");
                    strHtml.Append("<tr bgcolor=eeeeee><td height=2></td></tr>");
                    strHtml.Append("<td>");

                    IList<Item> roleOrUser = null;
                    // Users found by the auto-skip walk replace the per-node lookup for every node
                    // in the list. Otherwise FlowVer "2013" selects GetNodeUsers and any other
                    // value selects GetUsers.
                    if (autoUsers == null)
                    {
                        if (flowManager.FlowVer == "2013")
                        {
                            roleOrUser = flowManager.GetNodeUsers(currNodeAction, recordId, flowId, tempNodesIdAry[i]);
                        }
                        else
                        {
                            roleOrUser = flowManager.GetUsers(currNodeAction, recordId, flowId, tempNodesIdAry[i]);
                        }
                    }
                    else
                    {
                        roleOrUser = autoUsers;
                    }
                    isHiddenUsers = StringHelper.GetParamValue(nodeParam, "HiddenUsers");
                    // HiddenUsers "1" or "2" hides the user table with every user pre-checked.
                    // Only "1" makes the icon clickable to reveal them.
                    if (isHiddenUsers == "1" || isHiddenUsers == "2")
                    {
                        strHtml.Append("<table><tr><td><input type='checkbox' checked disabled ></td><td>工作执行人</td><td>&nbsp;&nbsp;<img src='images/users.png' style='cursor:hand' title='执行人姓名' " + (isHiddenUsers == "1" ? "onclick=\"displayUsers('" + tempNodesIdAry[i] + "');\"" : "") + " ></td></tr></table>");
                        strHtml.Append("<table id='tab" + tempNodesIdAry[i] + "' width=100% style='display:none;'>");
                        checkName = " checked ";
                    }
                    else
                    {
                        strHtml.Append("<table width=100% >");
                        // In the visible mode, a lone user is pre-checked; with several users none
                        // is.
                        if (roleOrUser.Count == 1)
                        {
                            checkName = " checked ";
                        }
                        else
                        {
                            checkName = "";
                        }
                    }

                    for (int k = 0; k < roleOrUser.Count; k++)
                    {
                        // Users are laid out four per row: k = 0 and 4 open a row, k = 3 and 7
                        // close one.
                        if (((k + 1) % 4) == 1)
                        {
                            strHtml.Append("<tr>");
                        }
                        strHtml.Append("<td width=25% >");
                        strHtml.Append("<input type='checkbox' name='che_node" + tempNodesIdAry[i] + "_users'");
                        strHtml.Append(" id='che_node" + tempNodesIdAry[i] + "_users' value='" + roleOrUser[k].Value + "'");
                        strHtml.Append(" style='width:14px;height:14px;' " + checkName + "> " + roleOrUser[k].Text + "</td>");

                        if (((k + 1) % 4) == 0)
                        {
                            strHtml.Append("</tr>");
                        }
                    }
                    strHtml.Append("</table></td>");

                    strHtml.Append("</tr><tr><td height=16></td></tr>");
                    strHtml.Append("</table>");

                }
                strHtml.Append("</div>");
                strHtml.Append("<br>");

                strHtml.Append("<table width='100%' border='0' cellspacing='1' cellpadding='0'>");
                strHtml.Append("<tr>");
                strHtml.Append("<td style='height:5px' colspan='2'></td>");
                strHtml.Append("</tr>");
                strHtml.Append("<tr>");
                // The quick-opinion links differ by action: send_agree(0) and (1) for "发送", (2)
                // and (3) for any other action.
                if (currNodeAction == "发送")
                {
                    strHtml.Append("<td>意见: <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(0);'>同意</a> <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(1);'>通过</a></td><td align='right'>");
                }
                else
                {
                    strHtml.Append("<td>意见: <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(2);'>不同意</a> <a href='javascript:void(0);'  style='color:blue;' onclick='send_agree(3);'>不通过</a></td><td align='right'>");
                }
                strHtml.Append("<input type='button' value='" + (currNodeAction == "发送" ? senddesc : currNodeAction) + "'  style='width:4rem;height:2rem;' onclick='ok(" + isqz + ");'>");
                strHtml.Append(" <input id='butClose' type='button' value='取消' style='width:4rem;height:2rem;'  onclick='parent.hideDialog();'> ");
                strHtml.Append("<input type='button' value='日志' style='width:4rem;height:2rem;' onclick=\"OpenFlowLog('" + flowId + "','" + currNodeId + "','" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(recordId)) + "');\"></td>");
                strHtml.Append("</tr>");
                strHtml.Append("</table>");


                strHtml.Append("<br>");
                strHtml.Append("<textarea id='tex_remark' style='width:100%;height:60px;overflow:auto;' class=blueborder></textarea>");
                strHtml.Append("</td>");
                strHtml.Append("</tr></table>");
            }
            strHtml.Append("<script type='text/javascript'>");
            // These globals are read by Send.js and the program's own send.js, which load after
            // this block.
            strHtml.Append("var wwwroot='" + wwwroot + "';");
            strHtml.Append("var programId='" + HttpUtility.JavaScriptStringEncode(programId) + "';");
            strHtml.Append("var expression='" + expression + "';");
            strHtml.Append("str_nodesid='" + strNodesId + "';");
            strHtml.Append("str_flzd='" + funcNode + "';");
            strHtml.Append("var sendType='" + currNodeAction + "';");
            strHtml.Append("var currNodeId='" + currNodeId + "';");
            strHtml.Append("var recordId='" + HttpUtility.JavaScriptStringEncode(recordIds) + "';");
            strHtml.Append("var toNodeId='" + HttpUtility.JavaScriptStringEncode(toNodeId) + "';var IsNodeType4='" + isAudit.ToString() + "';");
            strHtml.Append("var skipNodes='" + skipNodes + "';");
            strHtml.Append("</script>");
            strHtml.Append("<script type='text/javascript' src='Scripts/Send.js?2019002'></script>");
            strHtml.Append("<script type='text/javascript' src='" + wwwroot + "/App_Web/Programs/" + HttpUtility.UrlEncode(programId) + "/send.js?" + random + "'></script>");
            strHtml.Append("</body>");
            strHtml.Append("</html>");
            context.Response.Write(strHtml.ToString());
        }

        /// <summary>
        /// Builds the selector for one candidate node, labelled with its JDMC and carrying its XJJD
        /// as the nodes attribute. xor gives a pre-checked radio, disabled when required is "2".
        /// "and" or empty gives a checked, disabled checkbox and sets nodeChecked. Any other
        /// relation gives a checkbox checked per nodeChecked.
        /// </summary>
        public string GetElementHtml(FlowManager flowManager,string nodeId)
        {
            string nodedesc = flowManager.GetNodeProperty(nodeId, "JDMC");
            string expressionRelation = flowManager.ExpressionRelation;
            if (this.expressionRelation != null)
            {
                expressionRelation = this.expressionRelation;
            }
            string retHtml = "";
            if (expressionRelation == "xor")
            {
                retHtml = "<input type='radio' id='radNode' " + (this.required == "2" ? " disabled " : "") + " name='radionode' nodes='" + flowManager.GetNodeProperty(nodeId, "XJJD") + "' checked nodedesc='";
                retHtml = retHtml + nodedesc + "' value='" + nodeId + "' style='width:14px;height:14px;'> " + nodedesc;
            }
            else if (expressionRelation == "and" || expressionRelation == "")
            {
                retHtml = "<input type='checkbox' id='radNode' nodes='" + flowManager.GetNodeProperty(nodeId, "XJJD") + "' name='radionode' value='";
                retHtml = retHtml + nodeId + "' nodedesc='" + nodedesc + "' checked disabled style='width:14px;height:14px;'> ";
                retHtml += nodedesc;
                this.nodeChecked = true;
            }
            else
            {
                retHtml = "<input type='checkbox' " + (this.nodeChecked ? "checked" : "") + " nodes='" + flowManager.GetNodeProperty(nodeId, "XJJD") + "' " + (this.required == "2" ? " disabled " : "") + " id='radNode' name='radionode' value='";
                retHtml = retHtml + nodeId + "' nodedesc='" + nodedesc + "' style='width:14px;height:14px;'> ";
                retHtml += nodedesc;
            }
            return retHtml;

        }
        /// <summary>
        /// Maps the node's FZLX code to a relation name: "1" gives xor, "2" gives or. "0", "3" and
        /// any other value give and.
        /// </summary>
        public string FZLX(FlowManager flowManager, string nid)
        {
            string strRelation = "";
            string relation = flowManager.GetNodeProperty(nid, "FZLX");
            switch (relation)
            {
                case "0"://分支模式 AND
                    strRelation = "and";
                    break;
                case "1": //分支模式 异或
                    strRelation = "xor";
                    break;
                case "2": // or
                    strRelation = "or";
                    break;
                case "3":
                    strRelation = "and";
                    break;
                default:
                    strRelation = "and";
                    break;
            }
            return strRelation;
        }

        //获取自动跳过节点的下一个节点
        //Skipnodes 里面是整个过程中跳过的节点
        public IList<Item> GetNextNodes(FlowManager flowManager, string recordId, string flowId, string nodeId, string userId, out string lastNodeId, out string skipNodes)
        {
            string tempNodeId;
            string nextNodeId = nodeId;
            lastNodeId = "";
            skipNodes = "";
            IList<Item> roleOrUser = null;
            // Follows the chain for at most 11 steps (i = 0 to 10). The walk stops at an empty
            // result or a comma-separated branch and records it as lastNodeId.
            for (int i = 0; i <= 10; i++)
            {
                tempNodeId = flowManager.GetNextNodes(nextNodeId, recordId);
                if (tempNodeId.Contains(",") || tempNodeId == "")
                {
                    lastNodeId = tempNodeId;
                    break;
                }

                IList<Item> users = flowManager.GetNodeUsers("发送", recordId, flowId, tempNodeId);
                // The walk stops at a node unless it has exactly one user and that user is the
                // sender. Example: one user equal to userId is skipped; two users, or one other
                // user, stop the walk and return those users.
                if (users.Count == 1 && users[0].Value != userId || users.Count != 1)
                {
                    roleOrUser = users;
                    lastNodeId = tempNodeId;
                    break;
                }
                else
                {
                    skipNodes += (skipNodes == "" ? "" : ",") + tempNodeId;
                    // A skipped node is appended to the comma-joined skipNodes, and the walk
                    // continues from its XJJD.
                    nextNodeId = flowManager.GetNodeProperty(tempNodeId, "XJJD");
                }
            }
            //没有可停留的节点时不跳过
            if (lastNodeId == "")
            {
                skipNodes = "";
            }

            return roleOrUser;
        }
    }
}
