// Stand-in for the maker's access client library (Kodomo.Access), which can't be had.
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Kodomo.Access
{
    /// <summary>JSON as UTF-8 bytes, the form used on the wire and in package manifests.</summary>
    public static class WireJson
    {
        public static byte[] Encode(object value) { return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)); }
        public static T Decode<T>(byte[] data)
        {
            var value = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
            if (value == null) throw new InvalidDataException("Empty JSON.");
            return value;
        }
    }
}
