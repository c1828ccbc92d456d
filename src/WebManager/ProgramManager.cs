/*
 * Reads one program's definition by its code through the DataManager it is given. Properties and
 * EditElements query once and keep their result for the life of this object, while ListElements
 * and Subprograms query again on every read. EditTableName, PrimaryKey and ListTableName all read
 * the cached Properties row.
 */
using System.Data;

namespace altaTec.WebManager
{
    /// <summary>
    /// 程序定义：XT_CX（程序）、XT_CX_KJ（编辑控件）、XT_CX_LBKJ（列表控件）、XT_CX_ZCX（子程序）
    /// </summary>
    public class ProgramManager
    {
        private string code;
        private DataManager dm;
        private DataRow properties;
        private DataTable editElements;

        public ProgramManager(string code, DataManager dm)
        {
            this.code = code;
            this.dm = dm;
        }

        public string Code
        {
            get { return code; }
        }

        /// <summary>
        /// 程序属性（XT_CX的行：bt、json、LJGJZD、bjb、zj、lbb）
        /// </summary>
        public DataRow Properties
        {
            get
            {
                if (properties == null)
                {
                    // With no XT_CX row for the code, Rows[0] throws here on the first property
                    // read, not in the constructor.
                    properties = dm.ExecuteTable("select * from XT_CX where id=?", code).Rows[0];
                }
                return properties;
            }
        }

        public string EditTableName
        {
            get { return Properties["bjb"].ToString(); }
        }

        public string PrimaryKey
        {
            get { return Properties["zj"].ToString(); }
        }

        public string ListTableName
        {
            get { return Properties["lbb"].ToString(); }
        }

        public DataTable EditElements
        {
            get
            {
                if (editElements == null)
                {
                    // Ordered by xh and cached, so changes to XT_CX_KJ after the first read are
                    // not seen by this object.
                    editElements = dm.ExecuteTable("select * from XT_CX_KJ where cxid=? order by xh", code);
                }
                return editElements;
            }
        }

        public DataTable ListElements
        {
            get { return dm.ExecuteTable("select * from XT_CX_LBKJ where cxid=? order by xh", code); }
        }

        public DataTable Subprograms
        {
            // Unlike the element lists, no order is requested.
            get { return dm.ExecuteTable("select * from XT_CX_ZCX where cxid=?", code); }
        }
    }
}
