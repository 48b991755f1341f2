/*
 * Carries any object in a Lidgren message as NetworkSerializer bytes, prefixed by their Int32
 * length and aligned to a byte boundary.
 */
using UnityEngine;

namespace Lidgren.Network
{
    public static class LidgrenSerializerExtension
    {
        public static void WriteGenericObject(this NetOutgoingMessage msg, object obj)
        {
            msg.WritePadBits();
            var data = Serializer.NetworkSerializer.Serialize(obj);
            msg.Write(data.Length);
            msg.Write(data);
        }

        public static object ReadGenericObject(this NetIncomingMessage msg)
        {
            // Mirrors the writer: skip the padding, read the length, then read exactly that many
            // bytes.
            msg.ReadPadBits();
            var len = msg.ReadInt32();
            var data = msg.ReadBytes(len);
            return Serializer.NetworkSerializer.Deserialize(data);
        }
    }
}
