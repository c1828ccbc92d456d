/*
 * Drives the leave form of menu 10 end to end. Each test logs a Site in, posts to the save,
 * flow-start or login handlers, and checks the resulting rows with Site.Scalar, Site.Text and
 * Count. All tests share one database. Some change XT_ZDQX, XT_CX_KJ or the json of XT_CX row 100
 * and restore them in finally blocks, so counts such as the single key-error log assume that no
 * earlier run left matching rows.
 */
using System;
using Xunit;

namespace altaTec.Tests
{
    public class EditPageTests
    {
        /// <summary>
        /// The leave form of menu 10 as the pc page sends it, with its detail rows.
        /// </summary>
        private static string Document(string recordId, string tempId, string flow, string title, string days, string rows, string files = null)
        {
            // The detail filter names the parent by tempId when there is no recordId yet, so a new
            // record's rows point at the id the save is expected to keep.
            string filter = Site.Encrypt("zbid=" + (recordId == "" ? tempId : recordId), Site.Setting("EncryptKey"));
            return "<root><p10 mid=\"\" flow=\"" + flow + "\" originalpk=\"" + recordId + "\" temppk=\"" + tempId + "\"><id>" + recordId + "</id>"
                + "<e1001>" + title + "</e1001><e1002>" + days + "</e1002><e1003>事假,病假$2</e1003><e1004>" + (files ?? "/app_files/2026/report.pdf.md5" + tempId + recordId) + "</e1004></p10>"
                + "<p101 c=\"" + filter + "\">" + rows + "</p101></root>";
        }

        private static object Count(string table, string where, params object[] values)
        {
            // Table and condition are pasted into the SQL and only the values go as parameters;
            // the count comes back as a long.
            return Site.Scalar("select count(*) from " + table + " where " + where, values);
        }

        [Fact]
        public void PcSaveInsertsTheRecordItsRowsValuesAndAttachmentThenUpdatesIt()
        {
            var site = new Site();
            site.Login();
            string id = Site.NewId();
            string rows = "<r id=\"\"><rq>2026-12-01</rq><sm>一</sm></r><r id=\"\"><rq>2026-12-02</rq><sm>二</sm></r>";
            Assert.Equal(id, site.SavePc(Document("", id, "", "请假三天", "3", rows)));
            Assert.Equal("请假三天", Site.Scalar("select bt from BG_QJD where id=?", id));
            Assert.Equal(1L, Site.Scalar("select sysuserid from BG_QJD where id=?", id));
            Assert.Equal(2L, Count("BG_QJD_MX", "zbid=?", id));
            Assert.Equal(1L, Count("xt_objectsvalues", "rid=? and oid='病假' and val='2'", id));
            Assert.Equal("report.pdf", Site.Scalar("select file_name from XT_FILE_LOG where file_md5=?", "md5" + id));

            object kept = Site.Scalar("select id from BG_QJD_MX where zbid=? and sm='一'", id);
            // The kept row is sent with a changed sm, row 二 is left out and row 三 is new, with an
            // empty id; the asserts expect the update, the deletion and the insert.
            rows = "<r id=\"" + kept + "\"><rq>2026-12-01</rq><sm>改</sm></r><r id=\"\"><rq>2026-12-03</rq><sm>三</sm></r>";
            // An entry already in md5:name form is kept as is, while a new path ending in .md5Xb
            // becomes md5Xb:more.pdf, giving the fj value checked below.
            string files = "md5" + id + ":report.pdf|/app_files/2026/more.pdf.md5" + id + "b";
            Assert.Equal(id, site.SavePc(Document(id, "", "", "请假两天", "2", rows, files)));
            Assert.Equal("2", Site.Text("select qjts from BG_QJD where id=?", id));
            Assert.Equal("md5" + id + ":report.pdf|md5" + id + "b:more.pdf", Site.Scalar("select fj from BG_QJD where id=?", id));
            Assert.Equal("改", Site.Scalar("select sm from BG_QJD_MX where id=?", kept));
            Assert.Equal(0L, Count("BG_QJD_MX", "zbid=? and sm='二'", id));
            Assert.Equal(1L, Count("BG_QJD_MX", "zbid=? and sm='三'", id));
        }

        [Fact]
        public void MobileSaveInsertsAndUpdatesAnsweringItsJson()
        {
            // The mobile client posts the record as JSON in d and the save parameters in p, and
            // save.ashx answers in JSON.
            var phone = new Site("Mozilla/5.0 (iPhone)");
            phone.Login(from: "mobile");
            string id = Site.NewId();
            string answer = phone.Post("save.ashx",
                "d", "{\"p10\":[{\"id\":\"" + id + "\",\"state\":\"1\",\"e1001\":\"手机请假\",\"e1002\":\"1\",\"e1003\":\"年假\",\"e1004\":\"\"}]}",
                "p", "{\"progId\":\"10\",\"recordId\":\"\",\"tempId\":\"" + id + "\",\"nodeId\":\"\",\"detail\":\"false\",\"fkField\":\"\",\"fkValue\":\"\"}");
            Assert.Contains("\"success\":true", answer);
            Assert.Contains("\"recordId\":\"" + id + "\",\"action\":\"insert\"", answer);
            Assert.Equal(1L, Site.Scalar("select sysuserid from BG_QJD where id=?", id));

            answer = phone.Post("save.ashx",
                "d", "{\"p10\":[{\"id\":\"" + id + "\",\"state\":\"2\",\"e1001\":\"手机改\",\"e1002\":\"2\",\"e1003\":\"年假\",\"e1004\":\"\"}]}",
                "p", "{\"progId\":\"10\",\"recordId\":\"" + id + "\",\"tempId\":\"\",\"nodeId\":\"\",\"detail\":\"false\",\"fkField\":\"\",\"fkValue\":\"\"}");
            Assert.Contains("\"action\":\"update\"", answer);
            Assert.Equal("手机改", Site.Scalar("select bt from BG_QJD where id=?", id));

            // A record with only id and state, and parameters missing most fields, must fail with
            // an errId and log a row with funCode 9001.
            answer = phone.Post("save.ashx", "d", "{\"p10\":[{\"id\":\"1\",\"state\":\"1\"}]}", "p", "{\"progId\":\"10\",\"recordId\":\"\",\"tempId\":\"1\"}");
            Assert.StartsWith("{\"success\":false,\"errId\":", answer);
            Assert.Equal("9001", Site.Text("select funCode from XT_ERRORLOG order by optTime desc limit 1"));
        }

        [Fact]
        public void AFlowStartsOnceFromAMenu()
        {
            var site = new Site();
            site.Login();
            string id = Site.NewId();
            site.SavePc(Document("", id, "", "流程", "1", ""));
            // The first start answers True and creates one task; a second start for the same
            // record answers False and adds none.
            Assert.Equal("True", site.Post("flowstart.ashx", "menu", "10", "record", id));
            Assert.Equal("请假：流程", Site.Scalar("select MS from XT_LCSL where jlid=?", id));
            Assert.Equal(1L, Count("XT_LCRW", "jlid=? and jdid=1 and JSRID=1 and fl='请假流程'", id));
            Assert.Equal("False", site.Post("flowstart.ashx", "menu", "10", "record", id));
            Assert.Equal(1L, Count("XT_LCRW", "jlid=?", id));
        }

        [Fact]
        public void ADeniedFieldIsLeftAsItWasUnlessTheNodeAllowsIt()
        {
            var clerk = new Site();
            clerk.Login("clerk");
            string id = Site.NewId();
            clerk.SavePc(Document("", id, "", "权限", "3", ""));
            // Denies controls 1002 and 1012 to ryid 2, which the asserts treat as the clerk; the
            // next lines mark 1002 allowsave=1 and bind 1012 to BG_QJD_MX.sm. The finally block
            // undoes all three.
            Site.Scalar("insert into XT_ZDQX (kjid,ryid) values (1002,2),(1012,2)");
            Site.Scalar("update XT_CX_KJ set sx='allowsave=1' where kjid=1002");
            Site.Scalar("insert into XT_CX_KJ (cxid,kjid,xh,kjlx,dyzd,sx,qzzdlx,KJMS) values (101,1012,2,'10','BG_QJD_MX.sm','','1','说明')");
            try
            {
                // Without a flow node the denied fields keep their values: qjts stays 3, and the
                // new detail row gets rq but a null sm.
                clerk.SavePc(Document(id, "", "", "权限", "5", "<r id=\"\"><rq>2026-12-01</rq><sm>不可写</sm></r>"));
                Assert.Equal("3", Site.Text("select qjts from BG_QJD where id=?", id));
                Assert.Equal("2026-12-01", Site.Scalar("select rq from BG_QJD_MX where zbid=?", id));
                Assert.Equal(DBNull.Value, Site.Scalar("select sm from BG_QJD_MX where zbid=?", id));
                // With flow node 1.1 the same save now writes qjts 5.
                clerk.SavePc(Document(id, "", "1.1", "权限", "5", ""));
                Assert.Equal("5", Site.Text("select qjts from BG_QJD where id=?", id));
            }
            finally
            {
                Site.Scalar("delete from XT_ZDQX");
                Site.Scalar("update XT_CX_KJ set sx='' where kjid=1002");
                Site.Scalar("delete from XT_CX_KJ where kjid=1012");
            }
        }

        [Fact]
        public void ASaveWithAFlowWritesItsRowsOnce()
        {
            var site = new Site();
            site.Login();
            string id = Site.NewId();
            site.SavePc(Document("", id, "1.1", "一次", "1", ""));
            Assert.Equal("N1A", Site.Scalar("select ZTZ from BG_QJD where id=?", id));
            // Turns on UpdateFlowInstDesc for program 100 so the second save rewrites MS; the
            // asserts check that no instance, task or opinion row is added.
            Site.Scalar("update XT_CX set json='\"UpdateFlowInstDesc\":1' where id=100");
            try
            {
                site.SavePc(Document(id, "", "1.1", "两次", "1", ""));
            }
            finally
            {
                Site.Scalar("update XT_CX set json='\"saveowner\":1' where id=100");
            }
            Assert.Equal(1L, Count("XT_LCSL", "jlid=?", id));
            Assert.Equal("请假：两次", Site.Scalar("select MS from XT_LCSL where jlid=?", id));
            Assert.Equal(1L, Count("XT_LCRW", "jlid=?", id));
            Assert.Equal(1L, Count("XT_LCSL_SPYJ", "jlid=? and spjg='待处理' and jdms='起草'", id));
        }

        [Fact]
        public void AFailedSaveAnswersWhyLeavesNothingAndIsLogged()
        {
            var site = new Site();
            site.Login();
            string id = Site.NewId();
            // Each bad save answers with its error text and stores nothing: a 21-character title,
            // a title that decodes to a script tag, and a non-numeric day count.
            Assert.StartsWith("[bt](5)", site.SavePc(Document("", id, "", new string('长', 21), "1", "")));
            Assert.StartsWith("key error:script!(1)", site.SavePc(Document("", id, "", "&lt;script&gt;", "1", "")));
            Assert.Contains("qjts Column.  Expected type is Int32.(4)", site.SavePc(Document("", id, "", "天数", "x", "")));
            Assert.Equal(0L, Count("BG_QJD", "id=?", id));
            Assert.Equal(1L, Count("XT_ERRORLOG", "funCode=1 and errDesc='key error:script!'"));

            site.SavePc(Document("", id, "", "明细", "1", "<r id=\"\"><rq>2026-12-01</rq><sm>一</sm></r><r id=\"\"><rq>2026-12-02</rq><sm>二</sm></r>"));
            object kept = Site.Scalar("select id from BG_QJD_MX where zbid=? and sm='一'", id);
            // A too-long sm fails the whole save, so the row left out of this document is not
            // deleted and both rows remain.
            Assert.StartsWith("[sm](5)", site.SavePc(Document(id, "", "", "明细", "1", "<r id=\"" + kept + "\"><rq>2026-12-01</rq><sm>" + new string('长', 101) + "</sm></r>")));
            Assert.Equal(2L, Count("BG_QJD_MX", "zbid=?", id));
        }

        [Fact]
        public void ADebugSessionsSaveLeavesNothing()
        {
            var site = new Site();
            site.Login();
            // After switching the session to debug as user 2, the save still answers its id but
            // writes no BG_QJD row.
            site.Post("login.ashx", "action", "debug", "userid", "2");
            string id = Site.NewId();
            Assert.Equal(id, site.SavePc(Document("", id, "", "调试", "1", "")));
            Assert.Equal(0L, Count("BG_QJD", "id=?", id));
        }
    }
}
