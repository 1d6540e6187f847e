/*
 * Keeps a growable byte array and a count of valid bytes at its front, used to append raw, numeric
 * or UTF-8 string data and to read ranges back out. Writes go after DataCount and enlarge the
 * array to an exact fit when space runs out. Clear(count) drops bytes from the front by shifting
 * the rest down. readBuffer copies out a range and, once the read offset reaches 100 KiB, discards
 * everything before that offset. Buffer and DataCount are public and settable, so DataCount must
 * stay within Buffer.Length for the methods to work.
 */
using com.milefen.dorvatro.util;
using System;

namespace com.milefen.dorvatro.record.util.buffer
{
    public class BufferManager
    {
        /// <summary>
        /// The backing array can be longer than DataCount; bytes past DataCount are leftovers or
        /// unused.
        /// </summary>
        public byte[] Buffer { get; set; }

        public int DataCount { get; set; }

        public BufferManager(int bufferSize)
        {
            DataCount = 0;
            Buffer = new byte[bufferSize];
        }
        /// <summary>
        /// 获取缓存数量
        /// </summary>
        public int GetDataCount()
        {
            return DataCount;
        }

        /// <summary>
        /// 获取缓存的剩余数量
        /// </summary>
        public int GetReserveCount()
        {
            return Buffer.Length - DataCount;
        }
        /// <summary>
        /// 清除缓存中的所有数据
        /// </summary>
        public void Clear()
        {
            DataCount = 0;
        }

        /// <summary>
        /// 清除缓存中指定数量的数据
        /// </summary>
        public void Clear(int count)
        {
            // Dropping at least DataCount bytes empties the buffer without touching the array.
            // Otherwise, for DataCount 10 and count 4, bytes 4-9 move to 0-5 and DataCount becomes
            // 6.
            if (count >= DataCount)
            {
                DataCount = 0;
            }
            else
            {
                for (int i = 0; i < DataCount - count; i++)
                {
                    Buffer[i] = Buffer[count + i];
                }
                DataCount -= count;
            }
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        private void WriteBuffer(byte[] buffer, int offset, int count)
        {
            // A failed copy, such as an offset past the end of the source, is logged and leaves
            // Buffer and DataCount unchanged.
            try
            {
                if (GetReserveCount() >= count)
                {
                    Array.Copy(buffer, offset, Buffer, DataCount, count);
                    DataCount += count;
                }
                else
                {
                    // Grows to DataCount + count. For example, with Length 10, DataCount 8 and
                    // count 5, the reserve is 2 and the new length is 10 + 5 - 2 = 13.
                    var LengthNew = Buffer.Length + count - GetReserveCount();
                    byte[] newBuffer = new byte[LengthNew];
                    //从源数组的某个索引开始复制元素到目标数组的指定索引：
                    Array.Copy(Buffer, 0, newBuffer, 0, DataCount);
                    Array.Copy(buffer, offset, newBuffer, DataCount, count);
                    DataCount += count;
                    Buffer = newBuffer;//数据更新
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("BufferManager WriteBuffer data error! offset=" + offset,e);
            }
        }

        /// <summary>
        /// 写入二进制数据
        /// </summary>
        public byte[] WriteBuffer(byte[] buffer)
        {
            WriteBuffer(buffer, 0, buffer.Length);
            // Returns the internal array itself, which can be longer than the valid data;
            // DataCount gives the valid length.
            return Buffer;
        }
        /// <summary>
        /// 写入short类型数据
        /// </summary>
        /// <param name="value"></param>
        /// <param name="convert">是否需要网络字节转换</param>
        private void WriteShort(short value, bool convert)
        {
            if (convert)
            {
                // Converts to big-endian before BitConverter, which emits the machine's own byte
                // order. Without convert, the bytes come out in host order.
                value = System.Net.IPAddress.HostToNetworkOrder(value);
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBuffer(buffer);
        }
        /// <summary>
        /// 写入int类型数据
        /// </summary>
        private void WriteInt(int value, bool convert)
        {
            if (convert)
            {
                value = System.Net.IPAddress.HostToNetworkOrder(value);
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBuffer(buffer);
        }
        /// <summary>
        /// 写入long类型数据
        /// </summary>
        private void WriteLong(long value, bool convert)
        {
            if (convert)
            {
                value = System.Net.IPAddress.HostToNetworkOrder(value);
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBuffer(buffer);
        }

        /// <summary>
        /// 写入string类型数据
        /// </summary>
        public byte[] WriteString(string value)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(value);
            WriteBuffer(buffer);
            return Buffer;
        }
        /// <summary>
        /// 读取指定的数据
        /// </summary>
        public byte[] readBuffer(int offset, int count)
        {
            // Returns null when the range does not fit in the valid data from offset.
            if (GetDataCount() - offset < count || Buffer.Length - offset < count)
            {
                return null;
            }
            else
            {
                byte[] data = new byte[count];

                Array.Copy(Buffer, offset, data, 0, count);
                //如果已经接受到的数据超过100K，则压缩，释放前100K空间
                if (offset >= 1024 * 100)
                {
                    // Keeps everything from offset to the end of the array, so any offsets the
                    // caller holds must drop by offset afterwards. For example, a read at 102400
                    // with DataCount 150000 leaves DataCount 47600, and the byte that was at
                    // 102400 is now at index 0.
                    int lenNew = Buffer.Length - offset;
                    byte[] newBuffer = new byte[lenNew];
                    Array.Copy(Buffer, offset, newBuffer, 0, lenNew);
                    Buffer = newBuffer;
                    // DataCount becomes the valid data left after offset.
                    DataCount -= offset;
                }
                return data;
            }
        }
    }
}
