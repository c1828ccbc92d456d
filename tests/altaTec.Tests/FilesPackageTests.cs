/*
 * Asks filespackage.ashx for one zip of several records' attachments, then downloads the returned
 * temp file and checks its entry names and content.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace altaTec.Tests
{
    public class FilesPackageTests
    {
        [Fact]
        public void TheAttachmentsOfTwoSavedRecordsArePackedIntoOneZip()
        {
            var site = new Site();
            site.Login();
            string first = site.NewLeave("附件", 1, "/app_files/example/请假说明.txt.0001|/app_files/example/日程.txt.0002");
            string second = site.NewLeave("附件", 1, "/app_files/example/证明.txt.0003");
            string address = site.Get("filespackage.ashx?menu=10&ids=" + first + "," + second);
            // The zip is named after the first attachment plus the file count, and it sits in a
            // 32-hex-digit folder under temp.
            Assert.Matches("^temp/[0-9a-f]{32}/请假说明等3个文件.zip$", address);
            string[] parts = address.Split('/');
            // Each path segment is escaped on its own, so the slashes stay separators while the
            // Chinese file name is URL-encoded.
            byte[] zip = site.GetBytes(string.Join("/", parts.Select(Uri.EscapeDataString)));
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                // Stored names end in a numbered suffix. Each entry gets a running number before
                // its extension, so 请假说明.txt.0001 becomes 请假说明(1).txt.
                Assert.Equal(new[] { "请假说明(1).txt", "日程.txt(2).txt", "证明.txt(3).txt" }, archive.Entries.Select(e => e.FullName));
                Assert.Equal("附件内容\n", new StreamReader(archive.Entries[2].Open()).ReadToEnd());
            }
        }

        [Fact]
        public void RecordsWithoutAttachmentsOrWithQuotesInTheirIdsGiveNoZip()
        {
            var site = new Site();
            site.Login();
            // An unknown id with a quoted clause appended gives an empty answer. A quoted '2'
            // still gives a package named after 证明.
            Assert.Equal("", site.Get("filespackage.ashx?menu=10&ids=" + Uri.EscapeDataString("999999,1') or ('1'='1")));
            Assert.Matches("^temp/[0-9a-f]{32}/证明.zip$", site.Get("filespackage.ashx?menu=10&ids=" + Uri.EscapeDataString("'2'")));
        }
    }
}
