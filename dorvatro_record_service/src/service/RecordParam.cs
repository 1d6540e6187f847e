using System.Collections.Generic;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// StartEvent.param / setVolume / getVolume content: the device to record from.
    /// </summary>
    public class RecordParam
    {
        public string device_id;
        public string device_indexs;
        public int device_index;
        public int device_volume;
    }

    /// <summary>
    /// StartEvent.saveParam: whether the capture saves its PCM, appends, and for how long.
    /// </summary>
    public class SaveParam
    {
        public int isSave;
        public int isAppend;
        public int saveMaxDuration;
    }

    /// <summary>
    /// Answer of GET / and of the queryState action.
    /// </summary>
    public class QueryResult : JSONObject
    {
        public string action;
        public Config config;
        public string record_status;
        public string status;
        public int sub_error;
        public string sub_des;
        public string start_time;
        public string com_status;
        public string hid_status;
        public string audioTag;
        public string server_version;
        public string recordProc_version;
    }

    public class DeviceListItem : JSONObject
    {
        public string ip;
        public string mac;
        public string meeting_room;
        public string device_id;
        public string record_status;
        public string extend;
        public List<DeviceItem> device_list = new List<DeviceItem>();
    }
}
