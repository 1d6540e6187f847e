/*
 * Base class that gives data types JSON serialization through JavaScriptSerializer, plus static
 * helpers for binary and typed JSON round trips. Every helper catches its exceptions and returns
 * null or default instead of throwing, so callers must check the result.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Script.Serialization;

namespace com.milefen.dorvatro.util
{
    public class JSONObject
    {
        public String toJSONString()
        {
            string res = null;
            try
            {
                JavaScriptSerializer serialize = new JavaScriptSerializer();
                // Serializes the runtime type of this, so subclass fields such as Config's
                // cur_device are included.
                res = serialize.Serialize(this);
            }
            catch (Exception ex)
            {
                LogUtil.Error(this + " to json error !", ex);
            }
            return res;
        }

        public static byte[] Serialize(object data)
        {
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream rems = new MemoryStream();
                formatter.Serialize(rems, data);
                return rems.GetBuffer();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static object Deserialize(byte[] data)
        {
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream rems = new MemoryStream(data);
                return formatter.Deserialize(rems);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static T Deserialize<T>(string jsonStr)
        {
            try
            {
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                return jsonSerializer.Deserialize<T>(jsonStr);
            }
            catch (Exception ex)
            {
                LogUtil.Error("load Config exception.", ex);
            }
            // Reached after any parse failure. default(T) is null for the class types used here,
            // and the log text mentions Config whatever T is.
            return default(T);
        }
    }
}
