using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SeaOfMarauders.Launcher
{
    /// <summary>
    /// JSON through the data contract serializer, the one the framework carries. Members are
    /// read by their DataMember names; fields a text leaves out stay at their default.
    /// </summary>
    internal static class Json
    {
        public static T Parse<T>(string text)
        {
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
        }

        public static string Write<T>(T value)
        {
            using (var s = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(s, value);
                return Encoding.UTF8.GetString(s.ToArray());
            }
        }
    }
}
