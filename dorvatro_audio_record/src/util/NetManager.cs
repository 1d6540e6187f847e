using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// ip,mac
    /// </summary>
    public class NetManager
    {
        //******************************************************************
        // to check if the internet is connected 
        //******************************************************************
        [DllImport("winInet.dll")]
        private static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        //*************************************
        //get local mac by ip 
        //*************************************
        [DllImport("Iphlpapi.dll")]
        private static extern int SendARP(Int32 dest, Int32 host, byte[] mac, ref Int32 length);
        [DllImport("Ws2_32.dll")]
        private static extern Int32 inet_addr(string ip); //string to IPADDR

        /// <summary>
        /// Loopback is treated as always reachable so local-only setups skip the system internet
        /// check.
        /// </summary>
        public static  bool isNetConnected(string ip)
        {
            if (ip == "127.0.0.1")   //127.0.0.1
            {
                return true;
            }
            int flags = 0;
            // The connection flags written into flags are ignored; only the boolean result decides.
            if (!InternetGetConnectedState(ref flags, 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get Local ip address
        /// </summary>
        /// <returns></returns>
        public static string GetIp0()
        {
            // Stays empty when the host has no IPv4 address, so callers must handle an empty
            // string as well as the error text.
            string ipStr = string.Empty;
            try
            {
                foreach (IPAddress ipa in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    // Compares the enum name as text; "InterNetwork" means IPv4, and the first
                    // such address wins.
                    if (ipa.AddressFamily.ToString() == "InterNetwork")
                    {
                        ipStr = ipa.ToString();
                        break;
                    }
                }
            }
            catch
            {
                // On a DNS failure a readable message is returned instead of an address, so the
                // result is not always a valid IP.
                ipStr = "not find ip";
            }
            return ipStr;
        }


        /// <summary>
        /// get local mac by ip
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static string GetMACByIP(string ip)
        {
            string mac = "";
            try
            {
                Byte[] macAddr = new Byte[6];
                Int32 ldest = inet_addr(ip); //目的ip
                Int32 lhost = 0;      //本地ip
                Int32 macLen = 6;
                // The result code is not checked, so a failed lookup still yields six zero bytes
                // formatted as a MAC.
                Int32 result = SendARP(ldest, lhost, macAddr, ref macLen);
                // Formats as six hex pairs separated by dashes.
                mac = BitConverter.ToString(macAddr, 0, 6);  //转换成string类型
            }
            catch
            {
                mac = "by ip:" + ip + " not find mac";
            }
            return mac;
        }
    }
}
