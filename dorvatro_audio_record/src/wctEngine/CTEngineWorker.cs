/*
 * Wraps the native engine calls. audioDataWrite and audioDataRead log any exception and turn it
 * into -1, while start, stop and reset pass straight through. Reads go into two 102400-byte caches
 * owned by the worker and are then copied into right-sized arrays, so the caches are reused on
 * every read of the same worker.
 */
using com.milefen.dorvatro.engine;
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.record.util;
using System;

namespace com.milefen.dorvatro.wctEngine
{
    /// <summary>
    /// 读取状态
    /// </summary>
    public class CT_STATUS
    {
        public const int CT_OUT_NONE = 0; //未拿到结果
        public const int CT_OUT_BEGIN = 1; //唤醒开始
        public const int CT_OUT_CONTINUE = 2; //唤醒中
        public const int CT_OUT_END = 3; //唤醒结束
        public const int CT_OUT_FINISH = 4; //流程结束
    }

    public class CTEngineWorker
    {
        private const int ERROR_NOT_INIT = 3302;
        private byte[] cacheBufffer = new byte[102400];//请注意缓存区大小，1s的数据量为wavLen，应确保不溢出（如果溢出可在相应的地方分配最大长度空间）
        private byte[] cacheBuffferPre = new byte[102400];//请注意缓存区大小，1s的数据量为wavLen，应确保不溢出（如果溢出可在相应的地方分配最大长度空间）

        /// <summary>
        /// 写音频数据到引擎
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="data"></param>
        /// <param name="dataLen"></param>
        /// <param name="nMicId"></param>
        /// <param name="nAlreadyWriteBytes"></param>
        /// <returns></returns>
        public long audioDataWrite(long ins, byte[] data, int dataLen, int nMicId, int nAlreadyWriteBytes)
        {
            // A null buffer returns -1 without calling the engine.
            if (data == null)
            {
                LogUtil.Debug("audio data is null ! nMicId =" + nMicId);
                return -1;
            }
            long ret;
            try
            {
                //开始音频数据写入
                ret = CTEngineCore.audioDataWrite(ins, nMicId, data, dataLen, nAlreadyWriteBytes);
            }
            catch (Exception ex)
            {
                LogUtil.Error("wct engine audio data write error !", ex);
                return -1;
            }
            return ret;
        }

        /// <summary>
        /// 读取录音操作
        /// </summary>
        /// <param name="nMicId">是取麦位的通道index</param>
        /// <param name="pOut"></param>
        /// <param name="outLen"></param>
        /// <param name="pOutPre">是取唤醒点前700ms-1200ms的数据</param>
        /// <param name="outLenPre"></param>
        /// <param name="ct_status"></param>
        /// <returns></returns>
        public long audioDataRead(long ins, ref int nMicId, ref byte[] pOut, ref int outLen, ref byte[] pOutPre, ref int outLenPre, ref int ct_status, ref int timeStart)
        {
            try
            {
                // The caller's pOut and pOutPre arrays are not given to the engine. It writes into
                // the caches, and outLen and outLenPre report how many bytes it wrote.
                long res = CTEngineCore.audioDataRead(ins, ref nMicId, cacheBufffer, ref outLen, cacheBuffferPre, ref outLenPre, ref ct_status, ref timeStart);
                             
                //尝试对pOut取无参短长度方便输出
                if (outLen > 0)
                {
                    pOut = new byte[outLen];
                    System.Array.Copy(cacheBufffer, 0, pOut, 0, outLen);
                }
                //尝试对pOutPre取无参短长度方便输出
                if (outLenPre > 0)
                {
                    pOutPre = new byte[outLenPre];
                    System.Array.Copy(cacheBuffferPre, 0, pOutPre, 0, outLenPre);
                }
                // The native result is returned as is; only an exception yields -1.
                return res;
                
            }
            catch (Exception ex)
            {
                LogUtil.Error("wct engine read data error !", ex);
                return -1;
            }
        }

        /// <summary>
        /// 开始唤醒
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="nMicId"></param>
        /// <returns></returns>
        public long start(long ins, int nMicId)
        {
            // There is no exception handling here, so a load failure reaches the caller.
            return CTEngineCore.start(ins, nMicId);
        }

        /// <summary>
        /// 停止唤醒
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="nMicId"></param>
        /// <returns></returns>
        public long stop(long ins,int nMicId)
        {
            return CTEngineCore.stop(ins, nMicId);
        }

        /// <summary>
        /// 重置
        /// </summary>
        /// <param name="ins"></param>
        /// <returns></returns>
        public long reset(long ins)
        {
            return CTEngineCore.reset(ins);
        }

        public CTEngineWorker()
        {
        }
    }
}
