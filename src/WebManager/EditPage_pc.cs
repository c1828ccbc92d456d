/*
 * Saves an edit page posted as URL-encoded XML in form field xmlstr, with all writes inside one
 * DataManager transaction. Save reads the main program and record ids from the first child of the
 * root. For the main id and each merged id it loads or creates the row, copies the writable
 * fields, appends or updates the row, and then saves any detail programs from the other root
 * children and writes the flow records. It commits at the end, or rolls back for debug sessions.
 * Before each write it records the table in the curr_ fields, so that CheckStringLength can replay
 * that table after a truncation error. GetNewFiles turns uploaded file paths into md5:name
 * references and logs each one in XT_FILE_LOG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace altaTec.WebManager
{
    /// <summary>
    /// 执行编辑页面数据保存工作
    /// </summary>
    public class EditPage_pc : IEditPage
    {
        private HttpContext context;
        private DataManager dataManager;
        /// <summary>
        /// Set during Save and exposed through ProgramInstance, so event handlers can read program
        /// details while the save is running.
        /// </summary>
        private InstanceManager inst;
        /// <summary>
        /// Session value; "1" adds the stack trace to the returned error text.
        /// </summary>
        private string superman;
        /// <summary>
        /// Taken from the originalpk attribute and only exposed through OriginalID.
        /// </summary>
        private string originalId;
        private XmlDocument doc;
        public event EditSaveEventHandler OnBeforeSave;
        public event EditSaveEventHandler OnAfterSave;
        /// <summary>
        /// curr_dt, curr_name, curr_type and curr_pk describe the last Append or Update attempted
        /// and are read by CheckStringLength; curr_pk is set only for updates.
        /// </summary>
        private DataTable curr_dt;
        private string curr_name;
        private string curr_type;
        private string curr_pk;

        public EditPage_pc(HttpContext context)
        {
            this.context = context;
        }
        /// <summary>
        /// 取得程序实例
        /// </summary>
        public InstanceManager ProgramInstance
        {
            get
            {
                return inst;
            }
        }
        public string OriginalID
        {
            get
            {
                return originalId;
            }
        }
        public XmlDocument Doc
        {
            get
            {
                return doc;
            }
        }
        /// <summary>
        /// 从页面保存页面的数据到数据库
        /// </summary>
        /// <returns>保存结果，当为成功时则为保存记录的ID，否则则为错误信息</returns>
        public string Save()
        {
            dataManager = new DataManager();
            altaTec.Data.eDatabaseTypes dbType = dataManager.Operator.DbType;
            string retStr = "";
            string recordID = "";
            doc = new System.Xml.XmlDocument();
            // With no resolver, LoadXml does not fetch external resources referenced by the posted
            // document.
            doc.XmlResolver = null;
            DateTime dt = DateTime.Now;
            string nowString = dt.ToString("yyyy-MM-dd HH:mm:ss");
            // A progress marker appended to error messages, so a failure while copying fields
            // returns text ending in "(4)".
            string stepID = "0";
            try
            {
                // The transaction starts before anything else, so every path that throws reaches
                // the RollbackTrans in the catch block.
                dataManager.BeginTrans();
                string xmlStr = DataManager.UrlDecode(context.Request.Form["xmlstr"].ToString());
                doc.LoadXml(xmlStr);
                stepID = "1";
                //判断如果包含脚本代码则不予保存
                if (doc.InnerText.ToLower().Contains("<script"))
                {
                    throw new Exception("key error:script!");
                }
                // The first root child's name without its first character is the program id. Its
                // first child holds the record id, and its mid, flow and originalpk attributes
                // must exist or a NullReferenceException is raised.
                string programID = doc.DocumentElement.ChildNodes[0].Name;
                programID = programID.Substring(1);
                recordID = doc.DocumentElement.ChildNodes[0].ChildNodes[0].InnerText;
                string mergeIDs = doc.DocumentElement.ChildNodes[0].Attributes["mid"].Value;
                string flowString = doc.DocumentElement.ChildNodes[0].Attributes["flow"].Value;
                originalId = doc.DocumentElement.ChildNodes[0].Attributes["originalpk"].Value;

                string[] recordIDs;
                if (mergeIDs == "")
                {
                    recordIDs = new string[] { recordID };
                }
                else
                {
                    // Record "10" with mid "11,12" gives ["10","11","12"], and each of these
                    // records receives the same posted field values.
                    recordIDs = (recordID + "," + mergeIDs).Split(',');
                }
                stepID = "2";
                string tempid;
                // temppk is read only for a new record, and it becomes the new row's key at the
                // insert below.
                if (recordID == "")
                {
                    tempid = doc.DocumentElement.ChildNodes[0].Attributes["temppk"].Value;
                }
                else
                {
                    tempid = "";
                }
                string userid = context.Session["userid"].ToString();
                superman = context.Session["superman"].ToString();

                inst = new InstanceManager(context, dataManager, programID);

                bool isNew = false;
                ProgramManager pm = inst.Program;

                // The program's json property is wrapped in braces to form an object, and its
                // UpdateFlowInstDesc key is tested in the flow step.
                JObject jo = JsonConvert.DeserializeObject<JObject>("{" + pm.Properties["json"].ToString() + "}");

                //取第一层需保存字段
                int cCount = doc.DocumentElement.ChildNodes.Count;
                DataTable dtSubprograms = null;
                // More than one root child means detail programs follow, so the subprogram table
                // is loaded only in that case.
                if (cCount > 1)
                {
                    dtSubprograms = pm.Subprograms;
                }
                string sqlStr, nodeID, nextnodeID, cxmc;
                DataTable dt1 = null;
                DataRow dr = null;
                DataTable dt2 = null;
                DataRow[] drs = null;
                bool createNew;
                XmlNodeList xnl = doc.DocumentElement.ChildNodes[0].ChildNodes;
                XmlNodeList xnl2 = null;
                DataTable editElements = pm.EditElements;
                DataRow drEdit = null;
                int i;
                string fieldName, value, valueType;
                // Child 0 of the main element is the record id, so field elements are read from
                // index 1.
                int ecCount = xnl.Count;
                XmlNode xndetail = null;
                stepID = "3";
                for (int nn = 0; nn < recordIDs.Length; nn++)
                {
                    recordID = recordIDs[nn];
                    isNew = false;
                    if (recordID == "")
                    {
                        isNew = true;
                    }
                    //执行前处理
                    if (OnBeforeSave != null)
                    {

                        // For a new record this is still the empty string, because the new id is
                        // assigned only after the handler has run.
                        OnBeforeSave(dataManager, recordID);
                    }
                    if (isNew)
                    {
                        sqlStr = "select * from " + pm.EditTableName + " where 1=2";
                    }
                    else
                    {
                        sqlStr = "select * from " + pm.EditTableName + " where " + pm.PrimaryKey + "='" + recordID.Replace("'", "''") + "'";
                    }

                    dt1 = inst.BusinessDbOperator.ExecuteTable(sqlStr);
                    dr = null;
                    if (isNew)
                    {
                        // A client-supplied temporary key is kept as the real id so client
                        // references stay valid; otherwise GetNewID supplies one.
                        if (tempid != "")
                        {
                            recordID = tempid;
                        }
                        else
                        {
                            recordID = dataManager.GetNewID();
                        }
                        dr = dt1.NewRow();
                        dt1.Rows.Add(dr);
                        dr[pm.PrimaryKey] = recordID;
                        //取得流程步骤号
                        nodeID = flowString;
                        if (nodeID != "")
                        {
                            // The ZTZ value uses the part of flowString returned by
                            // StringHelper.GetRightString, while the flow step later takes lcid
                            // from the left part.
                            dr["ZTZ"] = "N" + StringHelper.GetRightString(nodeID) + "A";
                        }
                        //取得主键栏位
                        cxmc = inst.GetStateValue("vr");
                        //2011/3/28修改
                        fieldName = StringHelper.GetParamValue(cxmc, "fk");
                        if (fieldName != "")
                        {
                            value = StringHelper.GetParamValue(cxmc, "fkv");

                            dr[fieldName] = value;
                        }
                    }
                    else
                    {
                        dr = dt1.Rows[0];
                    }
                    stepID = "4";
                    //取编辑栏位值
                    for (i = 1; i < ecCount; i++)
                    {
                        // The element name without its first character is the kjid, and a kjid
                        // missing from EditElements makes [0] throw.
                        fieldName = xnl[i].Name;
                        fieldName = fieldName.Substring(1);
                        value = xnl[i].InnerText;
                        drEdit = editElements.Select("kjid=" + fieldName)[0];
                        //2011/3/28修改
                        cxmc = drEdit["sx"].ToString();
                        //2011/3/28修改
                        fieldName = StringHelper.GetRightString(drEdit["dyzd"].ToString());
                        bool isWritable = inst.FieldPopedom.PERMISSION_WRITE(fieldName, drEdit["kjid"].ToString()) && value != "******";

                        // Same allowsave rule as for new rows, matched against the right part of
                        // flowString with commas wrapped around both.
                        if (!isWritable && flowString != "")
                        {
                            sqlStr = StringHelper.GetParamValue(cxmc, "allowsave");
                            if (sqlStr != "")
                            {
                                if (("," + sqlStr + ",").IndexOf("," + StringHelper.GetRightString(flowString) + ",") != -1)
                                {
                                    isWritable = true;
                                }
                            }
                        }
                        if (isWritable)
                        {

                            valueType = drEdit["kjlx"].ToString();
                            if (value == "")
                            {
                                dr[fieldName] = DBNull.Value;

                            }
                            else
                            {
                                //处理文件上传
                                if (valueType == "140")
                                {
                                    value = GetNewFiles(dataManager, value);

                                }
                                sqlStr = drEdit["qzzdlx"].ToString();
                                if (sqlStr == "1" || sqlStr == "2" || sqlStr == "3" || sqlStr == "4")
                                {
                                    dr[fieldName] = value;
                                }

                                // Multi-value control: the side table rows for this rid are
                                // replaced by one row per comma item, with "oid$val" split at $
                                // and plain items stored with oid 0.
                                if (valueType == "45")
                                {
                                    sqlStr = StringHelper.GetParamValue(cxmc, "table");

                                    if (sqlStr != "")
                                    {
                                        //2011/02/13
                                        if (sqlStr == "default")
                                        {
                                            sqlStr = "xt_objectsvalues";
                                        }
                                        inst.BusinessDbOperator.ExecuteNonQuery("delete " + sqlStr + " where rid=?", new object[] { recordID });
                                        foreach (string str in value.Split(','))
                                        {
                                            fieldName = str;
                                            if (fieldName.IndexOf("$") == -1)
                                            {
                                                inst.BusinessDbOperator.ExecuteNonQuery("insert into " + sqlStr + " (rid,oid,val) values (?,0,?)", new object[] { recordID, fieldName });
                                            }
                                            else
                                            {
                                                inst.BusinessDbOperator.ExecuteNonQuery("insert into " + sqlStr + " (rid,oid,val) values (?,?,?)", new object[] { recordID, StringHelper.GetLeftString(str, "$"), StringHelper.GetRightString(str, "$") });
                                            }

                                        }

                                    }
                                }

                            }
                        }
                        else if (fieldName.ToLower() != pm.PrimaryKey.ToLower() && dt1.Columns.Contains(fieldName))
                        {
                            // Dropping a non-writable column keeps the stored value unchanged, and
                            // the primary key is never dropped.
                            dt1.Columns.Remove(fieldName);
                        }
                    }
                    stepID = "5";
                    if (isNew)
                    {
                        bool addFld = false;
                        if (pm.Properties["JSON"].ToString().Contains("saveowner"))
                        {
                            if (!dt1.Columns.Contains("sysuserid"))
                            {
                                addFld = true;
                            }
                            else
                            {
                                dr["sysuserid"] = userid;
                            }
                        }

                        // Remembered just before the Append, so a truncation failure here can be
                        // traced by CheckStringLength.
                        curr_dt = dt1;
                        curr_type = "append";
                        curr_name = pm.EditTableName;
                        inst.BusinessDataManager.Append(dt1, pm.EditTableName);

                        if (addFld)
                        {

                            dataManager.ExecuteNonQuery("ALTER TABLE " + pm.EditTableName + " ADD sysuserid bigint NULL");
                            // The sysuserid column is added only when missing, and the creator is
                            // then set for this record, which the Append has already inserted.
                            dataManager.ExecuteNonQuery("update " + pm.EditTableName + " set sysuserid=? where " + pm.PrimaryKey + "=?", new object[] { userid, recordID });
                        }

                    }
                    else
                    {
                        curr_dt = dt1;
                        curr_type = "update";
                        curr_name = pm.EditTableName;
                        curr_pk = pm.PrimaryKey;
                        inst.BusinessDataManager.Update(dt1, pm.EditTableName, pm.PrimaryKey);
                    }
                    // When records are merged, no detail programs are saved for any of them.
                    if (mergeIDs != "")
                    {
                        cCount = 0;
                    }
                    //保存明细页面
                    for (i = 1; i < cCount; i++)
                    {
                        //获取明细页面程序代码
                        xndetail = doc.DocumentElement.ChildNodes[i];
                        // The detail element name without its first character is the program id.
                        // Its c attribute, decrypted, is the where condition that selects this
                        // parent's existing detail rows.
                        programID = xndetail.Name;
                        programID = programID.Substring(1);
                        valueType = DataManager.Decrypt(xndetail.Attributes["c"].Value);
                        pm = new ProgramManager(programID, dataManager);
                        //07/01/24增加支持Sequence字段
                        bool isAuto = false;
                        // With autopk in the detail program's JSON, the key column is left to the
                        // database as AutoIncrement instead of getting an id.
                        if (pm.Properties["JSON"].ToString().IndexOf("autopk") != -1)
                        {
                            isAuto = true;
                        }
                        string detailKey = pm.PrimaryKey;
                        string detailTable = pm.EditTableName;
                        // The subprogram's xml setting gives the foreign key column, and every new
                        // detail row gets the main record id in that column.
                        drEdit = dtSubprograms.Select("glcxid=" + programID)[0];
                        //2011/3/28修改
                        string foreignKey = StringHelper.GetXmlValue(drEdit["xml"].ToString(), "外键");
                        //24/09/24修改
                        dt2 = dataManager.ExecuteTable("select * from " + detailTable + " where " + valueType);

                        // The sysrowindex column is added when missing and the rows are queried
                        // again, so the DataTable has the column before rows are written.
                        if (!dt2.Columns.Contains("sysrowindex"))
                        {

                            dataManager.ExecuteNonQuery("ALTER TABLE " + detailTable + " ADD sysrowindex int NULL");
                            //24/09/24修改
                            dt2 = dataManager.ExecuteTable("select * from " + detailTable + " where " + valueType);
                        }

                        xnl = xndetail.ChildNodes;
                        int rowCount = xnl.Count;
                        int j, k;
                        string rowID;
                        for (j = 0; j < rowCount; j++)
                        {
                            // An empty id creates a row with a new id. A posted id that is not
                            // found among the loaded rows also creates a new row, keeping that id.
                            rowID = xnl[j].Attributes["id"].Value;
                            if (rowID == "")
                            {
                                createNew = true;
                                drs = null;
                                rowID = dataManager.GetNewID();

                            }
                            else
                            {
                                createNew = false;
                                drs = dt2.Select(detailKey + "='" + rowID.Replace("'", "''") + "'");
                            }
                            if (createNew || drs.Length == 0)
                            {
                                dr = dt2.NewRow();
                                if (isAuto == false)
                                {
                                    dr[detailKey] = rowID;
                                }
                                else
                                {
                                    dt2.Columns[detailKey].AutoIncrement = true;
                                }
                                dr[foreignKey] = recordID;
                                createNew = true;
                            }
                            else
                            {
                                dr = drs[0];
                                createNew = false;
                            }
                            // The 1-based position in the posted order, so the third posted row
                            // gets "3".
                            dr["sysrowindex"] = (j + 1).ToString();

                            xnl2 = xnl[j].ChildNodes;
                            ecCount = xnl2.Count;
                            bool hasBlank = true;
                            for (k = 0; k < ecCount; k++)
                            {
                                fieldName = xnl2[k].Name;
                                value = xnl2[k].InnerText;
                                //明细栏位同样按字段权限保存
                                drs = pm.EditElements.Select("dyzd='" + detailTable + "." + fieldName + "'");
                                // Key and foreign key elements and ****** values are skipped. A
                                // detail field with no matching edit element is always written;
                                // otherwise the user needs write permission.
                                if (fieldName != detailKey && fieldName != foreignKey && value != "******" && (drs.Length == 0 || inst.FieldPopedom.PERMISSION_WRITE(fieldName, drs[0]["kjid"].ToString())))
                                {
                                    if (value == "")
                                    {
                                        dr[fieldName] = DBNull.Value;
                                    }
                                    else
                                    {
                                        // Values that mention app_files are treated as file lists
                                        // and rewritten by GetNewFiles.
                                        if (value.ToLower().Contains("app_files"))
                                        {
                                            value = GetNewFiles(dataManager, value);

                                        }
                                        dr[fieldName] = value;
                                        hasBlank = false;
                                    }
                                }
                            }
                            // A new row is added only if at least one non-empty value was written,
                            // and an existing row that came back entirely blank is deleted.
                            if (createNew)
                            {
                                if (!hasBlank)
                                {
                                    dt2.Rows.Add(dr);
                                }
                            }
                            else
                            {
                                if (hasBlank)
                                {
                                    dr.Delete();
                                }
                            }

                        }
                        //删除没用到的记录
                        foreach (DataRow r in dt2.Rows)
                        {
                            // Any loaded row left Unchanged was not part of the posted rows, so it
                            // is deleted and the stored detail set then matches the post.
                            if (r.RowState == DataRowState.Unchanged)
                            {
                                r.Delete();
                            }
                        }
                        // The detail table is remembered before the Update, so CheckStringLength
                        // can replay this one.
                        curr_dt = dt2;
                        curr_type = "update";
                        curr_name = detailTable;
                        curr_pk = detailKey;
                        dataManager.Update(dt2, detailTable, detailKey);
                    }
                    //处理流程SQL的插入工作
                    stepID = "6";
                    if (flowString != "")
                    {

                        // Flow records are written for a new record, or for any save when the
                        // program's json contains UpdateFlowInstDesc.
                        if (isNew || jo["UpdateFlowInstDesc"] != null)
                        {
                            inst.PrimaryKeyValue = recordID;

                            inst.Flow.Init(recordID);

                            string nodekey = StringHelper.GetLeftString(flowString);

                            cxmc = StringHelper.GetSubString(inst.Flow.FlowInstanceDescription2, 50);

                            // The first recordID feeds the exists check and the rest fill the
                            // insert. If no row is affected because the instance already exists,
                            // only its description ms is refreshed.
                            sqlStr = "if not exists (select * from XT_LCSL where jlid=?) insert into XT_LCSL (lcid,jlid,STARTTIME,STARTOPERATOR,STARTOPERATORCN,STATE,OBJECTID,MS) values (?,?,?,?,?,0,?,?)";

                            if (dataManager.DmExecuteNonQuery(sqlStr, new object[] { recordID, nodekey, recordID, nowString, userid, context.Session["usercnname"].ToString(), inst.Flow.BusinessObjectID, cxmc }) == 0)
                            {
                                //试过，只能这样做。
                                sqlStr = "update XT_LCSL set ms=? where jlid=?";
                                dataManager.DmExecuteNonQuery(sqlStr, new object[] { cxmc, recordID });
                            }
                            nextnodeID = StringHelper.GetRightString(flowString);

                            // The first three values feed the exists check on jlid, jdid and
                            // jsrid, so repeated saves create no second task for the same node and
                            // user.
                            sqlStr = "if not exists (select * from XT_LCRW where jlid=? and jdid=? and jsrid=?) insert into XT_LCRW (ID,lcid,jdid,jlid,jssj,JSRID,FSRID,LX,CXMC,dl,bdlrid,fl,SYSTEM_ID) values (?,?,?,?,?,?,?,'新建',?,0,?,?,?)";

                            dataManager.DmExecuteNonQuery(sqlStr, new object[] { recordID, nextnodeID, userid, dataManager.GetNewID(), nodekey, nextnodeID, recordID, nowString, userid, userid, cxmc, userid, inst.Flow.FlowName, DataManager.GetSystemID() });

                            string userCnName = UserManager.GetUserCnName(dataManager, userid);

                            //20140912修改成兼容各类数据库
                            sqlStr = "if not exists (select * from XT_LCSL_SPYJ where jlid=? and jdid=? and fsrid=?)  insert into XT_LCSL_SPYJ (id,lcid,lcms,jdms,jdid,jlid,fsrid,fsr,jssj,spjg,zt,lx,pid,hqid,yfsrid)";
                            // The id comes from the seq_id sequence, and the first three values
                            // feed the exists check on jlid, jdid and fsrid.
                            sqlStr += " values (next value for seq_id,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";

                            dataManager.DmExecuteNonQuery(sqlStr, new object[] { recordID, nextnodeID, userid, nodekey, cxmc, inst.Flow.GetNodeProperty(nextnodeID,"JDMC"), nextnodeID, recordID, userid, userCnName, nowString, "待处理", "0", "0", "0", "0", userid });
                        }
                    }
                    //执行后处理

                    if (OnAfterSave != null)
                    {

                        // Runs inside the open transaction with the final record id, so any error
                        // in the handler rolls back the whole save.
                        OnAfterSave(dataManager, recordID);

                    }
                }

                // A debug session runs the whole save and then rolls it back, so nothing is
                // stored.
                if (context.Session["debug"] != null && context.Session["debug"].ToString() == "true")
                {
                    dataManager.RollbackTrans();
                }
                else
                {
                    dataManager.CommitTrans();
                }
                // With merged ids this is the last id processed, not the main record.
                retStr = recordID;
            }
            catch (Exception ex)
            {
                // The rollback runs first and the log row is appended afterwards, so the error
                // entry is kept even though the save is undone. Its xml field holds the record id
                // being processed when the error was raised.
                dataManager.RollbackTrans();
                //2012/03/12增加
                DataTable errDt = dataManager.Operator.ExecuteTable("select * from XT_ErrorLog where 1=2");
                DataRow errDr = errDt.NewRow();
                errDr["id"] = dataManager.GetNewID();
                errDr["funCode"] = 1;
                errDr["optUserId"] = context.Session["userid"] ?? DBNull.Value;
                errDr["optUserCnName"] = context.Session["usercnname"] ?? DBNull.Value;
                errDr["optTime"] = DateTime.Now;
                errDr["xml"] = recordID;
                errDr["errDesc"] = ex.Message;
                errDt.Rows.Add(errDr);
                dataManager.Append(errDt, "XT_ErrorLog");
                string strError = ex.Message;
                //2014/07/25
                if (strError.Contains("截断"))
                {
                    // For a truncation message, the result names the offending column, for example
                    // "[remark]", in place of the database text.
                    strError = CheckStringLength();
                }
                // The step marker is always appended, so a truncation found in step 5 returns
                // "[remark](5)".
                retStr = strError + "(" + stepID + ")";
                if (superman == "1")
                {
                    retStr += "\r\n" + ex.StackTrace;
                }
            }
            finally
            {
                dataManager.CloseConnection();
            }
            return retStr;
        }
        /// <summary>
        /// 2014/07/25增加查找出本次数据保存中出现的长度截断问题的字段
        /// </summary>
        /// <returns>找到的字段名</returns>
        public string CheckStringLength()
        {
            // Works on each string column of the last written table in turn. It copies the table,
            // sets that column to "n" in every live row and replays the same Update or Append in
            // its own transaction, always rolling back. The first column whose shortened replay
            // succeeds is returned in brackets, or an empty string if none succeeds.
            string retStr = "";
            DataTable dt;
            DataManager dm = new DataManager();
            bool hasErr;
            foreach (DataColumn dc in this.curr_dt.Columns)
            {
                dt = this.curr_dt.Copy();
                if (dc.DataType == typeof(string))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dr.RowState != DataRowState.Deleted)
                        {
                            // Setting one short value shows whether this column alone caused the
                            // failure, while the other columns keep their posted values.
                            dr[dc.ColumnName] = "n";
                        }
                    }
                    dm.BeginTrans();
                    hasErr = false;
                    try
                    {
                        if (this.curr_type == "update")
                        {
                            dm.Update(dt, this.curr_name, this.curr_pk);
                        }
                        else
                        {
                            dm.Append(dt, this.curr_name);
                        }
                        // Reached only if the replay did not throw, which points to this column as
                        // the one too long.
                        hasErr = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        dm.RollbackTrans();
                    }

                    if (hasErr)
                    {
                        retStr += "[" + dc.ColumnName + "]";
                        break;
                    }
                }
            }
            dm.CloseConnection();
            return retStr;
        }

        /// <summary>
        /// 处理附件上传工作
        /// </summary>
        private string GetNewFiles(DataManager dm, string s)
        {
            //20150214
            if (!s.Contains("/"))
            {
                // A value with no slash holds no new uploads and is returned unchanged.
                return s;
            }
            string retStr = "";
            string md5Str, filePath;

            // Entries are separated by |, and an entry without a slash is an already stored
            // md5:name kept as it is.
            foreach (string file in s.Split('|'))
            {
                //已保存的附件（md5:文件名）不变
                if (!file.Contains("/"))
                {
                    retStr += (retStr == "" ? "" : "|") + file;
                    continue;
                }
                //20150213
                int p = file.LastIndexOf(".");
                // A new upload has the form path/name.md5, so "files/a/report.pdf.9f3c" gives md5
                // "9f3c", path "files/a" and name "report.pdf".
                md5Str = file.Substring(p + 1);
                //2008/3/31
                string fileName = file.Substring(0, p);
                p = fileName.LastIndexOf("/");
                filePath = fileName.Substring(0, p);
                fileName = fileName.Substring(p + 1);
                // The entry becomes "9f3c:report.pdf". The md5 is passed twice: once for the
                // exists check and once as the inserted file_md5, so each file is logged only
                // once.
                retStr += (retStr == "" ? "" : "|") + md5Str + ":" + fileName;
                dm.ExecuteNonQuery("if not exists (select * from XT_FILE_LOG where file_md5=?) insert into XT_FILE_LOG (file_md5,file_path,file_name,file_full) values (?,?,?,?)", new object[] { md5Str, md5Str, filePath, fileName, file });

            }
            return retStr;
        }
    }
}
