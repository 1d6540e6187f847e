/*
 * Sends one command byte to the first HID device that matches a fixed vendor id and product id.
 * Each of the two static methods enumerates matching devices, takes the first one, wraps the byte
 * in a three-byte report and writes it. The two methods differ only in the ids they look up. Any
 * exception is logged and swallowed, and when no device matches nothing is sent and nothing is
 * logged.
 */
using com.milefen.dorvatro.util;
using HidLibrary;
using System;
using System.Linq;

namespace com.milefen.dorvatro.record
{
    public class HidLibrary
    {
        public static void WriteHidInfo_old(byte num)
        {
            try
            {

                var pid = 8; //我提取的灯光的pid  只要修改pid 就可以通过中断或者其他软件读到设备信息
                var vid = 8369;
                HidDevice chosenDevice = null;

                // Enumerate can return several matching devices, but only the first is used.
                var devices = HidDevices.Enumerate(vid, new[] { pid }).ToArray();
                if (devices.Length > 0)
                    chosenDevice = devices[0];

                if (chosenDevice != null)
                {
                    // The first two bytes are always zero and only the third byte carries the
                    // caller's value.
                    byte[] reportData = new byte[3] { 0x00, 0x00, num }; //将此处换成你需要的功能指令就行了
                    HidDeviceData data = new HidDeviceData(reportData, HidDeviceData.ReadStatus.Success);//发送 send

                    HidReport rp = new HidReport(3, data);//第一个参数 是发送的reportData  长度

                    chosenDevice.WriteReport(rp);//发送数据

                }
            }
            catch (Exception e)
            {
                LogUtil.log.Error("set SxArrayDev light error!", e);
            }
        }

        public static void WriteHidInfo(byte num)
        {
            try
            {

                var pid = 0x85dc; //我提取的灯光的pid  只要修改pid 就可以通过中断或者其他软件读到设备信息
                var vid = 0x152a;
                HidDevice chosenDevice = null;

                // Same lookup as above with a different id pair. An empty result skips the write
                // silently.
                var devices = HidDevices.Enumerate(vid, new[] { pid }).ToArray();
                if (devices.Length > 0)
                    chosenDevice = devices[0];

                if (chosenDevice != null)
                {
                    byte[] reportData = new byte[3] { 0x00, 0x00, num }; //将此处换成你需要的功能指令就行了
                    HidDeviceData data = new HidDeviceData(reportData, HidDeviceData.ReadStatus.Success);//发送 send

                    HidReport rp = new HidReport(3, data);//第一个参数 是发送的reportData  长度

                    chosenDevice.WriteReport(rp);//发送数据

                }
            }
            catch (Exception e)
            {
                LogUtil.log.Error("set SxArrayDev light error!", e);
            }
        }


    }
}
