/*
 * Declares the capture start, status, data check, stop, gain, query, light and release calls a
 * recording control implements.
 */
namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 采集数据-四路，厘米
    /// </summary>
    public interface IRecordControl
    {
        int start(int deviceId = 0);

        bool isRecording();
        bool onCheckData();

        int stop();
        void setVolume(int volume);

        void query(string query);

        void closeCueLight();

        void Disose();
    }
}
