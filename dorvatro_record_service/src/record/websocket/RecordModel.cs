/*
 * Plain data holders for a reply: an integer result code plus devices, each with MAC and IP
 * strings.
 */
using System.Collections.Generic;

namespace com.milefen.dorvatro.record.websocket
{
    public class Result {
        public List<DevItem> device;
        public int result;
    }
    
    public class DevItem
    {
        public string mac { get; set; }
        public string ip { get; set; }
    }
}
