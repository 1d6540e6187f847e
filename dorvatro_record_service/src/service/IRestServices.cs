/*
 * Declares the WCF REST contract that RestController serves. Each operation maps a URI template
 * and an HTTP verb to a method and replies in JSON, except /log. The POST operations that take a
 * Stream receive the raw request body unparsed.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// Name sets the contract name that WCF publishes, which differs from the interface name.
    /// </summary>
    [ServiceContract(Name = "RestDemoServices")]
    public interface IRestServices
    {
        [OperationContract]
        [WebGet(UriTemplate = "/", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        QueryResult onQueryStatus();

        /// <summary>
        /// The {lang} placeholder binds to the lang query-string value; a request that omits it
        /// passes null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/enable?lang={lang}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        QueryDeviceCondig onQueryEnable(string lang);

        /// <summary>
        /// The only XML operation. Wrapped puts the returned object inside an extra element named
        /// after the operation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/log", ResponseFormat = WebMessageFormat.Xml, BodyStyle=WebMessageBodyStyle.Wrapped)]
        Object onGetRecordLog();

        [OperationContract]
        [WebInvoke(UriTemplate = "/api", Method = "POST",ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ActionResult onPostAction(Stream stream);

        [OperationContract]
        [WebGet(UriTemplate = "/devices", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        GetRecordDeviceResult getDevices();

        /// <summary>
        /// 获取设备数量
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "/deviceManager/deviceAmount", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DeviceManagerCount GetDeviceManagerCount();

        /// <summary>
        /// Declared as POST but takes no body parameter, so any body the client sends never reaches
        /// the method.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/deviceManager/deviceList", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DeviceListEntity GetDeviceListEntity();

        [OperationContract]
        [WebGet(UriTemplate = "/deviceManager/device", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DeviceEntity GetDeviceEntity();

        /// <summary>
        /// The Stream parameter receives the request body as sent; RestController reads it into a
        /// string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/deviceManager/start", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ActionResult StartRecord(Stream stream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/deviceManager/stop", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ActionResult StopRecord();
    }
}
