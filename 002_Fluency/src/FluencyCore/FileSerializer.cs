using System.IO;
using System.Xml.Serialization;

namespace FluencyCore
{
    /// <summary>
    /// Reads Fluency documents in their stored form, an XML-serialized object.
    /// </summary>
    public static class FileSerializer
    {
        public static T Load<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
