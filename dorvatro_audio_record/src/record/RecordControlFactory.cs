/*
 * Chooses between the single-device control and the multi-channel control from the configured
 * record_type.
 */
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    class RecordControlFactory
    {
        public static IRecordControl createRecordControl(Settings settings, AudioDataSend audioDataSend)
        {
            IRecordControl control = null;
            LogUtil.Info("record info " + settings.mConfig.cur_device.record_type);
            // "default", "inner" and "simple_no_status" give SimpleRecordControl; every other
            // value, null included, gives MultiRecordControl.
            if (settings.mConfig.cur_device.record_type == "default" || settings.mConfig.cur_device.record_type == "inner" || settings.mConfig.cur_device.record_type == "simple_no_status")
            {
                LogUtil.Info("use SimpleRecordControl");
                control = new SimpleRecordControl(settings, audioDataSend);
            }
            else
            {
                LogUtil.Info("use multlRecordControl");
                control = new MultiRecordControl(settings, audioDataSend);
            }
            return control;

        }
    }
}
