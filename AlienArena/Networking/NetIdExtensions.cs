using Lidgren.Network;

namespace Networking
{
	/// <summary>
	/// Extensions to messages for reading and writing <see cref="NetworkId"/>.
	/// </summary>
	public static class NetIdExtensions
	{
		/// <summary>
		/// Writes a <see cref="NetworkId"/>.
		/// </summary>
		public static void WriteNetworkId(this NetOutgoingMessage msg, NetworkId id)
		{
			// The reader turns this value back into an object through NetworkId.GetObjectByID, not
			// into a fresh NetworkId.
			msg.Write(id.ID);
		}

		/// <summary>
		/// Writes a <see cref="NetIdType"/>.
		/// </summary>
		public static void Write(this NetOutgoingMessage msg, NetIdType id)
		{
			// Cast to int so the width matches the ReadInt32 in ReadNetworkIdValue.
			msg.Write((int)id);
		}

		/// <summary>
		/// Reads a <see cref="NetworkId"/>.
		/// </summary>
		public static NetworkId ReadNetworkId(this NetIncomingMessage msg)
		{
			return NetworkId.GetObjectByID(msg.ReadNetworkIdValue());
		}

		/// <summary>
		/// Reads a <see cref="NetIdType"/>.
		/// </summary>
		public static NetIdType ReadNetworkIdValue(this NetIncomingMessage msg)
		{
			return (NetIdType)msg.ReadInt32();
		}
	}
}
