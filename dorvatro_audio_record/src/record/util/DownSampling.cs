/*
 * Wraps the native resampler in instance methods. createResample returns an int instance that
 * resampleData and destroyResample take back, and resampleData fills pOut up to nOutMax bytes and
 * returns the native result unchanged.
 */
using com.milefen.dorvatro.record.core;
namespace com.milefen.dorvatro.record.util
{
    /// <summary>
    /// 数据重采样，16k-》8k
    /// </summary>
    public class DownSampling
    {
        //resample
        public DownSampling()
        {
        }

        public int createResample(int sampleRate)
        {
            return LorriroRecordDll.resampleInit(sampleRate);
        }

        public void destroyResample(int ins)
        {
            LorriroRecordDll.resampleDinit(ins);
        }
        public int resampleData(int ins, byte[] pData, int nValue, byte[] pOut, int nOutMax)
        {
            return LorriroRecordDll.resample(ins, pData, nValue, pOut, nOutMax);
        }
    }
}
