/*
 * Packs a '|'-separated list of file paths into a new zip archive, one entry per file, each named
 * by its file name alone.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace altaTec.IO
{
    /// <summary>
    /// 压缩
    /// </summary>
    public static class Zip
    {
        /// <summary>
        /// 把多个文件压缩到一个zip文件
        /// </summary>
        /// <param name="fileList">文件队列，以|分隔，文件前可有%标记</param>
        /// <param name="zipPath">zip文件</param>
        public static void ZipManyFilesDictorys(string fileList, string zipPath)
        {
            // Create mode needs a new file: an existing file at zipPath makes Open throw.
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string item in fileList.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "%C:\d\a.txt" gives entry "a.txt". Files with the same name from different
                    // folders give entries with the same name.
                    string file = item.TrimStart('%');
                    zip.CreateEntryFromFile(file, Path.GetFileName(file.Replace('\\', '/')));
                }
            }
        }
    }
}
