/*
 * Renders the send dialog from sendui.ashx for a menu and record, and checks the HTML. It checks
 * which next nodes appear, radio or check boxes, each node's users, the approval form, the return
 * dialog and skipped auto-send nodes. Tests edit the flow rows in XT_LCJD to reach a case and
 * restore them in finally, because the database is shared. The last test deletes and rebuilds flow
 * 2's nodes on each run.
 */
using System;
using Xunit;

namespace altaTec.Tests
{
    public class SendUITests
    {
        private static string Dialog(Site site, string menu, string record, string action = "")
        {
            // The to parameter is always sent empty. An action is added only when one is given.
            return site.Get("sendui.ashx?proid=" + menu + "&recid=" + record + "&to=" + (action == "" ? "" : "&action=" + action));
        }

        [Fact]
        public void ThePcDialogListsTheNodeWhoseConditionHoldsWithItsUsers()
        {
            var site = new Site();
            site.Login();
            // A five-day leave meets node 4's condition, so node 4 is checked and lists both
            // users, and node 2 is not offered.
            string html = Dialog(site, "10", site.NewLeave("五天", 5));
            Assert.Contains("<input type='radio' id='radNode'  name='radionode' nodes='3' checked nodedesc='领导审批' value='4'", html);
            Assert.Contains("name='che_node4_users' id='che_node4_users' value='1' style='width:14px;height:14px;' > 管理员", html);
            Assert.Contains("name='che_node4_users' id='che_node4_users' value='2' style='width:14px;height:14px;' > 职员", html);
            Assert.DoesNotContain("value='2' style='width:14px;height:14px;'> 部门审批", html);
            Assert.Contains("onclick='ok(1);'", html);
        }

        [Fact]
        public void ABranchConditionOnAnEmptyFieldDoesNotHold()
        {
            var site = new Site();
            site.Login();
            // With the field empty no branch condition holds, so the dialog returns only a script
            // that alerts and hides itself.
            Assert.Equal("<script>alert('没有可操作的节点，请联系管理员查看流程自动分支条件！');parent.hideDialog();</script>", Dialog(site, "10", site.NewLeave("空", "")));
        }

        [Fact]
        public void TheMobileDialogRendersForAMobileSession()
        {
            var site = new Site();
            site.Login();
            var phone = new Site("Mozilla/5.0 (iPhone)");
            phone.Login(from: "mobile");
            string html = Dialog(phone, "10", site.NewLeave("手机", 2));
            Assert.Contains("nodedesc='部门审批' value='2'", html);
            Assert.Contains("onclick='ok(1);'>发送</div>", html);
            // The mobile page follows the mobile session, even though the record was made in a PC
            // session.
            Assert.Contains("Scripts/Send.js?15010721", html);
        }

        [Fact]
        public void AndOrBranchesRenderCheckBoxes()
        {
            var site = new Site();
            site.Login();
            string id = site.NewLeave("关系", 2);
            try
            {
                // Node 1's FZLX sets how its branches render: '0' gives checked, disabled check
                // boxes, '2' gives plain check boxes, and '1', restored below, gives the usual
                // radio button.
                Site.Scalar("update XT_LCJD set FZLX='0' where lcid=1 and jdid=1");
                Assert.Contains("<input type='checkbox' id='radNode' nodes='3' name='radionode' value='2' nodedesc='部门审批' checked disabled", Dialog(site, "10", id));
                Site.Scalar("update XT_LCJD set FZLX='2' where lcid=1 and jdid=1");
                Assert.Contains("<input type='checkbox'  nodes='3'  id='radNode' name='radionode' value='2'", Dialog(site, "10", id));
            }
            finally
            {
                Site.Scalar("update XT_LCJD set FZLX='1' where lcid=1 and jdid=1");
            }
        }

        [Fact]
        public void AnApprovalNodeShowsTheApprovalFormAndItsCheckList()
        {
            var site = new Site();
            site.Login();
            string id = site.NewLeave("审批", 1);
            site.Send("10", id, "2", "1", "1");
            // The insert or ignore lets reruns reuse check list item 1. QZZD and QZTJ are cleared
            // again after the dialog is fetched.
            Site.Scalar("insert or ignore into XT_LCJD_CheckList (id,lcid,jdid,ms,sfbx) values (1,1,2,'证件齐全','是')");
            Site.Scalar("update XT_LCJD set QZZD='1',QZTJ='lcid=1 and jdid=2' where lcid=1 and jdid=2");
            string html;
            try
            {
                html = Dialog(site, "11", id);
            }
            finally
            {
                Site.Scalar("update XT_LCJD set QZZD='',QZTJ='' where lcid=1 and jdid=2");
            }
            Assert.Contains("onclick='setflowresult(0)'>同意</td>", html);
            Assert.Contains("onclick='prok(2);'", html);
            Assert.Contains("<td id='item_0_1' ckid='1'>证件齐全</td><td align=center id='item_0_2'>Must</td>", html);
            Assert.Contains("var itemsLength=1;", html);

            // the request's values stay text in the page and its script
            html = site.Get("sendui.ashx?proid=11&recid=" + Uri.EscapeDataString("O'Neil") + "&to=");
            Assert.Contains("onclick=\"OpenFlowLog('1','2','O\\u0027Neil');\"", html);
            Assert.Contains("var recordId='O\\u0027Neil';", html);
        }

        [Fact]
        public void AReturnDialogOffersTheNodesPassedAndTheirHandlers()
        {
            var clerk = new Site();
            clerk.Login("clerk");
            string id = clerk.NewLeave("退回", 5);
            clerk.Send("10", id, "4", "1", "1");
            var admin = new Site();
            admin.Login();
            string html = Dialog(admin, "12", id, "return");
            Assert.Contains("<title>领导审批 - 退回</title>", html);
            // The return dialog offers node 1, the passed draft node, with its handler user 2
            // checked.
            Assert.Contains("name='radionode' nodes='2,4' checked nodedesc='起草' value='1'", html);
            Assert.Contains("name='che_node1_users' id='che_node1_users' value='2' style='width:14px;height:14px;'  checked > 职员", html);
        }

        [Fact]
        public void AnAutoSendNodeHandledBySenderIsSkipped()
        {
            // Flow 2 is built as draft, then auto-send node 2 handled by user 1, then review node
            // 3 by user 2, then the end. Its nodes are deleted first, so every run starts alike.
            Site.Scalar("insert or ignore into XT_LC (lcid,lcmc,ver,ms) values (2,'自动流程','2016','<#bt#>')");
            Site.Scalar("insert or ignore into COM_XTCDB (ID,cdmc,cxid,lcid,jdid) values (20,'自动',100,2,1)");
            Site.Scalar("delete from XT_LCJD where lcid=2");
            Site.Scalar("insert into XT_LCJD (lcid,jdid,JDMC,XJJD,SJJD,FZLX,CLR,PARAM) values (2,1,'起草','2','','1','',''),(2,2,'自动','3','1','1','1','autosend=1'),(2,3,'复核','4','2','1','2',''),(2,4,'结束','','3','1','','')");
            var site = new Site();
            site.Login();
            string html = Dialog(site, "20", site.NewLeave("自动", 1));
            // Admin is user 1 and handles node 2, so node 2 is skipped: the dialog offers node 3
            // with user 2 and lists 2 in skipNodes.
            Assert.Contains("nodedesc='复核' value='3'", html);
            Assert.Contains("value='2' style='width:14px;height:14px;'  checked > 职员", html);
            Assert.Contains("var skipNodes='2';", html);

            // handled by another user, the auto-send node stays: each listed node shows its own users
            Site.Scalar("update XT_LCJD set XJJD='2,3' where lcid=2 and jdid=1");
            Site.Scalar("update XT_LCJD set CLR='2' where lcid=2 and jdid=2");
            Site.Scalar("update XT_LCJD set CLR='1' where lcid=2 and jdid=3");
            // Node 1 now leads to nodes 2 and 3, and node 2 belongs to user 2, so nothing is
            // skipped.
            html = Dialog(site, "20", site.NewLeave("自动", 1));
            Assert.Contains("id='che_node2_users' value='2'", html);
            Assert.Contains("id='che_node3_users' value='1'", html);
            Assert.Contains("var skipNodes='';", html);
        }
    }
}
