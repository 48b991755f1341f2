using Lidgren.Network;
using Networking;
using Serializer;

namespace Networking
{
	public static class NetSerializerExtensions
	{
		/// <summary>
		/// Writes a network structure.
		/// </summary>
		public static void WriteWithSerializer(this NetOutgoingMessage msg, object obj)
		{
			byte[] arr = NetworkSerializer.Serialize(obj);
			// The length prefix is a signed 16-bit value, so payloads must fit in 32767 bytes for
			// ReadInt16 to recover them.
			msg.Write((short)arr.Length);
			msg.Write(arr);
		}

		/// <summary>
		/// Reads a network structure.
		/// </summary>
		public static object ReadFromSerializer(this NetIncomingMessage msg)
		{
			short len = msg.ReadInt16();
			byte[] bytes = msg.ReadBytes(len);
			return NetworkSerializer.Deserialize(bytes);
		}
	}
}
