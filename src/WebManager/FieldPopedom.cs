/*
 * Decides whether the permission user may write a field. Super users always may; anyone else may
 * only when XT_ZDQX holds no rule for the control and that user.
 */
namespace altaTec.WebManager
{
    /// <summary>
    /// 字段权限：XT_ZDQX中有(控件,用户)的规则时该用户不可写此字段；超级用户都可写
    /// </summary>
    public class FieldPopedom
    {
        private InstanceManager instance;

        public FieldPopedom(InstanceManager instance)
        {
            this.instance = instance;
        }

        public bool PERMISSION_WRITE(string fieldName, string kjid)
        {
            if (instance.Context.Session["superman"] != null && instance.Context.Session["superman"].ToString() == "1")
            {
                return true;
            }
            // count(*) always returns one row, so the text is "0" exactly when no rule matches.
            return instance.SystemDataManager.ExecuteScalar("select count(*) from XT_ZDQX where kjid=? and ryid=?", kjid, instance.PopedomUserID).ToString() == "0";
        }
    }
}
