/*
 * Holds lists of notification URLs for device plug changes, data-receive timeouts and lost
 * connections. Each list may hold several addresses.
 */
using System.Collections.Generic;

namespace com.milefen.dorvatro.util
{
    public class ApiAddressCfg
    {
        /// <summary>
        /// 云端用来通知设备插拔的状态，比如通知加载字体文件
        /// </summary>
        public List<string> inner_deviceChange_address;

        //录音端连接不到音频数据的消息通知（数据接收超时）
        public List<string> data_receive_timeout_address;

        //因为网络原因录音端的ws连接断开了
        public List<string> disconnected_address;
    }
}
