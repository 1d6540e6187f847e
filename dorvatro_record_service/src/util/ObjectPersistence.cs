using System;
using System.IO;
using System.Xml.Serialization;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// T must derive from ObjectPersistence&lt;T&gt; so the static loaders return the concrete
    /// type. The default file is the class name plus ".xml" in the application base directory, e.g.
    /// "Settings.xml".
    /// </summary>
    [Serializable]
    public class ObjectPersistence<T> where T : ObjectPersistence<T>, new()
    {
        public static T LoadAsXml()
        {
            String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, typeof(T).Name + ".xml");
            return LoadAsXml(path);
        }

        // Opens the XML file at the specified path to deserialize a new object of this type
        public static T LoadAsXml(string path)
        {
            try
            {
                var xml = new XmlSerializer(typeof(T));

                // Both a missing file and a deserialization error return null, so callers must
                // handle null.
                if (!File.Exists(path))
                    return null;

                using (var reader = new StreamReader(path))
                    return xml.Deserialize(reader) as T;

            }
            catch (Exception e)
            {
                LogUtil.Error("LoadAsXml error ! ", e);
                return null;
            }
        }

        // Serializes the instance into a new XML file
        public void SaveAsXml()
        {
            String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, typeof(T).Name + ".xml");
            SaveAsXml(path);
        }

        // Serializes the instance into an XML file at the specified path
        public void SaveAsXml(string path)
        {
            var xml = new XmlSerializer(typeof(T));

            // StreamWriter replaces an existing file. Errors here are not caught, unlike
            // LoadAsXml.
            using (var writer = new StreamWriter(path))
                xml.Serialize(writer, this);
        }
    }
}
