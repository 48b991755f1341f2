/*
 * Static entry points that turn one object graph into a stream or byte array and back; each call
 * uses a fresh NetworkSerializerInstance, so its reference IDs start again at 0.
 */
using System.IO;
using Serializer.NetworkSerializerInternal;
using UnityEngine;

namespace Serializer
{
    public static class NetworkSerializer
    {
        public static void Serialize(object obj, Stream str)
        {
            var instance = new NetworkSerializerInstance();
            instance.Serialize(obj, str);
        }

        public static byte[] Serialize(object obj)
        {
            using (var str = new MemoryStream())
            {
                Serialize(obj, str);
                return str.ToArray();
            }
        }

        public static object Deserialize(Stream str)
        {
            var instance = new NetworkSerializerInternal.NetworkSerializerInstance();
            return instance.Deserialize(str);
        }

        public static object Deserialize(byte[] data)
        {
            using (var str = new MemoryStream(data))
            {
                return Deserialize(str);
            }
        }

        public static object Clone(object obj)
        {
            using (var str = new MemoryStream())
            {
                Serialize(obj, str);
                // Rewinding to 0 lets Deserialize start at the header that was just written, and
                // the result is a deep copy rebuilt from the bytes.
                str.Position = 0;
                return Deserialize(str);
            }
        }
    }
}
