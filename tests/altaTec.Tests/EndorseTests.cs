/*
 * Drives the endorsement handler over HTTP, then checks in the database the tasks, opinions,
 * state, log and notices it leaves. Each test logs in as admin and makes a leave. It moves the
 * leave to node 2 with LeaveAtNode2, or to node 4 with Send, and then calls Endorse. Tasks
 * flattens the record's open tasks into one string, so a whole set can be compared at once. The
 * countersign test changes node 4's JDLB in shared data and restores it in finally, so other tests
 * see the usual value.
 */
using System;
using Xunit;

namespace altaTec.Tests
{
    public class EndorseTests
    {
        private static string Endorse(Site site, string menu, string record, string flowNode, string kind, string p)
        {
            // The payload p is encrypted with Site.EncryptForScript and then URL-escaped, because
            // the cipher text can hold characters that would break the query string. The text
            // before its semicolon becomes the opinion, as 请看看 shows in the first test.
            return site.Get("flow_endorse2.ashx?pid=" + menu + "&rid=" + record + "&fnid=" + flowNode + "&nt=" + kind + "&p=" + Uri.EscapeDataString(Site.EncryptForScript(p)));
        }

        private static string Tasks(string record)
        {
            // Rows are sorted by node, then receiver, before group_concat, so the output is
            // stable, such as "2:1:发送:0 2:2:加签:7". The fourth field, qtid, ties an endorsement
            // task to its XT_LCSL_HQ row.
            return Site.Text("select group_concat(jdid||':'||JSRID||':'||LX||':'||qtid, ' ') from (select * from XT_LCRW where jlid=? order by jdid, JSRID)", record);
        }

        /// <summary>
        /// A leave at node 2 (部门审批), where admin has the task.
        /// </summary>
        private static string LeaveAtNode2(Site admin)
        {
            string id = admin.NewLeave("加签", 1);
            admin.Send("10", id, "2", "1", "1");
            return id;
        }

        [Fact]
        public void AnEndorsementGivesEachUserATaskAndAPendingOpinionWithNotice()
        {
            var admin = new Site();
            admin.Login();
            string id = LeaveAtNode2(admin);
            // After the endorsement only user 2's 加签 task is left, because admin's own node-2 task
            // is gone. Its qtid equals the id of the new XT_LCSL_HQ row for user 2.
            Assert.Equal("ok", Endorse(admin, "11", id, "1.2", "1", "请看看;2,1"));
            object hq = Site.Scalar("select hqid from XT_LCSL_HQ where jlid=? and ryid=2", id);
            Assert.Equal("2:2:加签:" + hq, Tasks(id));
            object opinion = Site.Scalar("select id from XT_LCSL_SPYJ where jlid=? and spjg='提交加签' and yj='请看看'", id);
            // The pending opinion for user 2 points back through pid to the 提交加签 opinion that
            // admin submitted.
            Assert.Equal(opinion, Site.Scalar("select pid from XT_LCSL_SPYJ where jlid=? and fsrid=2 and spjg='待处理'", id));
            Assert.Equal("加签中", Site.Text("select ZTMS from XT_LCSL where jlid=?", id));
            Assert.Equal("职员", Site.Text("select JSR from XT_LCRZ where JLID=? and LX='提交加签'", id));
            Assert.Equal("1", Site.Text("select count(*) from XT_TASKS_DONE where JLID=? and JDID=2 and JSRID=1", id));
            object task = Site.Scalar("select ID from XT_LCRW where jlid=?", id);
            string messages = Site.WeChatMessages();
            Assert.Contains("\"touser\": \"clerk\", \"title\": \"请假：加签\", \"description\": \"加签(请假：加签)\", \"content\": \"加签(请假：加签)（待办编号：" + task + "）\"", messages);

            // Endorsing the same task again is refused with the already-handled message, because
            // the first call removed admin's task.
            Assert.Equal("该工作已经处理！", Endorse(admin, "11", id, "1.2", "1", "再看;2,1"));
        }

        [Fact]
        public void AForwardLeavesTheUsersOwnTask()
        {
            var admin = new Site();
            admin.Login();
            string id = LeaveAtNode2(admin);
            // Kind 2 keeps admin's own 发送 task, with qtid 0, beside the new 加签 task.
            Assert.Equal("ok", Endorse(admin, "11", id, "1.2", "2", "转给你;2,1"));
            Assert.StartsWith("2:1:发送:0 2:2:加签:", Tasks(id));
        }

        [Fact]
        public void AtACountersignNodeOnlyTheUsersOwnTaskEnds()
        {
            var admin = new Site();
            admin.Login();
            string id = admin.NewLeave("会签", 5);
            admin.Send("10", id, "4", "1,2", "1");
            // Setting JDLB to '2' makes node 4 a countersign node for this test only. The finally
            // block puts back '1'.
            Site.Scalar("update XT_LCJD set JDLB='2' where jdid=4");
            try
            {
                Assert.Equal("ok", Endorse(admin, "12", id, "1.4", "1", "请看;2,1"));
            }
            finally
            {
                Site.Scalar("update XT_LCJD set JDLB='1' where jdid=4");
            }
            // Users 1 and 2 both held node-4 tasks. Only admin's task is replaced, which leaves
            // user 2's 发送 task and the new 加签 task.
            Assert.StartsWith("4:2:发送:0 4:2:加签:", Tasks(id));
        }
    }
}
