/*
 * Wraps Windows networking calls. WinINet reports whether an Internet connection is present, DNS
 * supplies the host's first IPv4 address, and ARP resolves an IPv4 address to a MAC. The lookup
 * methods catch their own failures, log them and return a descriptive string instead of throwing,
 * so callers get text back either way.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.util
{
    public class NetManager
    {
        /// <summary>
        /// 枚举网络连接状态
        /// </summary>
        /// <param name="dwFlag">状态</param>
        /// <param name="dwReserved">保留，恒定为 0</param>
        /// <returns>为真则表示网络已连接; 为假则表示网络未连接</returns> 
        [DllImport("winInet.dll")]
        private static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        [DllImport("Iphlpapi.dll")]
        private static extern int SendARP(Int32 dest, Int32 host, byte[] mac, ref Int32 length);

        [DllImport("Ws2_32.dll")]
        private static extern Int32 inet_addr(string ip);

        /// <summary>
        /// 判断客户端与外部网络的连接状态
        /// </summary>
        /// <returns>为真则表示网络已连接; 为假则表示网络未连接</returns>
        public static bool isNetConnected()
        {
            int flags = 0;
 
            // Only the function's return value decides the result; the connection-type flags it
            // fills in are not used.
            bool conn = InternetGetConnectedState(ref flags, 0);
            if (!conn)
            {
                return false;
            }
            return true;

        }

        public static string GetIp0()
        {
            string ip = string.Empty;
            try
            {
                // The first InterNetwork entry in DNS order wins; when there is no IPv4 address
                // the result stays an empty string.
                foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (address.AddressFamily.Equals(AddressFamily.InterNetwork))
                    {
                        ip = address.ToString();
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                ip = "not find ip";
                LogUtil.Error(ip, ex);
            }
   
            return ip;
        }

        public static string GetMACByIP(string ip)
        {
            string mac = "";
            try
            {
                byte[] macBytes = new byte[6];
                // inet_addr packs the dotted string into the 32-bit network-order value that
                // SendARP expects.
                int intAddr = inet_addr(ip);
                int macLength = 6;
                // A zero source address lets Windows choose the interface; macLength goes in as
                // the buffer size, 6.
                int error = SendARP(intAddr, 0, macBytes, ref macLength);
                if (error != 0)
                {
                    // A non-zero result is a Win32 error code, and throwing it routes the failure
                    // to the catch, so the caller gets the failure text.
                    throw new System.ComponentModel.Win32Exception(error);
                }
                // Formats six bytes as hyphen-separated hex pairs such as "0A-1B-2C-3D-4E-5F".
                mac = BitConverter.ToString(macBytes, 0, 6);
            }
            catch(Exception ex)
            {
                mac = "by ip:" + ip + " not find mac";
                LogUtil.Error(mac, ex);
            }
            return mac;
        }

    }
}
