/*
 * Saves an edit form posted as URL-encoded XML. The root's first child holds the master record:
 * its first child is the key, later children are field values, and its attributes are mid, flow,
 * originalpk and temppk. Any later root children are detail grids. Save runs one transaction over
 * every record id: it loads or creates the master row, copies the permitted fields, appends or
 * updates the row, rewrites each detail table and may seed workflow rows, then commits.
 * OnBeforeSave and OnAfterSave fire around each record. The curr_* fields track the table last
 * written, so a truncation error can be turned into per-field length messages by
 * CheckStringLength.
 */
using System;
using System.Web;
using System.Data;
using System.Xml;
using System.Web.SessionState;
using System.Web.UI;
using altaTec.Data;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using altaTec.Utility;

namespace altaTec.WebManager
{
    /// <summary>
    /// Keep one instance per request. Save fills inst, doc and originalId, so ProgramInstance, Doc
    /// and OriginalID are null until Save has parsed the post.
    /// </summary>
    public class EditPage
    {
        private HttpContext context;
        private DataManager dataManager;
        private InstanceManager inst;

        /// <summary>
        /// Copied from the session inside Save. When it equals "1", the error text that Save
        /// returns also carries the stack trace.
        /// </summary>
        private string superman;

        /// <summary>
        /// Read from the originalpk attribute of the master element. It is exposed through
        /// OriginalID and is not used by Save itself.
        /// </summary>
        private string originalId;

        private XmlDocument doc;

        /// <summary>
        /// curr_dt, curr_name, curr_type, curr_pk, curr_title and curr_prog describe the table most
        /// recently handed to Append or Update. They are set just before each write, so after a
        /// failure CheckStringLength and GetFieldDescription inspect the table that failed.
        /// </summary>
        private DataTable curr_dt;

        private string curr_name;

        private string curr_type;

        private string curr_pk;

        private string curr_title;

        ProgramManager curr_prog;

        public EditPage(HttpContext context)
        {
            this.context = context;
        }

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
        /// Handlers receive the same DataManager as Save, so any SQL they run takes part in Save's
        /// open transaction and is rolled back with it.
        /// </summary>
        public delegate void SaveEventHandler(DataManager dataManager, string recordId);

        /// <summary>
        /// Fires once per record id before that record is queried. For a new record the id is still
        /// empty, because the key is assigned afterwards.
        /// </summary>
        public event SaveEventHandler OnBeforeSave;

        /// <summary>
        /// Fires once per record id after the master row, the detail grids and the workflow rows
        /// are written, and before the commit.
        /// </summary>
        public event SaveEventHandler OnAfterSave;

        /// <summary>
        /// Returns the saved master key on success. On failure it returns the exception message, or
        /// the length report when the message contains "截断". The caller must look at the text to
        /// tell which case occurred.
        /// </summary>
        public string Save()
        {
            // A fresh DataManager is used for each call. Its connection is always closed in the
            // finally block.
            dataManager = new DataManager();
            eDatabaseTypes dbType = dataManager.Operator.DbType;
            string RecordId = "";
            doc = new XmlDocument();
            DateTime currentDate = DateTime.Now;
            // This fixed timestamp text is reused for every workflow row written by this call.
            string curr_time = currentDate.ToString("yyyy-MM-dd HH:mm:ss");

            try
            {
                // The transaction starts before the form is read, so a missing field or malformed
                // XML also falls into the catch block, which rolls back and logs.
                dataManager.BeginTrans();

                string xmlstr = DataManager.UrlDecode(context.Request.Form["xmlstr"].ToString());

                doc.LoadXml(xmlstr);
                // Only text content is checked, after lower-casing. A match throws, so nothing is
                // written and the message becomes the returned result.
                if(doc.InnerText.ToLower().Contains("<script"))
                {
                    throw new Exception("key error:script!");
                }
                string subprogramCode;
                // The master element's name minus its first character is the program code that
                // InstanceManager loads.
                string masterprogramCode = doc.DocumentElement.ChildNodes[0].Name.Substring(1);
                // An empty key text means a new record.
                RecordId = doc.DocumentElement.ChildNodes[0].ChildNodes[0].InnerText;

                // mid is a comma list of further ids that receive the same field values. For
                // example, RecordId "5" with mid "7,9" gives recordIds {"5","7","9"}. When mid is
                // set, detail grids are skipped.
                string mid = doc.DocumentElement.ChildNodes[0].Attributes["mid"].Value;

                // A non-empty flow ties the save to a workflow. Its StringHelper left part is used
                // as lcid and its right part as the node id in the workflow rows and the allowsave
                // check.
                string flow = doc.DocumentElement.ChildNodes[0].Attributes["flow"].Value;
                //是否为编辑
                originalId = doc.DocumentElement.ChildNodes[0].Attributes["originalpk"].Value;

                String[] recordIds;
                if (mid == "")
                {
                    recordIds = new String[] { RecordId };
                }
                else
                {
                    recordIds = (RecordId + "," + mid).Split(',');
                }

                // Only read when the key is empty. A non-empty temppk becomes the new row's key
                // instead of GetNewID.
                string tempPK = (RecordId == "" ? doc.DocumentElement.ChildNodes[0].Attributes["temppk"].Value : "");


                // Both session values must exist. A null here throws inside the try block and is
                // logged like any other failure.
                string userId = context.Session["userid"].ToString();
                superman = context.Session["superman"].ToString();
                inst = new InstanceManager(context, dataManager,masterprogramCode);

                bool isNew;
                ProgramManager program = inst.Program;
                // The program's json property is stored without braces, so braces are added before
                // parsing. Only the UpdateFlowInstDesc key is consulted later.
                JObject json = JsonConvert.DeserializeObject<JObject>("{" + program.Properties["json"].ToString() + "}");

                curr_title = program.Properties["bt"].ToString();


                // More than one root child means detail grids follow the master element, so the
                // sub-program list is loaded only in that case.
                int count = doc.DocumentElement.ChildNodes.Count;
                DataTable subprograms = null;
                if (count > 1)
                {
                    subprograms = program.Subprograms;
                }

                string s;
                DataTable dt_sub = null;
                DataRow dr = null;
                DataRow[] drows = null;
                Boolean createNew;
                string sqlstr;
                string fieldName;
                string fieldValue;
                string primaryKey;
                string tableName;

                XmlNodeList xnodes;
                XmlNode xnode;
                DataTable editElements;
                
                DataRow drEdit;
                int cc;
                XmlNodeList xsubnodes;
                DataRow dr2;
                int k,j, p;
                int recordCount = recordIds.Length;
                // Each pass re-reads the same master field nodes, so with mid every listed id
                // receives identical values.
                for (int ii = 0; ii < recordCount; ii++)
                {
                    RecordId = recordIds[ii];
                    isNew = false;
                    if (RecordId == "")
                    {
                        isNew = true;
                    }
                    if (this.OnBeforeSave != null)
                    {
                        this.OnBeforeSave(this.dataManager, RecordId);
                    }

                    if (isNew)
                    {
                        // The always-false condition returns an empty table that still has the
                        // column schema, so a new row can be built from it.
                        sqlstr = "select * from " + program.EditTableName + " where 1=2";
                    }
                    else
                    {
                        // Single quotes in the id are doubled before it is embedded in the query
                        // text.
                        sqlstr = "select * from " + program.EditTableName + " where " + program.PrimaryKey + "='" + RecordId.Replace("'", "''") + "'";
                    }
                    dt_sub = inst.BusinessDbOperator.ExecuteTable(sqlstr);
                    dr = null;
                    if (isNew)
                    {
                        // The key is assigned only now, which is why OnBeforeSave saw an empty id.
                        RecordId = (tempPK != "" ? tempPK : dataManager.GetNewID());
                        dr = dt_sub.NewRow();
                        dt_sub.Rows.Add(dr);
                        dr[program.PrimaryKey] = RecordId;
                        if (flow != "")
                        {
                            // For example, if the right part of flow is "3", ZTZ becomes "N3A".
                            dr["ZTZ"] = "N" + StringHelper.GetRightString(flow) + "A";
                        }
                        // The "vr" state value may carry fk and fkv. When fk names a column, the
                        // new row stores fkv there, which links it to its parent record.
                        s = inst.GetStateValue("vr");
                        fieldName = StringHelper.GetParamValue(s, "fk");
                        if (fieldName != "")
                        {
                            dr[fieldName] = StringHelper.GetParamValue(s, "fkv");
                        }
                    }
                    else
                    {
                        // An id that matches no row makes Rows[0] throw, so the whole save rolls
                        // back.
                        dr = dt_sub.Rows[0];
                    }




                    xnodes = doc.DocumentElement.ChildNodes[0].ChildNodes;
                    editElements = program.EditElements;

                    int l = xnodes.Count;
                    // Index 0 is the key node, so field nodes start at 1.
                    for (j = 1; j < l; j++)
                    {
                        // The node name minus its first character is matched against kjid. A name
                        // with no matching edit element makes [0] throw.
                        fieldName = xnodes[j].Name.Substring(1);
                        fieldValue = xnodes[j].InnerText;
                        
                        drEdit = editElements.Select("kjid=" + fieldName)[0];
                        s = drEdit["sx"].ToString();
                        // The right part of dyzd is the column the control writes to.
                        string fieldName2 = StringHelper.GetRightString(drEdit["dyzd"].ToString());
                        // A field is written only with write permission, and a value of "******"
                        // never overwrites the column.
                        bool update = (inst.FieldPopedom.PERMISSION_WRITE(fieldName2, drEdit["kjid"].ToString()) && fieldValue != "******");
                        // The allowsave parameter can override a missing permission while in a
                        // flow. For example, allowsave "2,5" with node "5" gives ",2,5,"
                        // containing ",5,", so the field is updated. fieldName is reused here as
                        // scratch.
                        if (!update && flow != "")
                        {
                            fieldName = StringHelper.GetParamValue(s, "allowsave");
                            if (fieldName != "")
                            {
                                if (("," + fieldName + ",").IndexOf("," + StringHelper.GetRightString(flow) + ",") != -1)
                                {
                                    update = true;
                                }
                            }
                        }
                        if (update)
                        {
                            string controlType = drEdit["kjlx"].ToString();


                            // An empty value always clears the column, whatever the control type.
                            if (fieldValue == "")
                            {
                                dr[fieldName2] = DBNull.Value;
                            }
                            else
                            {
                                // Attachment values are converted by GetNewFiles before being
                                // stored.
                                if (controlType == "140") //附件
                                {
                                    fieldValue = GetNewFiles(dataManager, fieldValue);
                                }
                                // The value is copied into the column only for qzzdlx 1 to 4. For
                                // any other qzzdlx the column keeps its loaded value.
                                if (drEdit["qzzdlx"].ToString() == "1" || drEdit["qzzdlx"].ToString() == "2" || drEdit["qzzdlx"].ToString() == "3" || drEdit["qzzdlx"].ToString() == "4")
                                {
                                    dr[fieldName2] = fieldValue;
                                }
                                // A multi-select also writes side-table rows. The "table"
                                // parameter names the table ("default" means xt_objectsvalues),
                                // the record's old rows are deleted, and one row is inserted per
                                // comma item.
                                if (controlType == "45") //多选
                                {
                                    fieldName = StringHelper.GetParamValue(s, "table");
                                    if(fieldName != "")
                                    {
                                        if(fieldName == "default")
                                        {
                                            fieldName = "xt_objectsvalues";
                                        }
                                        inst.BusinessDbOperator.ExecuteNonQuery("delete " + fieldName + " where rid=?", RecordId);
                                        foreach(string st in fieldValue.Split(','))
                                        {
                                            s = st;
                                            // Items without "$" get oid 0. Items with "$" are
                                            // split by StringHelper at "$" into oid and val, so
                                            // "3$Red" gives oid "3" and val "Red".
                                            if (s.IndexOf("$") == -1)
                                            {
                                                inst.BusinessDbOperator.ExecuteNonQuery("insert into " + fieldName + " (rid,oid,val) values (?,0,?)", RecordId, s);
                                            }
                                            else
                                            {
                                                inst.BusinessDbOperator.ExecuteNonQuery("insert into " + fieldName + " (rid,oid,val) values (?,?,?)", RecordId, StringHelper.GetLeftString(s, "$"), StringHelper.GetRightString(s, "$"));
                                            }
                                        }
                                    }
                                }
                            }
                            
                        }
                        else {
                            // A field that may not be written has its column dropped from the
                            // table, so Append or Update leaves that column untouched. The key
                            // column is never dropped, because the write needs it.
                            if (fieldName2.ToLower() != program.PrimaryKey.ToLower() && dt_sub.Columns.Contains(fieldName2))
                            {
                                dt_sub.Columns.Remove(fieldName2);
                            }
                        }
                    }

                    if (isNew)
                    {
                        Boolean addFld = false;
                        // Applies when the program JSON mentions saveowner. If the table has no
                        // sysuserid column, the column is added after the append, because dt_sub
                        // lacks it and could not carry the value.
                        if (program.Properties["JSON"].ToString().Contains("saveowner"))
                        {
                            if (!dt_sub.Columns.Contains("sysuserid"))
                            {
                                addFld = true;
                            }
                            else
                            {
                                dr["sysuserid"] = userId;
                            }
                        }
                        // curr_* is set before the write so that a truncation failure reports this
                        // table.
                        curr_dt = dt_sub;
                        curr_type = "append";
                        curr_name = program.EditTableName;
                        curr_prog = program;
                        inst.BusinessDataManager.Append(dt_sub, program.EditTableName);
                        if (addFld)
                        {
                            // The column is added and then filled by a separate update, because
                            // the appended row had no such column.
                            dataManager.ExecuteNonQuery("ALTER TABLE " + program.EditTableName + " ADD sysuserid bigint NULL");
                            dataManager.ExecuteNonQuery("update " + program.EditTableName + " set sysuserid=? where " + program.PrimaryKey + "=?", userId, RecordId);
                        }
                    }
                    else
                    {
                        curr_dt = dt_sub;
                        curr_type = "update";
                        curr_name = program.EditTableName;
                        curr_pk = program.PrimaryKey;
                        curr_prog = program;
                        inst.BusinessDataManager.Update(dt_sub, program.EditTableName, program.PrimaryKey);
                    }


                    // A batch save through mid never touches detail grids.
                    if (mid != "")
                    {
                        count = 0;
                    }
                    // Each root child after the first is one detail grid.
                    for (int i = 1; i < count; i++)
                    {
                        xnode = doc.DocumentElement.ChildNodes[i];
                        subprogramCode = xnode.Name;
                        subprogramCode = subprogramCode.Substring(1);
                        // The c attribute decrypts to the WHERE condition that selects the grid's
                        // existing rows.
                        s = xnode.Attributes["c"].Value;
                        s = DataManager.Decrypt(s);


                        //change program
                        program = new ProgramManager(subprogramCode, dataManager);
                        curr_title = program.Properties["bt"].ToString();

                        Boolean primaryAuto = false;
                        // With autopk the key column is made AutoIncrement instead of being
                        // assigned.
                        if(program.Properties["JSON"].ToString().IndexOf("autopk")!=-1)
                        {
                            primaryAuto = true;
                        }
                        primaryKey = program.PrimaryKey;
                        tableName = program.EditTableName;
                        // The sub-program's row provides the foreign-key column name (the "外键"
                        // value in its xml) and GLMS. GLMS labels rows in length messages.
                        dr = subprograms.Select("glcxid=" + subprogramCode)[0];
                        sqlstr = StringHelper.GetXmlValue(dr["xml"].ToString(), "外键");
                        curr_sub = dr["GLMS"].ToString();

                        dt_sub = dataManager.ExecuteTable("select * from " + tableName + " where " + s);

                        // If sysrowindex is missing it is added, and the table is reloaded so the
                        // column exists in dt_sub.
                        if(!dt_sub.Columns.Contains("sysrowindex"))
                        {
                            dataManager.ExecuteNonQuery("ALTER TABLE "+tableName+" ADD sysrowindex int NULL");
                            dt_sub = dataManager.ExecuteTable("select * from " + tableName + " where " + s);
                        }

                        xsubnodes = xnode.ChildNodes;
                        cc = xsubnodes.Count;
                        for (k = 0; k < cc; k++)
                        {
                            // An empty id, or an id not found among the loaded rows, creates a new
                            // row with a fresh key.
                            s = xsubnodes[k].Attributes["id"].Value;
                            if (s == "")
                            {
                                createNew = true;
                                drows = null;
                                s = dataManager.GetNewID();
                            }
                            else
                            {
                                drows = dt_sub.Select(primaryKey + "='" + s + "'");
                                createNew = false;
                            }
                            if (createNew || drows.Length == 0)
                            {
                                createNew = true;
                                dr2 = dt_sub.NewRow();
                                if(!primaryAuto)
                                {
                                    dr2[primaryKey] = s;
                                }
                                else
                                {
                                    dt_sub.Columns[primaryKey].AutoIncrement = true;
                                }
                                // New detail rows point at the current master key through the
                                // foreign-key column.
                                dr2[sqlstr] = RecordId;
                            }
                            else
                            {
                                dr2 = drows[0];
                                createNew = false;
                            }
                            // Rows are numbered 1, 2, 3 and so on in XML order. This also marks
                            // every posted existing row as modified.
                            dr2["sysrowindex"] = (k + 1).ToString();

                            xnodes = xsubnodes[k].ChildNodes;
                            p =xnodes.Count;
                            // hasBlank stays true unless some written field is non-empty. An
                            // all-blank new row is never added, and an all-blank existing row is
                            // deleted.
                            Boolean hasBlank = true;
                            for (j = 0; j < p; j++)
                            {
                                fieldName = xnodes[j].Name;
                                fieldValue = xnodes[j].InnerText;
                                //明细栏位同样按字段权限保存
                                drows = program.EditElements.Select("dyzd='" + tableName + "." + fieldName + "'");
                                if (fieldName != primaryKey && fieldName != sqlstr && fieldValue != "******" && (drows.Length == 0 || inst.FieldPopedom.PERMISSION_WRITE(fieldName, drows[0]["kjid"].ToString())))
                                {
                                    if (fieldValue == "")
                                    {
                                        dr2[fieldName] = DBNull.Value;
                                    }
                                    else
                                    {
                                        // Values that mention app_files are treated as attachment
                                        // lists and converted.
                                        if (fieldValue.ToLower().Contains("app_files"))
                                        {
                                            fieldValue = GetNewFiles(dataManager, fieldValue);
                                        }
                                        dr2[fieldName] = fieldValue;
                                        hasBlank = false;
                                    }
                                }
                            }

                            if (createNew)
                            {
                                if(!hasBlank)
                                {
                                    dt_sub.Rows.Add(dr2);
                                }
                            }
                            else
                            {
                                if(hasBlank)
                                {
                                    dr2.Delete();
                                }
                            }
                        }

                        // Every posted existing row had sysrowindex assigned, so rows still
                        // Unchanged are those absent from the post, and they are deleted.
                        foreach(DataRow dr3 in dt_sub.Rows)
                        {
                            if(dr3.RowState == DataRowState.Unchanged)
                            {
                                dr3.Delete();
                            }
                        }

                        curr_dt = dt_sub;
                        curr_type = "update";
                        curr_name = tableName;
                        curr_pk = primaryKey;
                        curr_prog = program;
                        // The grid's adds, changes and deletes are written in one call through
                        // Save's DataManager.
                        dataManager.Update(dt_sub, tableName, primaryKey);
                    } //subprogram


                    //流程记录发起
                    if (flow != "")
                    {
                        // Workflow rows are written for new records, or for existing ones when the
                        // JSON contains UpdateFlowInstDesc.
                        if (isNew || json["UpdateFlowInstDesc"] != null)
                        {
                            inst.PrimaryKeyValue = RecordId;
                            inst.Flow.Init(RecordId);
                            fieldName = StringHelper.GetLeftString(flow);
                            fieldValue = StringHelper.GetSubString(inst.Flow.FlowInstanceDescription2, 50);

                            // The instance row is inserted only if none exists for this record.
                            // Zero affected rows means one already existed, so only its
                            // description is refreshed.
                            sqlstr = "if not exists (select * from XT_LCSL where jlid=?) insert into XT_LCSL (lcid,jlid,STARTTIME,STARTOPERATOR,STARTOPERATORCN,STATE,OBJECTID,MS) values (?,?,?,?,?,0,?,?)";
                            if (dataManager.DmExecuteNonQuery(sqlstr, RecordId, fieldName, RecordId, curr_time, userId, context.Session["usercnname"].ToString(), inst.Flow.BusinessObjectID, fieldValue) == 0)
                            {
                                sqlstr = "update XT_LCSL set ms=? where jlid=?";
                                dataManager.DmExecuteNonQuery(sqlstr, fieldValue, RecordId);
                            }

                            string str_jdid = StringHelper.GetRightString(flow);
                            // The first three parameters feed the existence check and the rest the
                            // insert. This creates a "新建" task for the saving user at the flow's
                            // node.
                            sqlstr = "if not exists (select * from XT_LCRW where jlid=? and jdid=? and jsrid=?) insert into XT_LCRW (ID,lcid,jdid,jlid,jssj,JSRID,FSRID,LX,CXMC,dl,bdlrid,fl,SYSTEM_ID) values (?,?,?,?,?,?,?,'新建',?,0,?,?,?)";

                            dataManager.DmExecuteNonQuery(sqlstr, RecordId, str_jdid, userId, dataManager.GetNewID(), fieldName, str_jdid, RecordId, curr_time, userId, userId, fieldValue, userId, inst.Flow.FlowName, DataManager.GetSystemID());
                            string st = UserManager.GetUserCnName(dataManager, userId);
                            // Adds a pending opinion row for the user at this node, taking its id
                            // from seq_id.
                            sqlstr = "if not exists (select * from XT_LCSL_SPYJ where jlid=? and jdid=? and fsrid=?)  insert into XT_LCSL_SPYJ (id,lcid,lcms,jdms,jdid,jlid,fsrid,fsr,jssj,spjg,zt,lx,pid,hqid,yfsrid)";
                            sqlstr += " values (next value for seq_id,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                            dataManager.DmExecuteNonQuery(sqlstr, RecordId, str_jdid, userId, fieldName, fieldValue, inst.Flow.GetNodeProperty(str_jdid, "JDMC"), str_jdid, RecordId, userId, st, curr_time, "待处理", "0", "0", "0", "0", userId);

                        }
                    }
                    if (this.OnAfterSave != null)
                    {
                        this.OnAfterSave(this.dataManager, RecordId);
                    }
                }//for


                // In debug sessions everything is rolled back, yet the key is still returned as if
                // saved.
                if(context.Session["debug"]!=null && context.Session["debug"].ToString()=="true")
                {
                    dataManager.RollbackTrans();
                }
                else
                {
                    dataManager.CommitTrans();
                }                
            }
            catch (Exception ex)
            {
                // The rollback comes first, so the error-log row written next falls outside the
                // discarded transaction. The xml column stores the record id.
                dataManager.RollbackTrans();
                DataTable errDt = dataManager.Operator.ExecuteTable("select * from XT_ErrorLog where 1=2");
                DataRow errDr = errDt.NewRow();
                errDr["id"] = dataManager.GetNewID();
                errDr["funCode"] = 1;
                errDr["optUserId"] = context.Session["userid"] ?? DBNull.Value;
                errDr["optUserCnName"] = context.Session["usercnname"] ?? DBNull.Value;
                errDr["optTime"] = DateTime.Now;
                errDr["xml"] = RecordId;
                errDr["errDesc"] = ex.Message;
                errDt.Rows.Add(errDr);
                dataManager.Append(errDt, "XT_ErrorLog");

                string res = ex.Message;
                // Only a message containing "截断" triggers the per-field length report built from
                // curr_*.
                if (res.Contains("截断"))
                {
                    RecordId = CheckStringLength();
                }
                else
                {
                    RecordId = (res==null?"":res);
                    if (superman == "1")
                    {
                         RecordId +="\r\n"+ ex.StackTrace;
                    }
                }
            }
            finally
            {
                dataManager.CloseConnection();
            }
            return RecordId;
        }


        /// <summary>
        /// Searches curr_prog's edit elements case-insensitively for a dyzd whose right part equals
        /// name, and returns its KJMS. If nothing matches, it returns name unchanged.
        /// </summary>
        string GetFieldDescription(string name)
        {
            string res = name;
            foreach(DataRow dr in curr_prog.EditElements.Rows)
            {
                if(StringHelper.GetRightString(dr["dyzd"].ToString()).ToLower()== name.ToLower())
                {
                    res =  dr["KJMS"].ToString();
                    break;
                }
            }
            return res;
        }


        /// <summary>
        /// Turns uploaded paths into stored "md5:name" entries separated by "|". Entries without
        /// "/" are kept as they are, and each new md5 is logged once in XT_FILE_LOG.
        /// </summary>
        private string GetNewFiles(DataManager dm,string s)
        {
            if (!s.Contains("/"))
            {
                return s;
            }
            string res = "";
            foreach (string file in s.Split('|'))
            {
                //已保存的附件（md5:文件名）不变
                if (!file.Contains("/"))
                {
                    res += (res == "" ? "" : "|") + file;
                    continue;
                }
                // Text after the last "." is the md5, and text before the last "/" is the folder.
                // For example, "app_files/x/report.pdf.9f3c" yields "9f3c:report.pdf" with path
                // "app_files/x".
                int p = file.LastIndexOf(".");
                string md5 = file.Substring(p + 1);
                string fileName = file.Substring(0, p);
                p = fileName.LastIndexOf("/");
                string filePath =fileName.Substring(0,p);
                fileName = fileName.Substring(p + 1);
                res += (res == "" ? "" : "|") + md5 + ":"+fileName;
                dm.ExecuteNonQuery("if not exists (select * from XT_FILE_LOG where file_md5=?) insert into XT_FILE_LOG (file_md5,file_path,file_name,file_full) values (?,?,?,?)", md5, md5, filePath, fileName,file);
            }
            return res;
        }

        /// <summary>
        /// 获取字符串的字节数（汉字占2个）
        /// </summary>
        /// <param name="str">被获取的字符串对象</param>
        /// <returns>返回字节数，即字符长度</returns>
        public int GetStringByteLength(string str)
        {
            // Each character is measured separately in Encoding.Default, so the total depends on
            // the process's default code page.
            int icount = 0;
            for (int i = 0; i < str.Length; i++)
            {
                icount += Encoding.Default.GetByteCount(str[i].ToString());
            }
            return icount;
        }

        /// <summary>
        /// Reads the schema of curr_name through a new DataManager, since Save's connection is
        /// mid-failure. It checks every string column against each non-deleted row of curr_dt and
        /// concatenates one message per oversize value.
        /// </summary>
        public string CheckStringLength()
        {
            string res = "";
            DataManager dm = new DataManager();
            DataTable dt;
            using (IDataReader reader = dm.ExecuteReader("select * from " + curr_name + " where 1=2"))
            {
                dt = reader.GetSchemaTable();
            }
            dm.CloseConnection();
            string fieldName;
            int len;
            string providerType;
            string s;
            int len2;
            // The row counter restarts for every column and counts only non-deleted rows, so it
            // matches the grid's visible row numbers.
            int row = 1;
            foreach (DataRow dr in dt.Rows)
            {
                if(dr["DataType"].ToString() =="System.String")
                {
                    fieldName = dr["ColumnName"].ToString();
                    len = int.Parse(dr["ColumnSize"].ToString());
                    providerType = dr["ProviderType"].ToString();
                    row = 1;
                    foreach (DataRow dr2 in curr_dt.Rows)
                    {
                        // Columns dropped for lack of permission are skipped.
                        if (dr2.RowState != DataRowState.Deleted && curr_dt.Columns.Contains(fieldName))
                        {
                            s = dr2[fieldName].ToString();
                            // Columns whose provider type is "200" are measured in bytes through
                            // GetStringByteLength. All others are measured in characters.
                            if (providerType == "200")
                            {
                                len2 = GetStringByteLength(s);
                                if (len2 > len)
                                {
                                    res += (curr_sub == "" ? "" : "［" + curr_sub + "］第" + row.ToString() + "行") + "［" + GetFieldDescription(fieldName) + "］长度超出范围，当前" + len2.ToString() + "个，最大" + len + "个字符(汉字占2个)";
                                }
                            }
                            else
                            {
                                len2 = s.Length;
                                if (len2 > len)
                                {
                                    res += (curr_sub == "" ? "" : "［" + curr_sub + "］第" + row.ToString() + "行") + "［" + GetFieldDescription(fieldName) + "］长度超出范围，当前" + len2.ToString() + "个，最大" + len + "个字符";
                                }
                            }
                            row++;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Holds the GLMS of the last detail grid processed. It stays empty for master-only saves,
        /// so their messages carry no row prefix.
        /// </summary>
        private string curr_sub = "";
    }
}
