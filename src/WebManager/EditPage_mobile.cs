/*
 * Saves one record posted from the mobile edit page. Save reads the parameter map from request
 * field p and the dataset map from d, then takes the first row of the dataset keyed "p" plus the
 * program id. It passes that row to SaveRecord, with OnBeforeSave raised before and OnAfterSave
 * after. SaveRecord loads or creates the row in the program's edit table, copies each writable
 * edit element's value into it, and then appends or updates the table. For a new record under a
 * flow node it also inserts the flow instance, task and approval rows. Save returns a JSON result
 * string, and any exception is logged to XT_ErrorLog and reported by its error id.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace altaTec.WebManager
{
    public class EditPage_mobile : IEditPage
    {
        private string userId;
        /// <summary>
        /// Captured once when the object is built, so every flow timestamp written during one save
        /// uses the same instant through nowString.
        /// </summary>
        private DateTime now = DateTime.Now;
        private string nowString;
        private string recordId;
        /// <summary>
        /// Save sets this when the posted recordId is empty, but SaveRecord decides between new and
        /// existing from the row's state value instead.
        /// </summary>
        private bool isNew;
        /// <summary>
        /// Page parameters decoded from request field p; keys read are progId, recordId, tempId,
        /// detail, nodeId, fkField and fkValue, and a missing key throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> paras;
        
        /// <summary>
        /// The single posted row: "id", "state" (where "1" marks an insert) and one "e" plus kjid
        /// entry per edit element.
        /// </summary>
        private Dictionary<string, string> rows;

        private DataManager dm;

        private HttpContext context;

        public EditPage_mobile(HttpContext context)
        {
            this.context = context;
            this.nowString = this.now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public event EditSaveEventHandler OnBeforeSave;
        public event EditSaveEventHandler OnAfterSave;

        /// <summary>
        /// 执行保存操作
        /// </summary>
        /// <returns></returns>
        public string Save()
        {
            // These reads run before the try block, so a missing d, p or session userid raises an
            // exception that is not written to XT_ErrorLog.
            string datasets = context.Request["d"].ToString();
            string paras = context.Request["p"].ToString();
            dm = new DataManager();
            this.userId = context.Session["userid"].ToString();

            try
            {
                this.paras = JsonConvert.DeserializeObject<Dictionary<string, string>>(paras);

                Dictionary<string, List<Dictionary<string, string>>> data = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(datasets);

                string pid = this.paras["progId"];
                this.recordId = this.paras["recordId"];

                // An empty recordId means a new record, and the client's tempId then stands in as
                // the id given to the events and returned in the result.
                if (this.recordId == "")
                {
                    this.isNew = true;
                    this.recordId = this.paras["tempId"];
                }

                // The dataset key is "p" plus the program id, so progId 120 reads data["p120"];
                // only the first row of that list is saved.
                List<Dictionary<string, string>> pds = data["p" + pid];

                this.rows = pds[0];

                // Handlers get the DataManager and the record id before any table is touched, so
                // they can prepare related data.
                if (OnBeforeSave != null)
                {
                    OnBeforeSave(dm, this.recordId);
                }

                //开始保存
                this.SaveRecord(this.context, this.dm, this.paras, this.rows);
                // Runs only after SaveRecord has written the row and any flow records, and only if
                // no exception was raised.
                if (OnAfterSave != null)
                {
                    OnAfterSave(dm, this.recordId);
                }

                //返回保存成功和相关信息
                string action;
                // The state is still the posted one at this point, because SaveRecord does not
                // change it, so "1" reports insert and anything else reports update.
                if (this.rows["state"] == "1")
                {
                    action = "insert";
                }
                else
                {
                    action = "update";
                }


                // The echoed row is marked "0" so that, if the client posts it again, SaveRecord
                // treats it as an update.
                rows["state"] = "0";
                string rowsStr = JsonConvert.SerializeObject(rows);

                // For a new row with progId 120 and tempId 55 this yields
                // {"success":true,"params":{"progId":"120","recordId":"55","action":"insert","detail":...},"data":{...,"state":"0"}}.
                return "{\"success\":true,\"params\":{\"progId\":\"" + pid + "\",\"recordId\":\"" + this.recordId + "\",\"action\":\"" + action + "\",\"detail\":\"" + this.paras["detail"] + "\"},\"data\":" + rowsStr + "}";

            }
            catch (Exception ex)
            {
                //还是需要记录错误日志
                string id = dm.GetNewID();
                // Logs funCode 9001 with the raw p and d strings plus the stack trace as xml; the
                // client receives only the new log id as errId.
                string str = "insert into XT_ErrorLog (id, funCode, optTime, xml, errDesc) values (";
                str += id + ",9001,getdate(),?,?)";
                dm.ExecuteNonQuery(str, new object[] { paras + "\r\n" + datasets + "\r\n" + ex.StackTrace, ex.Message });
                return "{\"success\":false,\"errId\":\"" + id + "\"}";
            }
        }

        /// <summary>
        /// Writes one row of the program's edit table and, when needed, its multi-value and flow
        /// records, then returns columns["id"], which Save does not use. The row id here comes from
        /// the posted row, not from this.recordId.
        /// </summary>
        private string SaveRecord(HttpContext context, DataManager dm, Dictionary<string, string> pageParas, Dictionary<string, string> columns)
        {
            InstanceManager inst = new InstanceManager(context, dm, pageParas["progId"]);
            ProgramManager pm = inst.Program;
            DataTable editElements = inst.Program.EditElements;
            string nodeID = pageParas["nodeId"];
            string recordID = columns["id"];
            JObject jo = JsonConvert.DeserializeObject<JObject>("{" + pm.Properties["json"].ToString() + "}");

            string sqlStr;
            bool isNew = columns["state"] == "1";
            if (isNew)
            {
                // The 1=2 condition returns no rows but gives the table's schema, so NewRow has
                // every column.
                sqlStr = "select * from " + pm.EditTableName + " where 1=2";
            }
            else
            {
                // Single quotes in the id are doubled. If no row matches, dt.Rows[0] below throws
                // and Save logs the error.
                sqlStr = "select * from " + pm.EditTableName + " where " + pm.PrimaryKey + "='" + recordID.Replace("'", "''") + "'";
            }

            DataTable dt = inst.BusinessDbOperator.ExecuteTable(sqlStr);
            DataRow dr = null;
            if (isNew)
            {
                dr = dt.NewRow();
                dt.Rows.Add(dr);
                dr[pm.PrimaryKey] = columns["id"];
                // For a detail page the new row gets the parent link, with fkField naming the
                // column and fkValue holding the parent's key.
                if (pageParas["detail"] == "true")
                {
                    //取得子程序的连接条件设置
                    dr[pageParas["fkField"]] = pageParas["fkValue"];
                }
                if (nodeID != "")
                {
                    // Node "7" produces a ZTZ value of "N7A".
                    dr["ZTZ"] = "N" + nodeID + "A";
                }
            }
            else
            {
                dr = dt.Rows[0];
            }
            //取编辑字段值
            string fieldName, value, cxmc, sqlStr2;
            bool isWritable;
            foreach (DataRow drEdit in editElements.Rows)
            {
                // kjid locates the posted value under "e" plus kjid, and fieldName is then reused
                // for the target column taken from dyzd.
                fieldName = drEdit["kjid"].ToString();
                value = columns["e" + fieldName];
                cxmc = drEdit["sx"].ToString();
                fieldName = drEdit["dyzd"].ToString();
                if (fieldName == "")
                {
                    //将来这些控件不会保存，便于不同机构可以直接传数据而不用改程序
                    continue;
                }
                // The column actually written is whatever StringHelper.GetRightString returns for
                // the dyzd value.
                fieldName = StringHelper.GetRightString(fieldName);
                // A field is written only when FieldPopedom grants write permission and the posted
                // value is not the literal ******.
                isWritable = inst.FieldPopedom.PERMISSION_WRITE(fieldName, drEdit["kjid"].ToString()) && value != "******";
                // Under a flow node, the allowsave list in sx can grant write access. The list and
                // the node are both wrapped in commas, so allowsave "3,12" matches node 12 but not
                // node 1 or node 2.
                if (!isWritable && nodeID != "")
                {
                    sqlStr2 = StringHelper.GetParamValue(cxmc, "allowsave");
                    if (sqlStr2 != "")
                    {
                        if (("," + sqlStr2 + ",").IndexOf("," + nodeID + ",") != -1)
                        {
                            isWritable = true;
                        }
                    }
                }
                if (isWritable)
                {

                    // An empty posted value clears the column to DBNull whatever its qzzdlx.
                    if (value == "")
                    {
                        dr[fieldName] = DBNull.Value;

                    }
                    else
                    {
                            
                        sqlStr2 = drEdit["qzzdlx"].ToString();
                        // Only qzzdlx 1 to 4 copy the value into the column, and other types leave
                        // the loaded value as it is.
                        if (sqlStr2 == "1" || sqlStr2 == "2" || sqlStr2 == "3" || sqlStr2 == "4")
                        {
                            dr[fieldName] = value;
                        }
                        // Control type 45 stores a comma list in a side table, "xt_objectsvalues"
                        // when the table parameter is "default". It first deletes every row for
                        // this rid and then inserts one row per item. An item "5$red" gives oid 5
                        // and val red, and a plain item "blue" gives oid 0.
                        if (drEdit["kjlx"].ToString() == "45")
                        {
                            sqlStr2 = StringHelper.GetParamValue(cxmc, "table");

                            if (sqlStr2 != "")
                            {
                                //2011/02/13
                                if (sqlStr2 == "default")
                                {
                                    sqlStr2 = "xt_objectsvalues";
                                }
                                inst.BusinessDbOperator.ExecuteNonQuery("delete " + sqlStr2 + " where rid=?", new object[] { recordID });
                                foreach (string str in value.Split(','))
                                {
                                    if (str.IndexOf("$") == -1)
                                    {
                                        inst.BusinessDbOperator.ExecuteNonQuery("insert into " + sqlStr2 + " (rid,oid,val) values (?,0,?)", new object[] { recordID, str });
                                    }
                                    else
                                    {
                                        inst.BusinessDbOperator.ExecuteNonQuery("insert into " + sqlStr2 + " (rid,oid,val) values (?,?,?)", new object[] { recordID, StringHelper.GetLeftString(str, "$"), StringHelper.GetRightString(str, "$") });
                                    }

                                }

                            }
                        }
                    }
                }
                else if (fieldName.ToLower() != pm.PrimaryKey.ToLower() && dt.Columns.Contains(fieldName))
                {
                    // Removing a non-writable column from the DataTable keeps Append or Update
                    // from writing it, so the stored value stays as it is; the primary key is
                    // always kept.
                    dt.Columns.Remove(fieldName);
                }
            }
            if (isNew)
            {
                //2009/4/22
                bool addFld = false;
                
                // When the program's JSON property contains saveowner, the creator's user id goes
                // into sysuserid. If that column does not exist yet, it is added after the Append,
                // because the update below needs the inserted row to exist.
                if (pm.Properties["JSON"].ToString().Contains("saveowner"))
                {
                    if (!dt.Columns.Contains("sysuserid"))
                    {
                        addFld = true;
                    }
                    else
                    {
                        dr["sysuserid"] = userId;
                    }
                }
                inst.BusinessDataManager.Append(dt, pm.EditTableName);
                
                if (addFld)
                {
                    // Adds a nullable bigint sysuserid column to the edit table and then fills it
                    // for this record only.
                    dm.ExecuteNonQuery("ALTER TABLE " + pm.EditTableName + " ADD sysuserid bigint NULL");
                    dm.ExecuteNonQuery("update " + pm.EditTableName + " set sysuserid=? where " + pm.PrimaryKey + "=?", new object[] { userId, recordID });
                }

            }
            else
            {
                inst.BusinessDataManager.Update(dt, pm.EditTableName, pm.PrimaryKey);
            }
            //处理流程SQL的插入工作
            if (nodeID != "" && isNew)
            {
                #region 插入流程

                // Flow records are written only for a new record saved under a node, and after the
                // row itself has been appended.
                inst.PrimaryKeyValue = recordID;

                
                inst.Flow.Init(recordID);

                string nodekey = pageParas["nodeId"];

                // The instance description is the flow's FlowInstanceDescription2 cut by
                // StringHelper.GetSubString to 50.
                cxmc = StringHelper.GetSubString(inst.Flow.FlowInstanceDescription2, 50);

                // Creates the flow instance with the node id as lcid, the record id as jlid and
                // state 0.
                sqlStr = "insert into XT_LCSL (lcid,jlid,STARTTIME,STARTOPERATOR,STARTOPERATORCN,STATE,OBJECTID,MS) values (?,?,?,?,?,0,?,?)";

                dm.DmExecuteNonQuery(sqlStr, new object[] { nodekey, recordID, nowString, userId, context.Session["usercnname"].ToString(), inst.Flow.BusinessObjectID, cxmc });

                // The task and approval rows below point at the same node the record was created
                // on.
                string nextnodeID = nodekey;

                
                // The task is sent by the current user to the current user, with dl 0 and the flow
                // name in fl.
                sqlStr = "insert into XT_LCRW (ID,lcid,jdid,jlid,jssj,JSRID,FSRID,LX,CXMC,dl,bdlrid,fl) values (?,?,?,?,?,?,?,'新建',?,0,?,?)";

                dm.DmExecuteNonQuery(sqlStr, new object[] { dm.GetNewID(), nodekey, nextnodeID, recordID, nowString, userId, userId, cxmc, userId, inst.Flow.FlowName });

                //插入审批表
               string userCnName = UserManager.GetUserCnName(dm, userId);
                //20140912修改成兼容各类数据库

                sqlStr = "insert into XT_LCSL_SPYJ (id,lcid,lcms,jdms,jdid,jlid,fsrid,fsr,jssj,spjg,zt,lx,pid,hqid,yfsrid)";
                // The approval id comes from the seq_id sequence through the standard next value
                // for syntax rather than from GetNewID.
                sqlStr += " values (next value for seq_id,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";

                // The node name comes from the flow's JDMC node property, and the remaining values
                // fill spjg, zt, lx, pid, hqid and yfsrid in that order.
                dm.DmExecuteNonQuery(sqlStr, new object[] { nodekey, cxmc, inst.Flow.GetNodeProperty(nextnodeID,"JDMC"), nextnodeID, recordID, userId, userCnName, nowString, "待处理", "0", "0", "0", "0", userId });

                #endregion


            }
            return recordID;


        }

    }
}
