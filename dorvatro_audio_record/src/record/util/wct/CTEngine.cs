/*
 * Holds one engine instance handle from CTEngineCore.createIns. createIns first calls destory,
 * which resets any stored handle to 0, and then stores and returns the new one.
 */
using com.milefen.dorvatro.engine;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record.util.wct
{
    public class CTEngine
    {
        long mInstance = 0;

        public CTEngine()
        {
        }

        public long createIns(string binPath)
        {
            if (mInstance != 0)
            {
                destory();
            }
            mInstance = CTEngineCore.createIns(binPath);

            LogUtil.Debug("vad engine work create ins =" + mInstance);
            return mInstance;
        }

        public void destory()
        {
            if (mInstance != 0)
            {
                mInstance = 0;
            }
        }
    }
}
