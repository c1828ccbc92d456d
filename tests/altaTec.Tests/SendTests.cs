/*
 * Runs Send and flowauto and checks every table a step touches: open tasks in XT_LCRW, state codes
 * in XT_LCSL and BG_QJD, finished tasks, the log, opinions and check lists. As these calls use it,
 * Send takes a menu, record ids, a target node, receiver ids, an action and optional opinion
 * fields. It answers empty on success. Tests that make node 4 a countersign node restore JDLB in
 * finally, so other tests keep the usual flow.
 */
using System;
using Xunit;

namespace altaTec.Tests
{
    public class SendTests
    {
        /// <summary>
        /// The record's open tasks as node:user:kind, by node and user.
        /// </summary>
        private static string Tasks(string record)
        {
            return Site.Text("select group_concat(jdid||':'||JSRID||':'||LX, ' ') from (select * from XT_LCRW where jlid=? order by jdid, JSRID)", record);
        }

        [Fact]
        public void ASendMovesTheTaskAndTheStateOnce()
        {
            var site = new Site();
            site.Login();
            string id = site.NewLeave("三天", 3);
            Assert.Equal("", site.Send("10", id, "2", "1", "1"));
            Assert.Equal("2:1:发送", Tasks(id));
            // The state code follows the node the record now waits at. It is written to both the
            // flow instance and the leave row, so N2A here matches node 2.
            Assert.Equal("N2A", Site.Text("select ZTZ from XT_LCSL where jlid=?", id));
            Assert.Equal("N2A", Site.Text("select ZTZ from BG_QJD where id=?", id));
            Assert.Equal("1", Site.Text("select count(*) from XT_TASKS_DONE where JLID=? and JDID=1", id));
            Assert.Equal("2", Site.Text("select JDID_D from XT_LCRZ where JLID=? and LX='发送'", id));
            // Sending again finds no open task for the sender and is refused.
            Assert.Equal("该工作已经处理！", site.Send("10", id, "2", "1", "1"));
        }

        [Fact]
        public void AReturnGoesBackToTheEarlierHandler()
        {
            var clerk = new Site();
            clerk.Login("clerk");
            string id = clerk.NewLeave("五天", 5);
            // A five-day leave goes from the draft straight to node 4.
            Assert.Equal("", clerk.Send("10", id, "4", "1", "1"));
            var admin = new Site();
            admin.Login();
            // Admin holds the node-4 task and returns it to node 1 for user 2. The new task has
            // kind 退回 and the state drops back to N1A.
            Assert.Equal("", admin.Send("12", id, "1", "2", "return"));
            Assert.Equal("1:2:退回", Tasks(id));
            Assert.Equal("N1A", Site.Text("select ZTZ from XT_LCSL where jlid=?", id));
        }

        [Fact]
        public void AReturnFromAnApprovalNodeGoesToTheDrafter()
        {
            var clerk = new Site();
            clerk.Login("clerk");
            string id = clerk.NewLeave("两天", 2);
            clerk.Send("10", id, "2", "1", "1");
            var admin = new Site();
            admin.Login();
            // No receiver is given, yet the return from node 2 reaches the drafter, user 2, and
            // the log records node 1 as the target.
            Assert.Equal("", admin.Send("11", id, "1", "", "return", "拒绝"));
            Assert.Equal("1:2:退回", Tasks(id));
            Assert.Equal("1", Site.Text("select count(*) from XT_LCRZ where JLID=? and LX='退回' and JDID_D=1", id));
        }

        [Fact]
        public void AutoSendTakesTheBranchWhoseConditionHolds()
        {
            var site = new Site();
            site.Login();
            string longLeave = site.NewLeave("五天", 5);
            string shortLeave = site.NewLeave("两天", 2);
            // flowauto picks the branch without a dialog. The five-day leave goes to node 4 for
            // both users, and the two-day leave goes to node 2 for admin.
            Assert.Equal("ok", site.Get("flowauto.ashx?menu=10&record=" + longLeave));
            Assert.Equal("ok", site.Get("flowauto.ashx?menu=10&record=" + shortLeave));
            Assert.Equal("4:1:发送 4:2:发送", Tasks(longLeave));
            Assert.Equal("2:1:发送", Tasks(shortLeave));
        }

        [Fact]
        public void ACountersignNodeWaitsForItsLastHandlerAndTheEndClosesTheFlow()
        {
            var admin = new Site();
            admin.Login();
            var clerk = new Site();
            clerk.Login("clerk");
            string id = admin.NewLeave("会签", 5);
            admin.Send("10", id, "4", "1,2", "1");
            Site.Scalar("update XT_LCJD set JDLB='2' where jdid=4");
            try
            {
                // At the countersign node admin's send closes only admin's task. The record stays
                // at N4A until the clerk sends too.
                Assert.Equal("", admin.Send("12", id, "3", "", "1"));
                Assert.Equal("4:2:发送", Tasks(id));
                Assert.Equal("N4A", Site.Text("select ZTZ from XT_LCSL where jlid=?", id));
                Assert.Equal("", clerk.Send("12", id, "3", "", "1"));
            }
            finally
            {
                Site.Scalar("update XT_LCJD set JDLB='1' where jdid=4");
            }
            // The clerk's send reaches node 3 and closes the flow: no tasks remain, the leave
            // shows N3A and STATE becomes 1.
            Assert.Equal("", Tasks(id));
            Assert.Equal("N3A", Site.Text("select ZTZ from BG_QJD where id=?", id));
            Assert.Equal("1", Site.Text("select STATE from XT_LCSL where jlid=?", id));
        }

        [Fact]
        public void AnApprovalKeepsItsResultAndTheCheckListAnswers()
        {
            var site = new Site();
            site.Login();
            string id = site.NewLeave("审批", 1);
            site.Send("10", id, "2", "1", "1");
            // A check list has four semicolon-separated fields per item: item, must, result and
            // opinion. The trailing empty field gives the second item an empty opinion.
            string ck = Site.EncryptForScript("证件齐全;Must;YES;+1天;附件清楚;Need;NA;;");
            Assert.Equal("", site.Send("11", id, "3", "", "0", "同意", ck));
            Assert.Equal("同意", Site.Text("select spjg from XT_LCSL_SPYJ where jlid=? and jdid=2", id));
            object opinion = Site.Scalar("select id from XT_LCSL_SPYJ where jlid=? and jdid=2", id);
            // Each check row is linked through yjid to the opinion saved for node 2.
            Assert.Equal("证件齐全,Must,YES,+1天," + opinion, Site.Text("select 项目||','||必须||','||结果||','||意见||','||yjid from xt_lcsl_ck where jlid=? and 项目='证件齐全'", id));
            Assert.Equal("2", Site.Text("select count(*) from xt_lcsl_ck where jlid=?", id));
        }

        [Fact]
        public void OneSendMovesSeveralRecordsAndNotifiesTheReceivers()
        {
            var site = new Site();
            site.Login();
            string first = site.NewLeave("一", 1), second = site.NewLeave("二", 1);
            // Two ids joined by a comma move in one call. With m set to 1, the messages afterwards
            // hold a notice for the clerk that carries the task id.
            Assert.Equal("", site.Send("10", first + "," + second, "2", "2", "1", m: "1"));
            Assert.Equal("2:2:发送", Tasks(first));
            Assert.Equal("2:2:发送", Tasks(second));
            string messages = Site.WeChatMessages();
            object task = Site.Scalar("select ID from XT_LCRW where jlid=?", second);
            Assert.Contains("\"touser\": \"clerk\", \"title\": \"请假：二\", \"description\": \"请假流程\", \"content\": \"请假：二（待办编号：" + task + "）\"", messages);
        }
    }
}
