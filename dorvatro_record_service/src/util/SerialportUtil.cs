using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Threading;
using com.milefen.dorvatro.service;

namespace com.milefen.dorvatro.util
{
    public class SerialPortUtil
    {
        /// <summary>
        /// Result codes for a port that is not open and for a write that threw.
        /// </summary>
        public const int ERROR_COM_NOT_INIT = 50001;
        public const int ERROR_COM_WRITE = 50002;

        private const int MAX_BUFF_LEN = 1024;
        /// <summary>
        /// Read frames are formatted as decimal lists only for 'B', and writes are sent as text
        /// only for 'S'. Any other type, including an unset one, reads as text and writes as parsed
        /// byte lists.
        /// </summary>
        private const char TYPE_BYTE = 'B';
        private const char TYPE_STRING = 'S';
        private static int DEF_RATE = 9600;
        private const string FLAG_RESPONSE = "_response";
        private UdpSender mUdpSender;

        //定义端口，接收使用的串口名，发送的波特率等数据
        private SerialPort mSerialPort;

        /// <summary>
        /// Fill level of mReadBuff. In end-byte mode it carries across chunks, so a frame split
        /// over several reads is joined.
        /// </summary>
        private int mReadPos = 0;

        private ComStatusResult mContext = new ComStatusResult();

        // 临时串口数据索引
        private ConcurrentQueue<byte[]> _comReadBufferQueue;

        /// <summary>
        /// Parsed from the end field: a value of zero or more means frames end at that byte value,
        /// and a negative value -n means frames start at byte n.
        /// </summary>
        private int _endByteInt = 0;
        /// <summary>
        /// Taken from the id field "index:length"; together they set the minimum frame size checked
        /// before a frame is sent.
        /// </summary>
        private int _micIdIndex = 0;
        private int _micIdLength = 0;
        /// <summary>
        /// Accumulator for fixed-length mode, with comDataBuffLength valid bytes; it is only
        /// allocated when the end field contains '|'.
        /// </summary>
        private byte[] comDataBuff;
        private byte[] readBuffer;
        private int comDataBuffLength=0;

        private byte[] mReadBuff = new byte[MAX_BUFF_LEN];

        /// <summary>
        /// comName has the form "port,type,end,index:length", e.g. "COM3,B,13,2:4". With fewer than
        /// four fields only the port name is taken, and each chunk read is forwarded as one frame.
        /// </summary>
        public void initCom(String comName, int rate, int recvPort)
        {
            // A name that is too short leaves the port unopened, so the action methods report
            // ERROR_COM_NOT_INIT.
            if (comName == null || comName.Length < 3)
            {
                LogUtil.Debug("initCom not set param:" + comName);
                return;
            }

            string[] cs = comName.Split(',');
            mContext.name = cs[0];
            mContext.recv_port = recvPort;
            if (cs.Length >= 4)
            {
                mContext.type = cs[1][0];
                mContext.end = cs[2];
                // The form "begin|length", e.g. "AA|8", cuts frames purely by length 8; begin is
                // only logged. end becomes null, which routes reads to the fixed-length path. The
                // length must be positive, because zero makes the frame count divide by zero.
                if(mContext.end.Contains("|"))
                {
                    String[] ss = mContext.end.Split('|');
                    mContext.begin = ss[0];
                    mContext.length = Convert.ToInt16(ss[1]);
                    LogUtil.Info("com begin mask:" + mContext.begin +" length:" + mContext.length);
                    mContext.end=null;
                    comDataBuff = new byte[MAX_BUFF_LEN];
                }
                else if (!int.TryParse(mContext.end, out _endByteInt))
                {
                    _endByteInt = 0;
                }
                mContext.id_flag = cs[3];
                // Only the first '|' entry is used: "2:4" sets index 2 and length 4. Without a
                // colon, both values stay as they were.
                string[] ids = mContext.id_flag.Split('|');
                if (ids.Length > 0)
                {
                    string[] ks = ids[0].Split(':');
                    if (ks.Length >= 2)
                    {
                        _micIdIndex = Convert.ToInt16(ks[0]);
                        _micIdLength = Convert.ToInt16(ks[1]);
                    }
                }
            }

            // The sender is created before the port opens because every completed frame is pushed
            // to it.
            mUdpSender = new UdpSender("127.0.0.1", recvPort);
            mUdpSender.connect();
            mContext.rate = rate;
            // A zero or negative rate falls back to 9600.
            if (mContext.rate <= 0)
            {
                mContext.rate = DEF_RATE;
            }
            reOpen();
        }

        public ActionResult onComRead(String action)
        {
            // Re-sends the most recent frame text over UDP instead of reading the port. When
            // nothing has been received yet, it returns the default result without sending.
            ActionResult result = new ActionResult();
            result.action = action + FLAG_RESPONSE;
            if (!mContext.is_init)
            {
                result.code = ERROR_COM_NOT_INIT;
                return result;
            }

            if (String.IsNullOrEmpty(mContext.text))
            {
                return result;
            }

            try
            {
                byte[] bs = Encoding.Default.GetBytes(mContext.text);
                mUdpSender.send(bs, bs.Length);
            }
            catch (Exception ex)
            {
                LogUtil.Error("onComRead ", ex);
            }
            return result;
        }

        public ActionResult onComWrite(String action, String text)
        {
            ActionResult result = new ActionResult();
            result.action = action + FLAG_RESPONSE;
            if (!mContext.is_init)
            {
                result.code = ERROR_COM_NOT_INIT;
                return result;
            }
            try
            {
                // Only type 'S' writes the text as is. Any other type parses text such as "1,2
                // 255" into bytes, and a non-byte entry makes the write fail with ERROR_COM_WRITE.
                if (TYPE_STRING == mContext.type)
                {
                    mSerialPort.Write(text);
                }
                else
                {
                    byte[] bs = stringToByte(text);
                    mSerialPort.Write(bs, 0, bs.Length);
                }
                LogUtil.Debug("onComWrite ok:" + mContext.type + " " + text);
            }
            catch (Exception e)
            {
                result.code = ERROR_COM_WRITE;
                result.desc = e.Message;
                LogUtil.Error("onComWrite " + mContext.type + "(" + text + ")", e);
            }

            return result;
        }

        public ComStatusResult onComQuery()
        {
            // Snapshots the partly collected frame into buff and returns mContext itself, so the
            // caller sees the live status object, including sn and the text of the last sent
            // frame.
            string buff = "";
            if (TYPE_BYTE == mContext.type)
            {
                buff = byteToIntString(mReadBuff, mReadPos);
            }
            else
            {
                buff = byteToString(mReadBuff, mReadPos);
            }
            mContext.buff = buff;

            return mContext;
        }
        public void closeCom()
        {
            try {
                // Cleared first, so the read handler and the queue worker stop at their next
                // check.
                mContext.is_init = false;
                if (null != mSerialPort)
                {
                    mSerialPort.Close();
                    mSerialPort = null;
                }
            }catch(Exception e)
            {
                LogUtil.Error("SerialPort close error:", e);
            }
        }

        // 串口监听程序
        private void mPortReceive(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!mSerialPort.IsOpen || !mContext.is_init)
                {
                    return;
                }

                int bytes = mSerialPort.BytesToRead;
                if (bytes <= 0)
                {
                    return;
                }
                readBuffer = new byte[bytes];
                bytes = mSerialPort.Read(readBuffer, 0, bytes);
                if (bytes <= 0)
                {
                    return;
                }
                LogUtil.Debug("read buff=" + byteToIntString(readBuffer, bytes));
                // end is non-null both in end-byte or start-byte mode and in the no-framing
                // default, where it is an empty string; in these cases chunks are queued as they
                // arrived.
                if (null != mContext.end)
                {
                    byte[] b = new Byte[bytes];
                    Array.Copy(readBuffer, b, bytes);
                    _comReadBufferQueue.Enqueue(b);
                    LogUtil.Debug("type:end,read buff=" + b.ToString());
                }else
                {
                    // Fixed-length mode: with length 4, a 10-byte read queues two 4-byte frames
                    // and moves the remaining 2 bytes to the front of a new buffer, and the loop
                    // then ends because 2 < 4. A chunk that would carry the buffer past
                    // MAX_BUFF_LEN makes the copy throw; the catch logs it and that chunk is
                    // dropped.
                    Array.Copy(readBuffer, 0, comDataBuff, comDataBuffLength, bytes);
                    comDataBuffLength = comDataBuffLength + bytes;

                    while (comDataBuffLength >= mContext.length)
                    {
                        int frameCount = comDataBuffLength / mContext.length;
                        for (int i = 0; i < frameCount; i++)
                        {
                            byte[] b = new Byte[mContext.length];
                            Array.Copy(comDataBuff, i * mContext.length, b, 0, mContext.length);
                            _comReadBufferQueue.Enqueue(b);
                            LogUtil.Debug("type:begin,read buff=" + byteToIntString(b, mContext.length));
                            comDataBuffLength = comDataBuffLength - mContext.length;
                        }
                        byte[] leftover = new Byte[comDataBuffLength];
                        Array.Copy(comDataBuff, frameCount * mContext.length, leftover, 0, comDataBuffLength);
                        comDataBuff = new byte[MAX_BUFF_LEN];
                        Array.Copy(leftover, 0, comDataBuff, 0, comDataBuffLength);
                    }

                }

            }
            catch (Exception ex)
            {
                LogUtil.Error("SerialPort read error",ex);
            }
        }
    
        private void ProcessQueue(object param)
        {
            // Runs until closeCom clears is_init or a reopen gives a new queue. It polls the queue
            // without waiting.
            while (mContext.is_init && param == _comReadBufferQueue)
            {
                try
                {
                    byte[] block;
                    if (_comReadBufferQueue != null && _comReadBufferQueue.TryDequeue(out block))
                    {
                        // An empty end (no framing) or a null end (fixed-length frames already
                        // cut) sends each queued block whole, as one frame.
                        if(null == mContext.end || 0 == mContext.end.Length)
                        {
                            Array.Copy(block, mReadBuff, block.Length);
                            mReadPos = block.Length;
                            sendBuffer();
                            LogUtil.Debug("read without endFlag buff=" + byteToIntString(mReadBuff, mReadPos) + ",sn=" + mContext.sn + " txt=" + mContext.text);
                        }else
                        {
                            for (int i = 0; i < block.Length; i++)
                            {
                                // A frame that reaches MAX_BUFF_LEN without a terminator restarts
                                // at position 0, overwriting what was collected.
                                if (mReadPos >= MAX_BUFF_LEN)
                                {
                                    mReadPos = 0;
                                }
                                // 结尾为结束标志的情况，检测到结束字符再送出结果
                                if (_endByteInt >= 0)
                                {
                                    mReadBuff[mReadPos++] = block[i];
                                    if (Convert.ToInt32(mReadBuff[mReadPos-1]) == _endByteInt)
                                    {
                                        // End-byte mode, e.g. end 13 and id "2:4": the bytes 1 2 3
                                        // 4 5 6 13 reach 7 ≥ 6 and are sent, while the bytes 5 13
                                        // reach only 2 and are dropped. A negative index -k
                                        // requires just k bytes.
                                        if(mReadPos >= (_micIdIndex>=0 ? _micIdIndex+_micIdLength : 0-_micIdIndex))
                                        {
                                            sendBuffer();
                                        }
                                        mReadPos = 0;
                                    }
                                } // 起始（结束）为标志结束的情况，检测到开头再发送
                                else
                                {

                                    // Start-byte mode, e.g. end -170 and id "0:5": byte 170
                                    // restarts the frame. Once five bytes are collected, they are
                                    // sent only if the first one is 170, and either way collection
                                    // restarts.
                                    if(Convert.ToInt32(block[i]) == 0-_endByteInt)
                                    {
                                        mReadPos = 0;
                                    }
                                    mReadBuff[mReadPos] = block[i];
                                    mReadPos++;
                                    // 检查到开头
                                    if (mReadPos >= (_micIdIndex + _micIdLength))
                                    {
                                        // 调整位置
                                        if (Convert.ToInt32(mReadBuff[0]) == 0 - _endByteInt)
                                        {
                                            sendBuffer();
                                        }
                                        mReadPos = 0;
                                    }
                                }
                            }// end for
                            LogUtil.Debug("read byte buff=" + byteToIntString(mReadBuff, mReadPos) + ",sn=" + mContext.sn + " txt=" + mContext.text);
                        }
                    }

                }catch
                {
                }
            }
            
        }

        private void sendBuffer()
        {
            // Formats mReadBuff up to mReadPos by type, resets the position, stores the text as
            // the last frame, increments sn and sends the text to the local UDP port.
            string buff = "";
            if (TYPE_BYTE == mContext.type)
            {
                buff = byteToIntString(mReadBuff, mReadPos);
            }
            else
            {
                buff = byteToString(mReadBuff, mReadPos);
            }
            mReadPos = 0;
            mContext.text = buff;
            mContext.sn++;
            byte[] result = Encoding.Default.GetBytes(mContext.text);
            mUdpSender.send(result, result.Length);
        }

        private bool isFindEnd()
        {
            bool ret = false;
            string buff = "";
            if (TYPE_BYTE == mContext.type)
            {
                buff = byteToIntString(mReadBuff, mReadPos);
            }
            else
            {
                buff = byteToString(mReadBuff, mReadPos);
            }
            // In byte mode, the buffer "10 20 13" matches end "13" thanks to the leading space. A
            // one-value buffer never matches, because no space precedes its value.
            if ((null != buff) && (null != mContext.end) && (buff.EndsWith(" " + mContext.end)))
            {
                ret = true;
            }
            return ret;
        }

        private byte[] stringToByte(String buffer)
        {
            if (null == buffer)
            {
                return new byte[0];
            }
            // Commas and spaces both separate values, e.g. "1,,2" gives bytes 1, 2. An entry that is
            // not a byte fails the whole write.
            buffer = buffer.Replace(',', ' ').Trim();
            string[] bts = buffer.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[bts.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                try
                {
                    bytes[i] = Convert.ToByte(bts[i]);
                }
                catch(Exception e)
                {
                    LogUtil.Debug("to byte error:" + bts[i], e);
                    throw;
                }
            }
            return bytes;
        }

        private string byteToIntString(byte[] data,int length)
        {
            if (null == data)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // The bytes {1, 13} become "1 13"; the trailing space is trimmed.
            for (int i = 0; i < length; i++)
            {
                int n = data[i];
                sb.Append(n);
                sb.Append(' ');
            }
            return sb.ToString().Trim();
        }


        private string byteToString(byte[] data, int length)
        {
            return Encoding.Default.GetString(data, 0, length);
        }
        
        private void reOpen()
        {
            // An open port is closed before a new one is built. The old worker leaves its loop
            // once it sees is_init cleared or its queue replaced.
            if (mContext.is_init)
            {
                closeCom();
            }

            try
            {
                // 8 data bits, no parity and one stop bit; RTS and DTR are raised before the port
                // opens.
                mSerialPort = new SerialPort(mContext.name, mContext.rate, Parity.None, 8, StopBits.One);
                mSerialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(this.mPortReceive);
                mSerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.mPortReceive);
                mSerialPort.ErrorReceived -= mSerialPort_ErrorReceived;
                mSerialPort.ErrorReceived += mSerialPort_ErrorReceived;
                mSerialPort.PinChanged -= mSerialPort_PinChanged;
                mSerialPort.PinChanged += mSerialPort_PinChanged;
                mSerialPort.ReadTimeout = 1000;
                mSerialPort.RtsEnable = true;
                mSerialPort.DtrEnable = true;
                mSerialPort.Open();
                mContext.is_init = true;
                // A fresh queue for each open is handed to the new worker as its identity, and a
                // worker holding an older queue leaves its loop.
                _comReadBufferQueue = new ConcurrentQueue<byte[]>();
                ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessQueue), _comReadBufferQueue);
                LogUtil.Debug("SerialPort Open Ok:" + mContext.name + ":" + mContext.rate);
            }
            catch (Exception e)
            {
                // On failure, desc keeps the error text, and the action methods return
                // ERROR_COM_NOT_INIT until a later reOpen succeeds.
                mContext.is_init = false;
                mContext.desc = e.Message;
                LogUtil.Error("SerialPort error:" + mContext.name + ":" + mContext.rate,e);
            }
        }

        public void checkAndRetryOpenCom()
        {
            // Returns early only when is_init is set and the port reports open. A port that is
            // closed or not flagged initialised is rebuilt, and a null port throws here, is logged
            // and falls through to reOpen.
            if (null == mSerialPort || mContext.is_init )
            {
                try
                {
                    if (mSerialPort.IsOpen)
                    {
                        return;
                    }
                }catch(Exception e)
                {
                    LogUtil.Error("SerialPort error:" + mContext.rate, e);
                }
            }

            reOpen();
        }

        private void mSerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            LogUtil.Debug("mSerialPort_PinChanged:" + e.EventType);
        }

        private void mSerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            LogUtil.Error("mSerialPort_ErrorReceived:" + e.EventType);
            // Any serial error rebuilds the port and the worker from the saved settings.
            reOpen();
        }

        /// <summary>
        /// Shared settings and status: sn counts the frames sent, text is the last sent frame, buff
        /// is the snapshot taken by onComQuery, and desc holds the last open error.
        /// </summary>
        public class ComStatusResult
        {
            
            public String name;
            public int rate;
            public bool is_init;
            public char type;
            /// <summary>
            /// Empty by default, which means no framing when initCom receives fewer than four
            /// fields.
            /// </summary>
            public String end = "";
            public String begin;
            public int length;
            public String id_flag;
            public int sn;
            public String text;
            public String buff;
            public String desc;
            public int recv_port;
        }
    }
}
