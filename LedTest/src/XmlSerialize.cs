/*
 * Reads an object of type T from an XML file, or writes one to a file, through XmlSerializer over
 * a FileStream that is closed when done.
 */
using System.IO;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// 对象与 XML 文件互转；文件不存在时抛出异常
    /// </summary>
    public static class XmlSerialize
    {
        public static T XmlFileToObjct<T>(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
        }

        public static void ObjctToXmlFile<T>(T obj, string path)
        {
            using (FileStream fs = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(fs, obj);
            }
        }
    }
}
