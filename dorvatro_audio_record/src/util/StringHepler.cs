/*
 * Helper routines for hex text and bytes, JSON serialization, UTF-8 encoding, integer parsing and
 * extracting delimited fragments from text. Most methods catch their own exceptions and return
 * null, 0 or -1 instead of throwing. Several methods keep their builder and result in static
 * fields that every caller shares. The JSON methods reuse one lazily created JavaScriptSerializer.
 * GetStringList calls getSubString repeatedly, cutting the input after each match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// string 常用操作
/// </summary>
namespace com.milefen.dorvatro.util
{
    public class StringHepler
    {
        /// <summary>
        /// Static scratch state for ByteToString16; each call resets StringOut and replaces sb
        /// before using them.
        /// </summary>
        private static string StringOut = null;
        private static StringBuilder sb = null;
        /// <summary>
        /// 16进制字符串转换为字节
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] String16ToByte(string s)
        {
            byte[] bytes = null;
            try
            {
                // Spaces are removed first, so "0A 1F" is parsed as "0A1F" and yields {0x0A,
                // 0x1F}.
                s = s.Replace(" ", "");
                if (s.Length % 2 != 0)
                    s = s ?? "";

                // Integer division drops the last character of an odd-length string: "ABC" yields
                // {0xAB}.
                bytes = new byte[s.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                }
            }
            catch (Exception )
            {
                bytes = null;
            }
            // Returns null on null input or bad hex, also when parsing fails midway.
            return bytes;
        }
        /// <summary>
        /// 字节转换为16进制字符串(十转16）
        /// </summary>
        /// <param name="InBytes"></param>
        /// <returns></returns>
        public static String ByteToString16(byte[] InBytes)
        {
            StringOut = null;
            try
            {
                // Null input throws inside the try and leaves StringOut null, while an empty array
                // yields "".
                sb = new StringBuilder();
                foreach (byte InByte in InBytes)
                    sb.Append(String.Format("{0:X2}", InByte));
                StringOut = sb.ToString().ToUpper();
            }
            catch
            {
            }

            return StringOut;
        }

        public static int To10(string s)
        {
            int result = 0;
            try
            {
                // Parses base 16: "1A" gives 26 and "FFFFFFFF" gives -1. Invalid text gives 0, the
                // same result as "0".
                result = Convert.ToInt32(s, 16);
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }
        #region "Json相关"

        /// <summary>
        /// Shared by the JSON and array helpers below; each call clears the result fields before
        /// filling them.
        /// </summary>
        private static string _resString = null;
        private static JavaScriptSerializer serializer = null;
        private static StringBuilder _strBuilder = null;
        private static byte[] _resBytes = null;


        /// <summary>
        /// 对象序列化成Json字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToJsonString(object obj)
        {
            _resString = null;
            try
            {
                // The serializer is created on first use and then reused by both JSON methods.
                if (serializer == null) serializer = new JavaScriptSerializer();
                _strBuilder = new StringBuilder();
                serializer.Serialize(obj, _strBuilder);
                _resString = _strBuilder.ToString();
            }
            catch (Exception ex)
            {
                LogUtil.Error("object to json error!", ex);
            }
            return _resString;

        }

        /// <summary>
        /// 对象序列化成Json字节数组
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static byte[] ObjectToJsonBytes(object obj)
        {
            _resBytes = null;
            _resString = null;
            try
            {
                if (serializer == null) serializer = new JavaScriptSerializer();
                _strBuilder = new StringBuilder();
                serializer.Serialize(obj, _strBuilder);
                _resString = _strBuilder.ToString();
                // The bytes are the UTF-8 encoding of the same JSON text that ObjectToJsonString
                // would return.
                _resBytes = Encoding.UTF8.GetBytes(_resString);
            }
            catch (Exception ex)
            {
                LogUtil.Error("object to json bytes error!", ex);
            }
            return _resBytes;
        }

        #endregion

        public static byte[] StringBytes(string s)
        {
            try
            {
                // Null input makes GetBytes throw, which becomes a null result.
                return Encoding.UTF8.GetBytes(s);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 将整型数组装换成字符串
        /// </summary>
        /// <param name="array"></param>
        /// <param name="spitchar"></param>
        /// <returns></returns>
        public static string intArrayToString(int[] array, char spitchar)
        {
            _resString = null;
            try
            {
                _strBuilder = new StringBuilder();
                for (int i = 0; i < array.Length; i++)
                {
                    _strBuilder.Append(array[i].ToString());
                    // The separator goes only between items: {1, 2, 3} with ',' gives "1,2,3", and
                    // an empty array gives "".
                    if (i != array.Length - 1) _strBuilder.Append(spitchar);
                }
                _resString = _strBuilder.ToString();
            }
            catch (Exception)
            {
            }
            return _resString;
        }


        /// <summary>
        ///  找到全部指定开头和结尾的字符串
        /// </summary>
        /// <param name="strfull"></param>
        /// <param name="strhead"></param>
        /// <param name="strfoot"></param>
        /// <returns></returns>
        public static List<string> GetStringList(string strfull, string strhead, string strfoot)
        {
            var strList = new List<string>();
            bool continueflag = true;
            while (continueflag)
            {
                string tempstr = "";
                int endindex = -1;
                tempstr = StringHepler.getSubString(strfull, strhead, strfoot, ref endindex);
                // An empty fragment ends the scan, so "<a></a><a>x</a>" yields no items even
                // though the later pair holds text.
                if (endindex > -1 && tempstr != "")
                {
                    // Matching ignores case, but each stored item is rebuilt from strhead and
                    // strfoot as passed, not from the casing found in the text.
                    strList.Add(string.Format("{0}{1}{2}", strhead, tempstr, strfoot));
                    // endindex is the foot's index in the current text, so the next search starts
                    // just after that foot. For example, "<a>1</a><a>2</a>" finds "1" with its
                    // foot at index 4, continues on "<a>2</a>", finds "2" and then stops, giving
                    // two items.
                    strfull = strfull.Substring(endindex + strfoot.Length);
                }
                else
                {
                    continueflag = false;
                }
            }
            return strList;
        }

        public static string getSubString(string strfull, string strhead, string strfoot, ref int end)
        {
            string str = "";
            int start = strfull.IndexOf(strhead, StringComparison.OrdinalIgnoreCase);
            if (start > -1)
            {
                // The foot is searched for only after the head, so a foot that appears before the
                // head is ignored.
                int end1 = strfull.IndexOf(strfoot, start + strhead.Length, StringComparison.OrdinalIgnoreCase);
                if (end1 > -1)
                {
                    str = strfull.Substring(start + strhead.Length, end1 - start - strhead.Length);
                }
                // end receives -1 when the head is found but no foot follows it; when no head is
                // found, end keeps the caller's value.
                end = end1;
            }
            return str;
        }

        /// <summary>
        /// 转换为int
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int toInt(string s)
        {
            // -1 is returned both for the text "-1" and for any input that cannot be parsed; the
            // failure case is also logged.
            int res = -1;
            try
            {
                res = int.Parse(s);
            }
            catch (Exception ex)
            {
                LogUtil.Error("string to int error!", ex);
            }
            return res;
        }
    }
}
