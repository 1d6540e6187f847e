/*
 * Event payload pairing received bytes with a source string. SerialPortUtil fills mIp with the
 * port name rather than an IP address.
 */
using System;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// 录音端接收数据的事件参数
    /// </summary>
    public class ReceiveDataArgs : EventArgs
    {
        //录音端收到的设备传过来的数据
        public ReceiveDataArgs(byte[] data, string ip)
        {
            this.mData = data;
            this.mIp = ip;
        }
        public byte[] mData
        {
            get; set;
        }

        //TCP通讯时会客户端的ip信息
        public string mIp
        {
            get; set;
        }
    }
}
