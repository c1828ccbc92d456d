using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace altaTec.Address
{
    public static class AddressManager
    {
        /// <summary>
        /// 通过IP获取地址信息
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <returns>地址信息</returns>
        public static AddressInfo GetAddress(string ip)
        {
            string result = "";
            string url = "http://api.map.baidu.com/location/ip?ak=YOUR_BAIDU_AK&ip=" + ip + "&coor=bd09ll";

            string x, y;

            AddressInfo ai = new AddressInfo();

            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)http.GetResponse())
                using (StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                {
                    result = sr.ReadToEnd();
                }

                // If either key is absent, GetJsonValue returns an empty string, which IsNumeric
                // rejects, so the whole result becomes null.
                x = GetJsonValue(result, "\"x\":\"");
                y = GetJsonValue(result, "\"y\":\"");
                if (IsNumeric(x) && IsNumeric(y))
                {
                    ai.Address = ConvertUnicodeStringToChinese(GetJsonValue(result, ":{\"address\":\""));
                    ai.PointX = x;
                    ai.PointY = y;
                    ai.City = ConvertUnicodeStringToChinese(GetJsonValue(result, "\"city\":\""));
                    // Read as an unquoted value ending at the next comma, e.g. "city_code":315,
                    // yields 315.
                    ai.CityCode = GetJsonValue(result, "\"city_code\":", ",");
                    ai.Province = ConvertUnicodeStringToChinese(GetJsonValue(result, "\"province\":\""));


                }
                else
                {
                    ai = null;
                }

            }
            catch (Exception)
            {
                ai = null;
            }

            return ai;
        }

        /// <summary>
        /// 判断是不是数字
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNumeric(string value)
        {
            // Accepts an optional sign followed by digits with an optional point, or a point
            // followed by digits: "-3.14", "12." and ".5" pass; "", "1e5" and " 1" fail.
            return Regex.IsMatch(value, @"^[+-]?(\d+[.]?\d*|[.]\d+)$");
        }

        private static string GetJsonValue(string json, string name)
        {
            return GetJsonValue(json, name, "\"");
        }
        /// <summary>
        /// Returns the text between the first occurrence of name and the next occurrence of end
        /// after it, e.g. name "city":" on ..."city":"abc"... yields abc; later occurrences of the
        /// same key are ignored.
        /// </summary>
        private static string GetJsonValue(string json, string name, string end)
        {
            //没有此项时为""
            int index = json.IndexOf(name);
            if (index == -1)
            {
                return "";
            }
            index += name.Length;

            return json.Substring(index, json.IndexOf(end, index) - index);
        }

        private static string ConvertUnicodeStringToChinese(string unicodeString)
        {
            if (string.IsNullOrEmpty(unicodeString))
            {
                return string.Empty;
            }

            string outStr = unicodeString;

            Regex re = new Regex("\\\\u[0123456789abcdef]{4}", RegexOptions.IgnoreCase);


            foreach (Match match in re.Matches(unicodeString))
            {
                // Replace swaps every occurrence at once, so a repeated escape is already gone
                // when its later match is handled.
                outStr = outStr.Replace(match.Value, ConvertUnicodeStringToChar(match.Value).ToString());
            }

            return outStr;

        }

        private static char ConvertUnicodeStringToChar(string str)
        {
            return (char)int.Parse(str.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
        }

    }

}
