// Stand-in for the maker's GalraNo.Audit.Transport library, which no registry serves. Written
// from AuditMessagingManager's calls: object (de)serialization for audit events, and the JSON
// message formatter that audit senders mark with a Formatter header.
using System.IO;
using System.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;

namespace GalraNo.Audit.Transport
{
    public static class TransportHelper
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        public static byte[] ObjectToByteArray(object value, bool isJson)
        {
            if (isJson)
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, JsonSettings));
            }

            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static object ByteArrayToObject(byte[] bytes, bool isJson)
        {
            if (isJson)
            {
                return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(bytes), JsonSettings);
            }

            using (var stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Writes and reads a message body as JSON that carries the body's type.
    /// </summary>
    public class MsmqJsonMessageFormatter : IMessageFormatter
    {
        public bool CanRead(Message message)
        {
            return message.BodyStream != null;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            return JsonConvert.DeserializeObject(new StreamReader(message.BodyStream, Encoding.UTF8).ReadToEnd(), TransportHelper.JsonSettings);
        }

        public void Write(Message message, object obj)
        {
            message.BodyStream = new MemoryStream(TransportHelper.ObjectToByteArray(obj, true));
        }

        public object Clone()
        {
            return new MsmqJsonMessageFormatter();
        }
    }
}
