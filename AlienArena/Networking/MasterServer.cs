/*
 * Connects game peers to a master server over two channels: UDP unconnected messages sent through
 * Lidgren peers, and an HTTP endpoint that returns the server list as JSON. Servers announce
 * themselves with throttled heartbeats and a shutdown notice. Clients fetch the list in one of
 * three ways: blocking, through Unity coroutines hosted on NetworkManager.Instance, or through a
 * WebClient callback. They then send discovery or connect requests. Incoming unconnected packets
 * are dispatched by their first byte to drive the introduction exchange between client and host,
 * and the resolved master endpoint is cached after the first DNS lookup and shared by every
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using UnityEngine;
using Networking;
using Lidgren.Network;
using UnityEngine.Networking;

namespace Networking
{
	/// <summary>
	/// <para>
	/// Master server is a server that keeps track of running servers and allows clients to discover them.
	/// A server can use this class to <see cref="SendHeartbeat"/> with its information, at most once per second.
	/// </para>
	/// <para>
	/// Clients retrieve the list of known servers from the master server's web endpoint.
	/// </para>
	/// </summary>
	public static class MasterServer
	{
		/// <summary>
		/// Starts a day in the past so the first SendHeartbeat call passes the one-second throttle.
		/// </summary>
		static DateTime lastSend = DateTime.Now - TimeSpan.FromDays(1);

		public const string MasterServerHostname = "cybemex.example";

		// The port that the Master Server UDP port is located at.
		public const int Port = 25689;

		public const string WebHostname = MasterServerHostname;
		public const int WebPort = 8990;



		/// <summary>
		/// One server entry as deserialized from the web endpoint's JSON list; fields are filled by
		/// matching JSON property names.
		/// </summary>
		[Serializable]
		public struct ActiveServerToSend
		{
			public string Name;
			public string Address;
			public int Port;
			public int PlayerCount;
		}

		/// <summary>
		/// Written as the first byte of every unconnected message here and read back by
		/// HandleUnconnectedData, so the numeric values must agree on both ends.
		/// </summary>
		public enum MasterServerPacketType : byte //No expansion will be made, byte it is.
		{
			HostPing = 0,
			HostClosedPing = 1,
			ServerShutdown = 2,
			MasterServerAck = 3, //Not Used
			MasterServerIntroduction = 4,
			ClientIntroduction = 5,
			ClientRequestConnect = 6,
		}

		static IPEndPoint _endp;
		public static IPEndPoint MasterServerEndpoint
		{
			get
			{
				// Resolved lazily on first use with a blocking DNS lookup and cached for all later
				// sends; the loop keeps overwriting, so the last IPv4 address in the list is the
				// one used.
				if (_endp == null)
				{
					IPAddress endpointAddress = null;
					var list = Dns.GetHostEntry(MasterServerHostname).AddressList;
					foreach (var addr in list)
					{
						if (addr.AddressFamily == AddressFamily.InterNetwork)
							endpointAddress = addr;
					}
					_endp = new IPEndPoint(endpointAddress, Port);
				}
				return _endp;
			}
		}

		public static List<ActiveServerToSend> GetServerListBlocking()
		{
			using (WebClient client = new WebClient())
			{
				var result = client.DownloadString("http://" + WebHostname + ":" + WebPort);
				Debug.Log("Received " + result);
				return JsonConvert.DeserializeObject<List<ActiveServerToSend>>(result);
			}
		}

		public static Coroutine GetServerList(Action<List<ActiveServerToSend>> callback)
		{
			return NetworkManager.Instance.StartCoroutine(_getServerListWithCallback(callback));
		}
		public static Coroutine GetServerList(List<ActiveServerToSend> list)
		{
			return NetworkManager.Instance.StartCoroutine(_getServerListCo(list));
		}
		/// <summary>
		/// Yields the list coroutine as a nested coroutine, so the callback fires only after the
		/// request has finished; on an error it receives the empty list.
		/// </summary>
		static System.Collections.IEnumerator _getServerListWithCallback(Action<List<ActiveServerToSend>> callback)
		{
			List<ActiveServerToSend> ret = new List<ActiveServerToSend>();
			yield return _getServerListCo(ret);
			callback(ret);
		}
		static System.Collections.IEnumerator _getServerListCo(List<ActiveServerToSend> list)
		{
			// Cleared up front, so a failed request leaves the caller's list empty rather than
			// holding entries from an earlier fetch.
			list.Clear();
			using (var req = UnityWebRequest.Get("http://" + WebHostname + ":" + WebPort))
			{
				yield return req.SendWebRequest();

				if (req.isNetworkError || req.isHttpError)
				{
					Debug.LogError("Error when retrieving server list: " + req.error);
				}
				else
				{
					var result = req.downloadHandler.text;
					var parsed = JsonConvert.DeserializeObject<List<ActiveServerToSend>>(result);
					foreach (var srv in parsed)
						list.Add(srv);
				}
			}
		}

        /// <summary>
        /// Discovery requests go out only after the coroutine download completes, one per listed
        /// server, so this returns before any request is sent.
        /// </summary>
        public static void DiscoverRemotePeers(this NetPeer peer)
        {
            GetServerList((list) =>
            {
                foreach (var srv in list)
                {
                    Debug.Log("Sending discovery request to " + srv.Address + ":" + srv.Port + " (" + srv.Name + ")");
                    peer.DiscoverKnownPeer(srv.Address, srv.Port);
                }
            });
        }

		/// <summary>
		/// Retrieves all servers that are currently known by the MasterServer without blocking.
		/// </summary>
		public static void GetServerListAsync(Action<List<ActiveServerToSend>> callback)
		{
			using (WebClient client = new WebClient())
			{
				if (Uri.TryCreate("http://" + WebHostname + ":" + WebPort, UriKind.Absolute, out Uri uri))
				{
					// The handler is attached before the download starts; on an error it logs and
					// hands the callback an empty list instead of deserializing the result.
					client.DownloadStringCompleted += (_, args) =>
					{
						if (args.Error != null)
							Debug.LogError("Error when retrieving server list: " + args.Error.Message);
						callback(args.Error != null ? new List<ActiveServerToSend>() : JsonConvert.DeserializeObject<List<ActiveServerToSend>>(args.Result));
					};
					client.DownloadStringAsync(uri);
				}
				else
					Debug.LogError("GetServerListAsync Error: Provided invalid URI");
			}
		}

		/// <summary>
		/// Send a heartbeat to the Master Server (located at <see cref="MasterServerEndpoint"/>) that will let it know we're open to new clients
		/// Starts with <see cref="MasterServerPacketType.HostPing"/>, and uses <see cref="MasterServerPacketType.HostClosedPing"/> for full servers.
		/// </summary>
		public static void SendHeartbeat(NetServer server, string name)
		{
			// Returns early unless at least one second has passed since the last heartbeat or
			// shutdown notice.
			if ((DateTime.Now - TimeSpan.FromSeconds(1)) < lastSend)
				return;
			lastSend = DateTime.Now;

			NetOutgoingMessage _outmsg = server.CreateMessage();

			// Both branches write the same payload (type byte, name, connection count); only the
			// type differs, HostPing with zero connections and HostClosedPing with one or more.
			if (server.ConnectionsCount < 1) // We're open (empty)
			{
				_outmsg.Write((byte)MasterServerPacketType.HostPing);
				_outmsg.Write(name);
				_outmsg.Write(server.ConnectionsCount);
			}
			else
			{
				_outmsg.Write((byte)MasterServerPacketType.HostClosedPing);
				_outmsg.Write(name);
				_outmsg.Write(server.ConnectionsCount);
			}

			server.SendUnconnectedMessage(_outmsg, MasterServerEndpoint);
		}

		public static void RequestConnect(string address, int port)
		{
			RequestConnect(new IPEndPoint(IPAddress.Parse(address), port));
		}
		/// <summary>
		/// Sends the target host endpoint to the master server through the shared NetworkManager
		/// peer.
		/// </summary>
		public static void RequestConnect(IPEndPoint endpoint)
		{
			NetOutgoingMessage _outmsg = NetworkManager.Instance.Peer.CreateMessage();
			_outmsg.Write((byte)MasterServerPacketType.ClientRequestConnect);
			_outmsg.Write(endpoint);
			NetworkManager.Instance.Peer.SendUnconnectedMessage(_outmsg, MasterServerEndpoint);
		}

		public static void SendShutdownMessage(NetServer server)
		{
			Debug.Log("Sending server shutdown notification to " + MasterServerEndpoint.ToString());
			// Updating the timestamp here makes SendHeartbeat skip any call in the following
			// second, so no heartbeat directly follows the shutdown notice.
			lastSend = DateTime.Now;
			NetOutgoingMessage msg = server.CreateMessage();
			msg.Write((byte)MasterServerPacketType.ServerShutdown);
			Debug.Log(MasterServerEndpoint.ToString());
			server.SendUnconnectedMessage(msg, MasterServerEndpoint);
		}

		/// <summary>
		/// Reads the type byte and acts only on the two introduction types; any other type is
		/// ignored without reading the rest of the message.
		/// </summary>
		public static void HandleUnconnectedData(NetIncomingMessage msg)
		{
			MasterServerPacketType type = (MasterServerPacketType)msg.ReadByte();
			switch (type)
			{
				// The master server supplies the other party's endpoint; a ClientIntroduction is
				// sent straight to that endpoint.
				case MasterServerPacketType.MasterServerIntroduction:
					{
						var addr = msg.ReadIPEndPoint();
						Debug.Log("Received master server intro for " + addr.ToString());
						var packet = NetworkManager.Instance.Peer.CreateMessage();
						packet.Write((byte)MasterServerPacketType.ClientIntroduction);
						NetworkManager.Instance.Peer.SendUnconnectedMessage(packet, addr);
					}
					break;
				case MasterServerPacketType.ClientIntroduction:
					{
						Debug.Log("Received client intro for " + msg.SenderEndPoint.ToString());

						// A client treats an incoming introduction as the cue to connect to its
						// sender, while a host answers with its own ClientIntroduction so the
						// client receives one in turn.
						if (NetworkManager.Instance.IsClient)
							NetworkManager.Instance.ConnectToServer(msg.SenderEndPoint, null);
						else
						{
							var packet = NetworkManager.Instance.Peer.CreateMessage();
							packet.Write((byte)MasterServerPacketType.ClientIntroduction);
							NetworkManager.Instance.Peer.SendUnconnectedMessage(packet, msg.SenderEndPoint);
						}
					}
					break;
			}
		}
    }
}
