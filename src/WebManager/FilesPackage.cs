/*
 * Collects the attachment files referenced by selected list records, copies them into a new folder
 * under a temporary path, zips them and returns a relative link to the archive. The constructor
 * captures the request context and the application root. Pack reads the program's list element
 * definitions through InstanceManager and queries the attachment columns for the requested
 * records. It then resolves each stored value with GetFile, copies the file into the folder and
 * passes the list to the zip helper. ToSqlInList turns the comma-separated record IDs into a
 * quoted IN list for that query.
 */
using System;
using altaTec.Data;
using System.Data;
using System.IO;
using altaTec.Utility;
using altaTec.IO;
using System.Web;

namespace altaTec.WebManager
{
    public class FilesPackage
    {
        private HttpContext context;
        private string menuId;
        private string wwwroot;

        /// <summary>
        /// 文件打包
        /// </summary>
        public FilesPackage(HttpContext context, string menuId)
        {
            this.context = context;
            this.menuId = menuId;
            wwwroot = context.Request.ApplicationPath;
            // An application at the site root reports "/", which is reduced to empty so that
            // wwwroot + fileName in MapPath does not start with a double slash.
            if (wwwroot == "/")
            {
                wwwroot = "";
            }
        }
        /// <summary>
        /// 文件打包
        /// </summary>
        /// <param name="recordIdList">记录ID队列</param>
        public string Pack(string tempPath, string recordIdList)
        {
            InstanceManager instanceManager = new InstanceManager(context, menuId);
            DataManager dataManager = new DataManager();
            ProgramManager pm = instanceManager.Program;
            DataTable dtEle = pm.ListElements;
            //获取文件名称
            string guid = Guid.NewGuid().ToString("N");
            int n = dtEle.Rows.Count;
            int i;
            //获取列表中附件控件关联字段
            string fileFields = "";
            for (i = 0; i < n; i++)
            {
                // Only elements whose kjlx equals "140" contribute their dyzd column. Each is
                // prefixed with a comma, and the leading comma is removed before the query is
                // built.
                if (dtEle.Rows[i]["kjlx"].ToString() == "140")
                {
                    fileFields += "," + dtEle.Rows[i]["dyzd"].ToString();
                }
            }

            string arrfile = ""; //要打包的文件队列
            string fileName; //单个文件名
            int j;
            string retFile = ""; //最后返回给的文件
            //获取列表数据
            if (fileFields != "")
            {
                fileFields = fileFields.Substring(1);
                string strSql = "select " + fileFields + " from " + pm.ListTableName + " where " + pm.PrimaryKey + " in (" + ToSqlInList(recordIdList) + ")";
                DataTable dtFile = dataManager.ExecuteTable(strSql);
                n = dtFile.Rows.Count;
                //获取附件字段列队
                for (i = 0; i < n; i++)
                {
                    for (j = 0; j < dtFile.Columns.Count; j++)
                    {
                        // Every attachment column of every matched row is flattened into one
                        // '|'-joined string. Empty cells leave empty entries that the split below
                        // drops.
                        arrfile += "|" + dtFile.Rows[i][j].ToString();
                    }
                }
            }
            if (arrfile != "")
            {
                Directory.CreateDirectory(tempPath + "\\" + guid);

                string[] files = arrfile.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                n = files.Length;
                arrfile = "";
                for (i = 0; i < n; i++)
                {
                    //获取当前文件名
                    fileName = GetFile(files[i]);
                    // The stored path must hold at least two dots. Example: "/up/report.pdf.dat"
                    // gives justName "/up/report.pdf", extName ".pdf", and then "report.pdf" once
                    // the part up to the last slash is cut.
                    j = fileName.LastIndexOf(".");
                    string justName = fileName.Substring(0, j);

                    j = justName.LastIndexOf(".");
                    string extName = justName.Substring(j);//获取扩展名
                    j = justName.LastIndexOf("/") + 1;
                    justName = justName.Substring(j); //去掉文件路径

                    // Only the first file names the archive. Continuing the example with three
                    // files, justName becomes "report" and retFile becomes "report等3个文件"; with one
                    // file it stays "report".
                    if (i == 0)
                    {
                        j = justName.LastIndexOf(".");
                        justName = justName.Substring(0, j);
                        retFile = justName + (n == 1 ? "" : ("等" + n.ToString() + "个文件"));
                    }
                    fileName = context.Server.MapPath(wwwroot + fileName);
                    // The copy carries its 1-based position, e.g. "report(1).pdf", so two
                    // attachments with the same name do not collide in the folder.
                    justName = tempPath + "\\" + guid + "\\" + justName + "(" + (i + 1).ToString() + ")" + extName;
                    File.Copy(fileName, justName);
                    // Each entry is written as "%path|". The leading "%" of the whole string is
                    // then removed before it goes to the zip helper.
                    arrfile = arrfile + "%" + justName + "|";
                }
                if (arrfile != "")
                {
                    arrfile = arrfile.Substring(1);
                }
                Zip.ZipManyFilesDictorys(arrfile, tempPath + "\\" + guid + "\\" + retFile + ".zip");
                // The returned link is relative to the application. When no attachment values were
                // found, no folder is created and an empty string is returned.
                retFile = "temp/" + guid + "/" + retFile + ".zip";

            }
            return retFile;
        }
        /// <summary>
        /// Example: "a, 'b',c'd" becomes 'a','b','c''d'. One surrounding pair of quotes is
        /// stripped, inner quotes are doubled, and every ID is requoted. An empty or all-comma list
        /// yields an empty string.
        /// </summary>
        private static string ToSqlInList(string recordIdList)
        {
            string[] ids = recordIdList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < ids.Length; k++)
            {
                string id = ids[k].Trim();
                if (id.Length >= 2 && id.StartsWith("'") && id.EndsWith("'"))
                {
                    id = id.Substring(1, id.Length - 2);
                }
                ids[k] = "'" + id.Replace("'", "''") + "'";
            }
            return string.Join(",", ids);
        }
        private string GetFile(string name)
        {
            string fileName = name;
            if (name.IndexOf("*") != -1)
            {
                fileName = name.Split(new char[] { '*' })[1];
            }

            return fileName;
        }
    }
}
