/*
 * Sends HTTP requests through RestSharp and returns the response body as a string. The GET and
 * POST wrappers both forward to ExecuteRequest with a fixed 5000 ms timeout. ExecuteRequest builds
 * a new client for each call, adds an Accept header and any caller headers, attaches a JSON body
 * when one is given, and executes the request synchronously. It then passes the response to
 * DoHttpResponseStatus before returning Content. That step blanks the content of a 404 response,
 * so callers get "" instead of the server's body.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;

namespace Common.CommonUtil
{
    public class HttpHelper
    {
        /// <summary>
        /// 发起请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="obj">body请求数据</param>
        /// <param name="headerParams">头部参数</param>
        /// <param name="method">请求方式</param>
        /// <param name="withCookie">是否需要cookie</param>
        /// <param name="timeOut">请求超时</param>
        /// <returns>返回请求结果</returns>
        public static string ExecuteRequest(string url, object obj, Dictionary<string, string> headerParams, RestSharp.Method method, bool withCookie = false, int timeOut = 5000)
        {
            var request = new RestRequest(method);
            var client = new RestClient(url);
            // A timeout of zero or below leaves the client's default timeouts in place.
            if (timeOut > 0)
            {
                client.Timeout = timeOut;
                client.ReadWriteTimeout = timeOut;
            }
            request.AddHeader("Accept", "*/*");
            if (headerParams != null && headerParams.Count > 0)
            {
                foreach (var item in headerParams)
                {
                    request.AddHeader(item.Key, item.Value);
                }
            }
            // A null body sends no payload, which is how the GET wrapper calls this.
            if (obj != null)
                request.AddJsonBody(obj);
            if (method == Method.POST || method == Method.PUT || method == Method.PATCH)
                request.RequestFormat = DataFormat.Json;
            var restResponse = client.Execute(request);
            DoHttpResponseStatus(restResponse, url);
            return restResponse.Content;
        }

        public static string ExecuteGetRequest(string url, Dictionary<string, string> headerParams, bool withCookie = false)
        {
            return ExecuteRequest(url, null, headerParams, Method.GET, withCookie, 5000);
        }

        public static string ExecutePostRequest(string url, Object obj, Dictionary<string, string> headerParams, bool withCookie = false)
        {
            return ExecuteRequest(url, obj, headerParams, Method.POST, withCookie, 5000);
        }

        /// <summary>
        /// 处理返回状态码
        /// </summary>
        /// <param name="restResponse"></param>
        private static void DoHttpResponseStatus(IRestResponse restResponse, string url)
        {
            if (restResponse.StatusCode == HttpStatusCode.OK)
                return;
            // Only NotFound is changed here; any other status that is not OK falls through, and
            // its Content is returned unchanged.
            switch (restResponse.StatusCode.ToString())
            {
                case "NotFound":
                    restResponse.Content = "";
                    break;
            }
        }
    }
}
