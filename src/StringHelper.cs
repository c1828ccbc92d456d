/*
 * Small string parsers: they split at the first separator, cap a length, or pull one value from a
 * name=value list or a simple XML element.
 */
using System.Text.RegularExpressions;

namespace altaTec
{
    /// <summary>
    /// 字符串处理
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// 分隔符左边的部分，如"lcid.jdid"的lcid
        /// </summary>
        public static string GetLeftString(string s, string separator = ".")
        {
            // Only the first separator counts: "a.b.c" gives "a" here and "b.c" from
            // GetRightString. With no separator, both return the whole string.
            int p = s.IndexOf(separator);
            return p == -1 ? s : s.Substring(0, p);
        }

        /// <summary>
        /// 分隔符右边的部分，如"table.field"的field
        /// </summary>
        public static string GetRightString(string s, string separator = ".")
        {
            int p = s.IndexOf(separator);
            return p == -1 ? s : s.Substring(p + separator.Length);
        }

        /// <summary>
        /// 左边最多n个字符
        /// </summary>
        public static string GetSubString(string s, int n)
        {
            // A negative n makes Substring throw.
            return s.Length > n ? s.Substring(0, n) : s;
        }

        /// <summary>
        /// 参数串"name=value;name2=value2"（或以&amp;分隔）中name的值，没有时为""
        /// </summary>
        public static string GetParamValue(string s, string name)
        {
            // The name must start the string or follow ';' or '&', with spaces allowed, so
            // "xsystem=1" does not match "system". Example: "a=1; system=S2&b=3" gives "S2".
            Match m = Regex.Match(s, "(?:^|[;&])\\s*" + Regex.Escape(name) + "=([^;&]*)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// xml串中&lt;name&gt;元素的值，没有时为""
        /// </summary>
        public static string GetXmlValue(string xml, string name)
        {
            // Singleline lets the value span lines. The tag must carry no attributes, the first
            // element wins, and entities are returned undecoded.
            Match m = Regex.Match(xml, "<" + Regex.Escape(name) + ">(.*?)</" + Regex.Escape(name) + ">", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : "";
        }
    }
}
