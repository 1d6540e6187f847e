/*
 * Owns one serial port. initCom records the name and baud rate, and reOpen builds a fresh 8N1
 * SerialPort with handlers and opens it. Data raised on the port's event thread is handed to
 * ReceiverCallBack subscribers. The shared mContext holds name, rate and is_init, and a reported
 * port error reopens the port with the stored settings.
 */
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.record.util;
using System;
using System.IO.Ports;

namespace com.milefen.dorvatro.util
{
    public class SerialPortUtil
    {
        /// <summary>
        /// 串口上下文
        /// </summary>
        public class ComStatusResult
        {
            //串口名称
            public string name;

            //波特率
            public int rate;

            //是否已经打开
            public bool is_init;

            //已接收数据
            public string text;
        }
        /// <summary>
        /// A single context is reused across reopens, so the name and rate survive closeCom and let
        /// reOpen rebuild the port.
        /// </summary>
        private ComStatusResult mContext = new ComStatusResult();

        //默认的波特率
        private static int DEF_RATE = 9600;

        private SerialPort mSerialPort;

        public SerialPortUtil()
        {
        }

        public void initCom(string comName, int rate)
        {

            // Names shorter than three characters, such as null, "" or "CO", are ignored and leave
            // any open port untouched.
            if (comName == null || comName.Length < 3)
            {
                LogUtil.Info("initCom not set param:" + comName);
                return;
            }
            mContext.name = comName;
            mContext.rate = rate;
            // A rate of 0 or below falls back to 9600, so initCom("COM3", 0) opens COM3 at 9600.
            if (mContext.rate <= 0)
                mContext.rate = DEF_RATE;

            reOpen();
        }
        private void reOpen()
        {
            if (mContext.is_init)
                closeCom();
            try
            {
                mSerialPort = new SerialPort(mContext.name,
                    mContext.rate,
                    Parity.None, 8, StopBits.One);

                // On a freshly created SerialPort the removals are no-ops; they only keep each
                // handler attached once.
                mSerialPort.DataReceived -= mPortReceive;
                mSerialPort.DataReceived += mPortReceive;

                mSerialPort.ErrorReceived -= mSerialPort_ErrorReceived;
                mSerialPort.ErrorReceived += mSerialPort_ErrorReceived;

                //5.2 设置串口插拔的事件回调
                mSerialPort.PinChanged -= mSerialPort_PinChanged;
                mSerialPort.PinChanged += mSerialPort_PinChanged;

                // Reads block for at most 1000 ms. RTS and DTR are set before Open, so the lines
                // are asserted as soon as the port opens.
                mSerialPort.ReadTimeout = 1000;
                mSerialPort.RtsEnable = true;
                mSerialPort.DtrEnable = true;
                mSerialPort.Open();
                mContext.is_init = true;
                LogUtil.Info("SerialPort Open Ok:" + mContext.name + ":" + mContext.rate);

            }
            catch (Exception ex)
            {
                // A failed Open leaves is_init false, so the receive handler ignores the port and
                // the next reOpen skips closing.
                mContext.is_init = false;
                LogUtil.Error("SerialPort error:" + mContext.name + ":" + mContext.rate, ex);
            }

        }

        /// <summary>
        /// 接收回调函数，异步
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mPortReceive(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!mSerialPort.IsOpen || !mContext.is_init)
                    return;

                // Reads the bytes buffered at this moment into a freshly allocated array, so
                // subscribers may keep the array they receive.
                int len = mSerialPort.BytesToRead;
                if (len <= 0)
                {
                    LogUtil.Debug("read BytesToRead count=0");
                    return;
                }
                readBuffer = new byte[len];
                len = mSerialPort.Read(readBuffer, 0, len);

                if (len <= 0)
                    return;

                //已接收数据
                if (this.ReceiverCallBack != null)
                {
                    this.ReceiverCallBack(this, new ReceiveDataArgs(readBuffer, mContext.name));
                }
                string readByte = ConverterHelper.byteToHexStr(readBuffer);
                LogUtil.Debug("read content=" + readByte);
            }
            catch (Exception ex)
            {
                LogUtil.Error("SerialPort read error", ex);
            }

        }

        public void closeCom()
        {
            try
            {
                // Cleared first, so a DataReceived event arriving during the close sees is_init
                // false and returns.
                mContext.is_init = false;
                if (mSerialPort != null)
                {
                    LogUtil.Info("com close! " + mContext.name);
                    mSerialPort.Close();
                    mSerialPort = null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("SerialPort close error:", ex);
            }
        }

        private void mSerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            LogUtil.Debug("mSerialPort_PinChanged:" + e.EventType);
        }

        private void mSerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            LogUtil.Error("mSerialPort_ErrorReceived:" + e.EventType);
            // Any reported error kind, such as frame, overrun or parity, triggers a full close and
            // reopen with the stored name and rate.
            this.reOpen();
        }

        private byte[] readBuffer;

        public event EventHandler<ReceiveDataArgs> ReceiverCallBack;
    }
}
