/*
 * Builds the mobile send dialog as one HTML string and writes it to the response. Render first
 * checks that the branch expression and the target node list are non-empty; if either is empty, it
 * ends the response with an alert. It then may add a checklist table. Next comes either an
 * agree/reject form for node type 4 or a list of target nodes with their candidate receivers. Last
 * come script globals and Send.js, which read the element ids and values made here. GetElementHtml
 * builds each node's selector and shares the nodeChecked and required fields with Render's loop,
 * so those fields must be set before each call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Data;

using altaTec;
using altaTec.Data;
using altaTec.WebManager;
using altaTec.Utility;

namespace altaTec.WebManager
{
    public class MoblieSendUIPage
    {      
        /// <summary>
        /// Render sets this for each target node before it calls GetElementHtml. GetElementHtml
        /// reads it as the default checked state of a checkbox node and forces it to true for "and"
        /// relations.
        /// </summary>
        private bool nodeChecked;
        /// <summary>
        /// Holds the target node's "required" PARAM value. "2" renders its selector disabled, and
        /// "1" or "2" pre-checks it.
        /// </summary>
        private string required;

        public MoblieSendUIPage()
        {
        }

        /// <summary>
        /// 发送界面
        /// </summary>
        /// <param name="context">HttpContext上下文</param>
        /// <param name="flowManager">流程管理器</param>
        /// <param name="menuId">菜单编号</param>
        /// <param name="recordId">记录编号</param>
        public void Render(HttpContext context, FlowManager flowManager, string menuId, string recordId)
        {
            // A site-root application reports "/". It is blanked so that the client-side wwwroot
            // prefix is empty rather than a lone slash.
            string wwwroot=context.Request.ApplicationPath;
            if (wwwroot == "/") {
                wwwroot = "";
            }

            // recordId may list several ids separated by commas. The expression and flow state are
            // read from the first id only, while the full string goes to the user lookups and the
            // page script.
            string[] recordIdList = recordId.Split(',');
            string status = flowManager.CurrNodeAction;  //发送,退回,修改
            string flowId = flowManager.FlowID;
            string currNodeId = flowManager.CurrentNodeID;
            string flzd = flowManager.GetNodeProperty(currNodeId, "flzd");
            string flbl = flowManager.GetNodeProperty(currNodeId, "flbl");
            string str_expression = flowManager.GetExpression(recordIdList[0]);  //分支表达式
            string flowState = flowManager.GetFlowState(recordIdList[0]);   //流程状态
            string str_nodesid;   //等待转移的节点编号
            StringBuilder sb = new StringBuilder();
            bool isNodeType4 = flowManager.IsNodeType4(currNodeId);
            // Response.End stops the request by throwing, so nothing after it runs when the
            // expression is empty. The second check below is reached only when the expression is
            // non-empty but the node list is empty.
            if (str_expression =="")   //如果连条件也不满足，所有的都不确定，转最初状态
            {
                str_nodesid ="";
                context.Response.Write("<script>alert('没有可操作的节点，请联系管理员查看流程自动分支条件！');parent.hideDialog();</script>");
                context.Response.End();
            }
            else
            {
                str_nodesid = flowManager.ExpressionNodeIDList;
            }

            if (str_nodesid == "")
            {
                context.Response.Write("<script>alert('没有可操作的节点(状态:" + flowManager.GetFlowState(recordIdList[0]) + ")，请联系管理员！');parent.hideDialog();</script>");
                context.Response.End();
            }
                int nodesCount;

                sb.Append("<html>");
                sb.Append("<head>");
                sb.Append("<meta http-equiv='Content-Type' content='text/html; charset=utf-8'>");
                sb.Append("<title>");
                sb.Append(flowManager.GetNodeProperty(currNodeId, "JDMC"));
                sb.Append(" - ");
                sb.Append(status);
                sb.Append("</title>");
                sb.Append("<style type='text/css'>.table1 td{ border:solid 1px #D2D2D2;color:#4D4D4D; }</style>");
                sb.Append("<link href='../Css/Default.css' rel='stylesheet' type='text/css'>");
                sb.Append("<script type='text/javascript' src='scripts/common.js?201807'></script>");
                sb.Append("<script src='Scripts/core-min.js?201807'></script>");
                sb.Append("<script src='Scripts/cipher-core-min.js?201807'></script>");
                sb.Append("<script src='Scripts/aes-min.js?201807'></script>");
                sb.Append("<link rel='stylesheet' href='web.css' type='text/css'>");
                sb.Append("</head>");
                sb.Append("<body style='margin:0px;' bgcolor='#ffffff'><div style='width:100%;height:auto;'>");

                // This value is passed to the client ok/prok handlers. It is "1" by default and
                // "2" only when QZZD is set and the checklist query returns rows.
                string remark2CodeAttr = "1";
                if (flowManager.GetNodeProperty(currNodeId, "QZZD") != "") {
                    //流程发送备注保存为JSON格式（如果考虑到兼容性，要在流程发送配置里增加一个配置项目）
                    remark2CodeAttr = "2";                   
                    string checktermTxt = flowManager.GetNodeProperty(currNodeId, "QZTJ");
                    // QZTJ may hold <# placeholders. They are resolved against the record being
                    // edited: its row is handed to the tag object before ReplaceExpression runs.
                    if (checktermTxt.IndexOf("<#") != -1)
                    {
                        flowManager.Instance.Tag.BusinessDataRow = flowManager.Instance.EditDataRow;
                        checktermTxt = flowManager.Instance.Tag.ReplaceExpression(checktermTxt, "");
                    }

                    // After substitution, QZTJ serves as the whole WHERE clause on
                    // XT_LCJD_CheckList. The columns ms, sfbx and id give the item text, the must
                    // flag and the item id.
                    DataTable dataTable = flowManager.SysDataManager.ExecuteTable("select ms,sfbx,id from XT_LCJD_CheckList where " + checktermTxt);
                    int itemsCount = dataTable.Rows.Count;
                    if (itemsCount == 0)   //如果没有查到相对应的检查项目,还是按之前的走
                    {
                        remark2CodeAttr = "1";
                    }
                    else {
                        sb.Append("<table class='table1' id='table1' style='BORDER-COLLAPSE: collapse'  border='0' cellspacing='0' cellpadding='4' >");
                        sb.Append("<tr align=center style='height:25px;background-image:url(../../UI/frame/default/line4.gif);'>");
                        sb.Append("<td>检查项目</td>");
                        sb.Append("<td>必须/需要</td>");
                        sb.Append("<td>需要检查</td>");
                        sb.Append("<td>检查结果</td>");
                        sb.Append("<td>检查意见</td>");
                        sb.Append("</tr>");
                        string attr = "";
                        for (int i = 0; i < itemsCount; i++) {
                            // Only an sfbx value of exactly "是" marks an item as Must. Any other
                            // value, including an empty one, gives Need.
                            attr = dataTable.Rows[i]["sfbx"].ToString() == "是" ? "Must" : "Need";
                            sb.Append("<tr>");
                            //必须
                            if (attr == "Must")
                            {
                                sb.Append("<td id='item_" + i + "_1' ckid='" + dataTable.Rows[i]["id"].ToString() + "'>"
                                + dataTable.Rows[i]["ms"].ToString() + "</td><td align=center id='item_" + i + "_2'>"
                                + attr + "</td><td align='center'><input type='checkbox' checked disabled ></td><td id='td" + i
                                + "'><input type='hidden' id='item_" + i + "_310' value=''>YES&nbsp;<input type='checkbox' name='item_"
                                + i + "_31' onclick='checklist_select(this," + i + ")' value='YES'>&nbsp;&nbsp;NO&nbsp;<input value='NO' type='checkbox' "
                                + "name='item_" + i + "_31' onclick='checklist_select(this," + i + ")'></td><td>"
                                + "<input type='input' style='width:80px;border:0px;' id='item_" + i + "_4'></td>");
                            }
                            else {
                                // Need rows start with the YES/NO pair inside a hidden span and
                                // the hidden item_i_310 set to NA. The item_i_32 checkbox calls
                                // checklist_select32 with the row index.
                                sb.Append("<td id='item_" + i + "_1' ckid='" + dataTable.Rows[i]["id"].ToString() + "'>"
                                + dataTable.Rows[i]["ms"].ToString() + "</td><td align=center id='item_" + i + "_2'>"
                                + attr + "</td><td align='center'><input type='checkbox' name='item_" + i + "_32' onclick='checklist_select32(this," + i + ")'"
                                + " value='YES'></td><td id='td" + i
                                + "'><input type='hidden' id='item_" + i + "_310' value='NA'>"
                                + "<span id='span_" + i + "_31' style='display:none;'>"
                                + "YES&nbsp;<input type='checkbox' name='item_" + i + "_31' onclick='checklist_select(this," + i + ")' value='YES'>"
                                + "&nbsp;&nbsp;NO&nbsp;<input value='NO' type='checkbox' name='item_" + i + "_31' onclick='checklist_select(this," + i + ")'>"
                                + "</span>"
                                + "</td><td><input type='input' style='width:80px;border:0px;' id='item_" + i + "_4'></td>");
                            }
                            sb.Append("</tr>");
                        }                        
                        sb.Append("</table>");

                        // itemsLength tells the client script how many item rows exist, numbered 0
                        // to itemsLength-1.
                        sb.Append("<script type='text/javascript'>var itemsLength=" + itemsCount.ToString() + ";</script>"); 
                    }
                }

                // Node type 4 gets only an agree/reject choice and a remark box. No target nodes
                // or receivers are listed for it.
                if (isNodeType4)
                {
                    sb.Append("<table cellpadding='6'>");
                    sb.Append("<tr><td style='font-size:16px;color:#555555;'>意见:</td><td><table><tr><td><input type='radio' name='rad_yj'></td><td style='color:green;cursor:pointer;font-size:14px;' onclick='setflowresult(0)'>同意</td><td>&nbsp;&nbsp;&nbsp;&nbsp;</td><td><input type='radio' name='rad_yj'></td><td style='font-size:14px;color:red;cursor:pointer;' onclick='setflowresult(1)'>拒绝</td></tr></table></td></tr>");
                    sb.Append("<tr><td style='font-size:16px;color:#555555;' valign='top'>备注:</td><td><textarea id='tex_remark' style='width:450px;height:75px;overflow:auto;' class=blueborder></textarea></td></tr>");
                    sb.Append("</table>");
                 
                    sb.Append("<table width='100%'><tr><td>&nbsp;</td></tr>");
                    sb.Append("<tr><td><div style='height:80px;'>&nbsp;</div></td></tr>");
                    sb.Append("<tr><td align='right'>&nbsp;</td></tr>");
                    sb.Append("</table>");
                }
                else
                {
                    sb.Append("<table width='100%' border='0' cellspacing='0' cellpadding='0'>");
                    sb.Append("<tr><td style='height:4px'></td></tr></table>");
                    sb.Append("<div style='width:100%;height:210px;overflow:auto;'>");

                    //如果流程配置了发送后取当前节点的责任人，则第一个环节，即发起人，
                    string strDisplay = "";
                    // A non-empty flzd hides each node's header and user rows through strDisplay,
                    // but the inputs are still rendered.
                    if (flzd != ""){
                        strDisplay = "style='display:none'";
                    }

                    // The node list is split again here with empty entries dropped, so "5,,8,"
                    // yields the two nodes 5 and 8.
                    string[] nodeIdArray = flowManager.ExpressionNodeIDList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    nodesCount = nodeIdArray.Length;

                    for (int i = 0; i < nodesCount; i++)
                    {
                        string param = flowManager.GetNodeProperty(nodeIdArray[i], "PARAM");
                        required=StringHelper.GetParamValue(param,"required");

                        // A node starts checked when there are exactly two target nodes or its
                        // required value is "1" or "2". For example, three nodes with no required
                        // value leave it unchecked. Both fields must be set before GetElementHtml
                        // runs.
                        if (nodesCount == 2 || required=="2" || required == "1")
                        {
                            nodeChecked = true;
                        }
                        else
                        {
                            nodeChecked = false;
                        }

                        string elementHtml = GetElementHtml(flowManager,nodeIdArray[i]);

                        sb.Append("<table border='0' cellspacing='0' cellpadding='2'>");
                        sb.Append("<tr " + strDisplay + ">");
                        sb.Append("<td width=150 style='font-weight:bold;color:blue'>");
                        sb.Append(elementHtml);
                        sb.Append("</td>");
                        string nodeType = flowManager.GetNodeProperty(nodeIdArray[i], "JDLB");

                        sb.Append("<td><input type='checkbox' style='width:14px;height:14px;' ");
                        // Element ids embed the node id: node 8 gives che_node8_users_all and
                        // che_node8_users. This ties the select-all box to that node's receiver
                        // checkboxes.
                        sb.Append("id='che_node" + nodeIdArray[i] + "_users_all' onclick='selectall(" + nodeIdArray[i] + ")'> 全选</td>");
                        sb.Append("<td width='80' align=right><input type='hidden' id='endorseType" + nodeIdArray[i] + "' value=''></td>");
                        sb.Append("</tr>");
                        sb.Append("</table>");
                        sb.Append("<table width='100%' border='0' cellspacing='0' cellpadding='2'>");
                        sb.Append("<tr " + strDisplay + ">");
                        sb.Append("<tr bgcolor=eeeeee><td height=2></td></tr>");
                        sb.Append("<td>");
                        IList<Item> list;
                        // A FlowVer of "2013" uses GetNodeUsers, and any other value uses
                        // GetUsers. Both receive the full comma-separated recordId.
                        if (flowManager.FlowVer == "2013")
                        {
                            list = flowManager.GetNodeUsers(status, recordId, flowId, nodeIdArray[i]);
                        }
                        else
                        {
                            list = flowManager.GetUsers(status, recordId, flowId, nodeIdArray[i]);
                        }

                        string checkType;
                        // With HiddenUsers=1, the receivers sit in a hidden table, all
                        // pre-checked, and are shown only through the users icon. Otherwise a
                        // single receiver is pre-checked, and several are left for the user to
                        // pick.
                        if (StringHelper.GetParamValue(param, "HiddenUsers") == "1")
                        {
                            sb.Append("<table><tr><td><input type='checkbox' checked disabled ></td><td>工作执行人</td><td>&nbsp;&nbsp;<img src='images/users.png' style='cursor:hand' title='执行人姓名' onclick=\"displayUsers('" + nodeIdArray[i] + "');\"></td></tr></table>");
                            sb.Append("<table id='tab" + nodeIdArray[i] + "' width=100% style='display:none;'>");
                            checkType = " checked ";
                        }
                        else
                        {
                            sb.Append("<table width=100% >");
                            if (list.Count == 1)
                            {
                                checkType = " checked ";
                            }
                            else
                            {
                                checkType = "";
                            }
                        }
                        
                        for (int j = 0; j < list.Count; j++)
                        {
                            // Lays receivers out four to a row: a row opens at j = 0, 4, 8 … and
                            // closes at j = 3, 7, 11 …
                            if ((j + 1) % 4 == 1)
                            {
                                sb.Append("<tr>");
                            }
                            sb.Append("<td width=25% >");

                            // All receiver checkboxes of one node share the same name and id, so
                            // they form one group under that name.
                            sb.Append("<input type='checkbox' name='che_node" + nodeIdArray[i] + "_users'");
                            sb.Append(" id='che_node" + nodeIdArray[i] + "_users' value='" + list[j].Value + "'");
                            sb.Append(" style='width:14px;height:14px;' " + checkType + "> " + list[j].Text + "</td>");
                            if ((j + 1) % 4 == 0)
                            {
                                sb.Append("</tr>");
                            }
                        }
                        sb.Append("</table></td>");
                        sb.Append("</tr><tr><td height=16></td></tr>");
                        sb.Append("</table>");
                    }

                    sb.Append("</div>");
                    sb.Append("<br>");
                    sb.Append("<table width='100%' border='0' cellspacing='1' cellpadding='0'>");
                    sb.Append("<tr>");
                    sb.Append("<td style='height:5px' colspan='2'></td>");
                    sb.Append("</tr>");
                    sb.Append("<tr>");
                    // The quick-remark links pass 0 or 1 to send_agree when the action is "发送",
                    // and 2 or 3 for any other action.
                    if (status == "发送"){
                        sb.Append("<td>意见: <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(0);'>同意</a> <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(1);'>通过</a></td><td align='right'>");
                    }else{
                        sb.Append("<td>意见: <a href='javascript:void(0);' style='color:blue;' onclick='send_agree(2);'>不同意</a> <a href='javascript:void(0);'  style='color:blue;' onclick='send_agree(3);'>不通过</a></td><td align='right'>");
                    }
                    sb.Append("</td>");
                    sb.Append("</tr>");
                    sb.Append("</table>");
                    sb.Append("<br>");
                    sb.Append("<textarea id='tex_remark' style='width:100%;height:60px;overflow:auto;' class=blueborder></textarea>");
                    sb.Append("</td>");
                    sb.Append("</tr></table>");
                
                }
                
                sb.Append("<div style='position:fixed; bottom:0; background:#aaaaaa; width:100%;height:auto;'>");
                if (isNodeType4) {
                    // recordId is first JavaScript-string-encoded and then attribute-encoded
                    // because it sits in a quoted script argument inside an HTML attribute.
                    sb.Append("<input type='button' value='确定' onclick='prok(" + remark2CodeAttr + ");'> <input id='butClose' type='button' value='取消'class=butn2 onclick='parent.hideDialog();'> <input type='button' value='日志'  onclick=\"OpenFlowLog('" + flowId + "','" + currNodeId + "','" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(recordId)) + "');\">");
                
                }else{
                    // The button's label is the current action itself, and the button calls ok
                    // with remark2CodeAttr.
                    sb.Append("<div style='width:50%;float:left;color:#268ED5;background-color:#ECEDEF;' onclick='ok(" + remark2CodeAttr + ");'>"+status+"</div>");
                    sb.Append("<div style='width:50%;float:left;color:#268ED5;background-color:#ECEDEF;' onclick='parent.hideDialog();'>取消</div>");
                }

                sb.Append("</div></div></body>");
                sb.Append("</html>");
                // These globals are written after the markup and before Send.js is loaded, so they
                // are already defined when that script runs. str_nodesid and str_flzd are assigned
                // without var, which makes them implicit globals.
                sb.Append("<script type='text/javascript'>");                
                sb.Append("var wwwroot='"+wwwroot+"';");
                sb.Append("var programId='" + HttpUtility.JavaScriptStringEncode(menuId) + "';");
                sb.Append("var expression='" + str_expression + "';");
                sb.Append("str_nodesid='" + str_nodesid + "';");
                sb.Append("str_flzd='" + flzd + "';");
                sb.Append("var sendType='" + status + "';");
                sb.Append("var currNodeId='" + currNodeId + "';");
                sb.Append("var recordId='" + HttpUtility.JavaScriptStringEncode(recordId) + "';");
                // isNodeType4 is a bool, so the script receives the text "True" or "False".
                sb.Append("var toNodeId='';var IsNodeType4='" + isNodeType4 + "';");
               
                 
                sb.Append("</script>");
                sb.Append("<script type='text/javascript' src='Scripts/Send.js?15010721'></script>");
                context.Response.Write(sb.ToString());
        }

        /// <summary>
        /// Builds the selector for one target node according to ExpressionRelation. "xor" gives a
        /// radio in the shared radionode group. "and" or an empty value gives a checked, disabled
        /// checkbox. Any other value gives a checkbox whose checked and disabled states come from
        /// nodeChecked and required. Each selector carries the node id as value, JDMC as nodedesc
        /// and XJJD in a nodes attribute.
        /// </summary>
        public string GetElementHtml(FlowManager flowManager,string nodeId)
        {
            string nodeDesc= flowManager.GetNodeProperty(nodeId, "JDMC");
            string expressRelation = flowManager.ExpressionRelation;
            string html=string.Empty ;
            if (expressRelation == "xor") {
                // Every xor radio is written checked. Because they share one name, the browser
                // keeps only the last one selected.
                html = "<input type='radio' id='radNode' " + (required=="2"?" disabled ":"") +" name='radionode' nodes='"+flowManager.GetNodeProperty(nodeId, "XJJD")+"' checked nodedesc='";
                html = html + nodeDesc + "' value='" + nodeId + "' style='width:14px;height:14px;'> " + nodeDesc;
            } else if (expressRelation == "and" || expressRelation == ""){
                html = "<input type='checkbox' id='radNode' nodes='" + flowManager.GetNodeProperty(nodeId, "XJJD") + "' name='radionode' value='";
                html = html + nodeId + "' nodedesc='" + nodeDesc + "' checked disabled style='width:14px;height:14px;'> ";
                html += nodeDesc;
                // Setting nodeChecked here leaves it true until Render's loop assigns it again for
                // the next node.
                nodeChecked = true;
            } else {
                html = "<input type='checkbox' " + (nodeChecked ? "checked" : "") + " nodes='" + flowManager.GetNodeProperty(nodeId, "XJJD") + "' "+ (required=="2"?" disabled ":"") +"  id='radNode' name='radionode' value='";
                html = html + nodeId + "' nodedesc='" + nodeDesc + "' style='width:14px;height:14px;'> ";
                html += nodeDesc;
            }
            return html;

        }
    }
}
