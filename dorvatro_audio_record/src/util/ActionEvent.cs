/*
 * Plain data shapes for a JSON action message. ActionEvent adds a URL and a nested StartEvent to
 * the JSONObject serialization helpers.
 */
namespace com.milefen.dorvatro.util
{
    public class ActionEvent : JSONObject
    {
        public string action;
        public string url;
        public StartEvent startEvent;
    }
    public class StartEvent
    {
        public string url;

        public string aue;
        public string param;
        public string clientTag;
        public string audioTag;
        public string saveParam;
        public int isSendAudio;
    }
}
