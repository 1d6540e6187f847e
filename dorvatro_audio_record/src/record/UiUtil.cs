/*
 * Formats recorder state for display and writes it into static fields on MainForm: volume levels,
 * microphone ids and elapsed time. It also turns the peak of 16-bit little-endian PCM into a
 * volume level from 0 to 7. setUiStoped resets the volume and time text.
 */
using com.milefen.dorvatro.util;
using Microsoft.DirectX.DirectSound;

namespace com.milefen.dorvatro.record
{
     public class UiUtil
    {
         /// <summary>
         /// 设置时长 音量  麦克风编号
         /// </summary>
         /// <param name="timeLen"></param>
         /// <param name="values"></param>
         /// <param name="micids"></param>
        public static void setUiInfo(long timeLen, int[] values, int[] micids)
        {
            // Every value gets a "0" prefix and values are joined with spaces, so [3, 12] becomes
            // "03 012".
            string vol = "";
            for (int i = 0; i < values.Length; i++)
            {
                if (i == 0)
                    vol += "0" + values[i];
                else
                    vol += " 0" + values[i];
            }

            string nMic = "";
            // Padding depends on the index, not on the value. The first id and indexes 1–8 get a
            // leading "0", and from index 9 on the id is used as is: [1, 2] becomes "01 02".
            for (int i = 0; i < micids.Length; i++)
            {
                if (i == 0)
                {
                    nMic += "0" + micids[i];
                }
                else
                {
                    if (i < 9)
                    {
                        nMic += " 0" + micids[i];
                    }
                    else
                    {
                        nMic += " " + micids[i];
                    }
                }
            }

            MainForm.mVolume = vol;
            MainForm.Volumes = values;
            MainForm.nMicid = nMic;
            MainForm.Micids = micids;

            // timeLen is in milliseconds.
            MainForm.mTime = getTimeString(timeLen);
        }


        /// <summary>
        /// 设置停止
        /// </summary>
        public static void setUiStoped()
        {
            MainForm.mVolume = "-";
            MainForm.mTime = "Not Started";
        }

        private static string getTimeString(long value)
        {

            // For example, 3725000 ms is 3725 s, which is 1 h 2 min 5 s and shows as "01:02:05".
            // Hours are not capped, so 100 h shows as "100:00:00".
            int totalSeconds = (int)(value / 1000);
            int hour = totalSeconds / 3600;
            int minute = (totalSeconds - hour * 3600) / 60;
            int second = totalSeconds % 60;

            string times = "";

            if (hour > 9)
            {
                times += hour.ToString();
            }
            else
            {
                times += "0" + hour;
            }

            if (minute > 9)
            {
                times += ":" + minute;
            }
            else
            {
                times += ":0" + minute;
            }

            if (second > 9)
            {
                times += ":" + second;
            }
            else
            {
                times += ":0" + second;
            }


            return times;
        }


        /// <summary>
        /// 计算最大值显示为音柱
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int getVolume(byte[] data)
        {
            short max = 0;
            int value = 0;
            // Bytes are read as little-endian pairs, and a trailing odd byte is ignored.
            for (int i = 0; i < data.Length - 1; i += 2)
            {
                byte low = data[i];
                byte high = data[i + 1];
                short sample = (short)((low & 0xFF) | ((high << 8) & 0xFF00));
                if (sample < 0)
                {
                    // Negating -32768 wraps back to -32768 in a short, so that sample never raises
                    // max.
                    sample = (short)(sample * -1);
                }
                if (max < sample)
                {
                    max = sample;
                }
            }

            // Thresholds map the peak to a level. For example, a peak of 12000 gives 4, and a peak
            // of 100 or less gives 0.
            if (max > 32000)
            {
                value = 7;
            }
            else if (max > 25000)
            {
                value = 6;
            }
            else if (max > 20000)
            {
                value = 5;
            }
            else if (max > 10000)
            {
                value = 4;
            }
            else if (max > 5000)
            {
                value = 3;
            }
            else if (max > 2000)
            {
                return 2;
            }
            else if (max > 100)
            {
                return 1;
            }
            return value;
        }



        /// <summary>
        /// Computes the same peak as getVolume over the first length bytes, so length must not
        /// exceed data.Length.
        /// </summary>
        public static short getMaxShort(byte[] data, int length)
        {
            short max = 0;
            for (int i = 0; i < length - 1; i += 2)
            {
                byte low = data[i];
                byte high = data[i + 1];
                short sample = (short)((low & 0xFF) | ((high << 8) & 0xFF00));
                if (sample < 0)
                    sample *= -1;
                if (max < sample)
                    max = sample;
            }
            return max;
        }



    }
}
