/*
 * Holds the runtime context of one menu entry: the constructor reads its COM_XTCDB row to choose
 * the program and, when a flow is set, the flow node. Flow, FieldPopedom and Tag are built on
 * first access and then reused. Flow and FieldPopedom are given this instance, so they can see the
 * FlowNode and PrimaryKeyValue that the caller sets later. Set PrimaryKeyValue before reading
 * EditDataRow.
 */
using System.Data;
using System.Web;
using altaTec.Data;

namespace altaTec.WebManager
{
    /// <summary>
    /// 菜单（COM_XTCDB）的运行实例：程序、流程节点、数据访问、权限、标签
    /// </summary>
    public class InstanceManager
    {
        private HttpContext context;
        private DataManager dm;
        private ProgramManager program;
        private FlowManager flow;
        private FieldPopedom fieldPopedom;
        private TagManager tag;

        public InstanceManager(HttpContext context, string menuId) : this(context, new DataManager(), menuId)
        {
        }

        public InstanceManager(HttpContext context, DataManager dm, string menuId)
        {
            this.context = context;
            this.dm = dm;
            MenuID = menuId;
            // Rows[0] assumes the menu exists; an unknown menuId gives an empty table and this
            // line throws, so no instance is built.
            DataRow menu = dm.ExecuteTable("select * from COM_XTCDB where ID=?", menuId).Rows[0];
            program = new ProgramManager(menu["cxid"].ToString(), dm);
            // A menu without lcid leaves FlowNode null; with lcid 1 and jdid 1 it becomes "1.1".
            if (menu["lcid"] != System.DBNull.Value)
            {
                FlowNode = menu["lcid"] + "." + menu["jdid"];
            }
        }

        public HttpContext Context
        {
            get { return context; }
        }

        public string MenuID { get; private set; }

        public ProgramManager Program
        {
            get { return program; }
        }

        /// <summary>
        /// 流程节点"lcid.jdid"
        /// </summary>
        public string FlowNode { get; set; }

        /// <summary>
        /// 当前记录ID
        /// </summary>
        public string PrimaryKeyValue { get; set; }

        public FlowManager Flow
        {
            get
            {
                if (flow == null)
                {
                    flow = new FlowManager(this);
                }
                return flow;
            }
        }

        public FieldPopedom FieldPopedom
        {
            get
            {
                if (fieldPopedom == null)
                {
                    fieldPopedom = new FieldPopedom(this);
                }
                return fieldPopedom;
            }
        }

        public DataManager BusinessDataManager
        {
            get { return dm; }
        }

        public DbOperator BusinessDbOperator
        {
            get { return dm.Operator; }
        }

        /// <summary>
        /// The system and business accessors return the same DataManager and its Operator, so both
        /// kinds of query go through one object.
        /// </summary>
        public DataManager SystemDataManager
        {
            get { return dm; }
        }

        public DbOperator SystemDbOperator
        {
            get { return dm.Operator; }
        }

        /// <summary>
        /// 权限所属的用户
        /// </summary>
        public string PopedomUserID
        {
            // Throws when the session holds no userid, since ToString is called on the missing
            // value.
            get { return context.Session["userid"].ToString(); }
        }

        /// <summary>
        /// 请求中的状态值
        /// </summary>
        public string GetStateValue(string name)
        {
            // Request[name] looks in the query string, form, cookies and server variables; a name
            // found nowhere gives an empty string, not null.
            return context.Request[name] ?? "";
        }

        public Messaging Messaging
        {
            get { return new Messaging(); }
        }

        public string GetNewID()
        {
            return dm.GetNewID();
        }

        /// <summary>
        /// 当前记录的业务数据行（PrimaryKeyValue对应的编辑表记录）
        /// </summary>
        public DataRow EditDataRow
        {
            get
            {
                // Queried again on every read: the table and key column names are pasted into the
                // SQL and only the key value is passed as a parameter; no matching record gives
                // null.
                DataTable dt = dm.ExecuteTable("select * from " + program.EditTableName + " where " + program.PrimaryKey + "=?", PrimaryKeyValue);
                return dt.Rows.Count == 0 ? null : dt.Rows[0];
            }
        }

        /// <summary>
        /// 标签替换，取Session和当前记录的值
        /// </summary>
        public TagManager Tag
        {
            get
            {
                if (tag == null)
                {
                    tag = new TagManager();
                    tag.Context = context;
                }
                return tag;
            }
        }
    }
}
