using System.Collections.Generic;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.Controller.MultiLanguageConfig
{
    /// <summary>
    /// Device names per language, loaded from DeviceMultiLanguage.xml beside the exe
    /// (ObjectPersistence.LoadAsXml); queryEnable shows the name of the asked language.
    /// </summary>
    public class DeviceMultiLanguage : ObjectPersistence<DeviceMultiLanguage>
    {
        public List<DeviceLanguage> DeviceList;
    }

    public class DeviceLanguage
    {
        public string DeviceId;
        public List<LanguageText> LangList;
    }

    public class LanguageText
    {
        public string LangType;
        public string Text;
    }
}
