namespace com.milefen.dorvatro.record.util.net
{
    //数据上传接口
    public interface IDataSender
    {
        /// <summary>
        /// 连接
        /// </summary>
        void connect();
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="mid"></param>
        /// <returns></returns>
        int send(byte[] data, int length = 0, int mid = 0);
        /// <summary>
        /// 是否在线
        /// </summary>
        /// <returns></returns>
        bool isConnected();
        /// <summary>
        /// 关闭连接
        /// </summary>
        void close();
    }
}
