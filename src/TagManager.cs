/*
 * Fills <#name#> placeholders in a template from the current Session first and then from a column
 * of the business row, so a session value hides a same-named field.
 */
using System.Data;
using System.Text.RegularExpressions;
using System.Web;

namespace altaTec
{
    /// <summary>
    /// 替换文本中的&lt;#名称#&gt;标签：先取Session，再取业务数据行的字段
    /// </summary>
    public class TagManager
    {
        public HttpContext Context { get; set; }

        public DataRow BusinessDataRow { get; set; }

        /// <summary>
        /// 替换标签
        /// </summary>
        /// <param name="text">含标签的文本</param>
        /// <param name="nullValue">找不到标签值时使用的文本</param>
        public string ReplaceExpression(string text, string nullValue)
        {
            // The match is non-greedy and not Singleline, so each tag ends at the first "#>" and
            // cannot span lines. DBNull fields become "", and unknown names become nullValue.
            return Regex.Replace(text, "<#(.+?)#>", m =>
            {
                string name = m.Groups[1].Value;
                if (Context != null && Context.Session != null && Context.Session[name] != null)
                {
                    return Context.Session[name].ToString();
                }
                if (BusinessDataRow != null && BusinessDataRow.Table.Columns.Contains(name))
                {
                    return BusinessDataRow[name].ToString();
                }
                return nullValue;
            });
        }
    }
}
