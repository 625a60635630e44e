using System;
using System.IO;
using System.Xml.Serialization;

namespace WELNEVEL.SystemEx.Utils
{
    public static class ObjectUtils
    {
        public static T DeserializeXML<T>(string xml) where T : class
        {
            return DeserializeXML(typeof(T), xml) as T;
        }

        /// <summary>
        /// Returns null where the text is not a serialized object of that type.
        /// </summary>
        public static object DeserializeXML(Type type, string xml)
        {
            try
            {
                using (StringReader reader = new StringReader(xml))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
