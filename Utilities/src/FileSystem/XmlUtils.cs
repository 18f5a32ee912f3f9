/*
 * Round-trips an object through an XML file; Save and Load must use the same T, since each builds
 * its serializer from typeof(T).
 */
using System.IO;
using System.Xml.Serialization;

namespace Utilities.FileSystem
{
    /// <summary>
    /// Writes and reads objects as XML files with the XmlSerializer.
    /// </summary>
    public static class XmlUtils
    {
        public static void Save<T>(T obj, string fileName)
        {
            // FileMode.Create overwrites a file already at that path.
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        public static T Load<T>(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // Load throws when the file is missing or its XML doesn't fit T; the stream is
                // disposed either way.
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
