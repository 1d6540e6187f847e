/*
 * Sends simple HTTP GET and JSON POST requests and reduces the outcome to a bool. The result is
 * true only for a 200 response, and false for any other status or any exception, which is logged.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace com.milefen.dorvatro.util
{
    public class HttpUtitl
    {


        public static bool get(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // All three timeouts are 3000 ms, so an unreachable or silent host ends in an
                // exception and a false result instead of an open-ended wait.
                request.Timeout = 3000;  //设置超时时间
                request.ContinueTimeout = 3000;  //设置超时时间
                request.ReadWriteTimeout = 3000;  //设置超时时间
                using (HttpWebResponse respone = (HttpWebResponse)request.GetResponse())
                {
                    // A success status other than 200, such as 204, returns false. Error statuses
                    // make GetResponse throw a WebException, which the catch logs.
                    if (respone.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("http get request error!", ex);
            }
            return false;
        }

        public static bool post(string url, string body)
        {
            try
            {
                LogUtil.Info("post request url =" + url + " body=" + body);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";

                // The charset is taken from Encoding.UTF8.WebName, so the declared encoding
                // matches the bytes produced for the payload.
                request.ContentType = "application/json;charset=" + Encoding.UTF8.WebName;
                byte[] payload = Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the string length; a body of two
                // Chinese characters takes six bytes.
                request.ContentLength = payload.Length;
                Stream writer = request.GetRequestStream();
                writer.Write(payload, 0, payload.Length);
                writer.Close();
                using (HttpWebResponse respone = (HttpWebResponse)request.GetResponse())
                {
                    if (respone.StatusCode == HttpStatusCode.OK)
                    {
                        LogUtil.Info("post request ok!");
                        return true;
                    }
                    else
                    {
                        LogUtil.Error("post request fail!");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("post request error!", ex);
            }
            return false;
        }
    }
}
