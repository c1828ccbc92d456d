using System;
using System.Collections.Generic;
using System.Data;

namespace altaTec.WebManager
{
    /// <summary>
    /// 流程：XT_LC（流程）、XT_LCJD（节点），实例数据XT_LCSL、XT_LCRW、XT_LCSL_SPYJ、XT_LCRZ
    /// </summary>
    public class FlowManager
    {
        private InstanceManager instance;
        private DataRow flowRow;
        private DataTable nodes;
        private string recordId;

        public FlowManager(InstanceManager instance)
        {
            this.instance = instance;
        }

        public InstanceManager Instance
        {
            get { return instance; }
        }

        public DataManager SysDataManager
        {
            get { return instance.SystemDataManager; }
        }

        public string MenuID
        {
            get { return instance.MenuID; }
        }

        public string FlowID
        {
            get { return StringHelper.GetLeftString(instance.FlowNode); }
        }

        public string CurrentNodeID
        {
            get { return StringHelper.GetRightString(instance.FlowNode); }
        }

        private DataRow FlowRow
        {
            get
            {
                if (flowRow == null)
                {
                    flowRow = SysDataManager.ExecuteTable("select * from XT_LC where lcid=?", FlowID).Rows[0];
                }
                return flowRow;
            }
        }

        public string FlowName
        {
            get { return FlowRow["lcmc"].ToString(); }
        }

        /// <summary>
        /// 流程版本，2013的节点用GetNodeUsers取人员
        /// </summary>
        public string FlowVer
        {
            get { return FlowRow["ver"].ToString(); }
        }

        /// <summary>
        /// 业务对象：记录所属的程序
        /// </summary>
        public string BusinessObjectID
        {
            get { return instance.Program.Code; }
        }

        /// <summary>
        /// 取得记录，准备流程数据
        /// </summary>
        public void Init(string recordId)
        {
            this.recordId = recordId;
            instance.PrimaryKeyValue = recordId;
            instance.Tag.BusinessDataRow = instance.EditDataRow;
        }

        /// <summary>
        /// 流程实例描述：流程的描述模板（XT_LC.ms）替换记录的标签
        /// </summary>
        public string FlowInstanceDescription
        {
            get { return instance.Tag.ReplaceExpression(FlowRow["ms"].ToString(), ""); }
        }

        public string FlowInstanceDescription2
        {
            get { return FlowInstanceDescription; }
        }

        /// <summary>
        /// 节点的属性（XT_LCJD的列），没有时为""
        /// </summary>
        public string GetNodeProperty(string nodeId, string name)
        {
            if (nodes == null)
            {
                nodes = SysDataManager.ExecuteTable("select * from XT_LCJD where lcid=?", FlowID);
            }
            DataRow[] drs = nodes.Select("jdid=" + long.Parse(nodeId));
            return drs.Length == 0 || !nodes.Columns.Contains(name) ? "" : drs[0][name].ToString();
        }
    }
}
