// Stands for Lidgren.Network, the UDP networking library the game is written against, which the package
// registry does not serve: own code written from the repo's calls, handing the transport to LiteNetLib.
// Wire format: every LiteNetLib packet starts with a kind byte (a NetIncomingMessageType value).
// Connected: Data + payload; ConnectionApproval + NetTime.UtcBase + approve hail (the server's first message).
// Unconnected: UnconnectedData + payload; DiscoveryRequest/Response + app id string + payload.
// The connect request carries app id string + NetTime.UtcBase + hail; Deny and Disconnect carry the reason string.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LiteNetLib;
using LitePeer = LiteNetLib.NetPeer;

namespace Lidgren.Network
{
    public class NetPeer
    {
        internal readonly NetPeerConfiguration config;
        readonly ConcurrentQueue<NetIncomingMessage> received = new ConcurrentQueue<NetIncomingMessage>();
        readonly Dictionary<IPEndPoint, NetConnection> connections = new Dictionary<IPEndPoint, NetConnection>();
        NetManager manager;
        NetUPnP upnp;

        public NetPeer(NetPeerConfiguration config)
        {
            this.config = config;
        }

        public NetPeerStatus Status
        {
            get { return manager != null ? NetPeerStatus.Running : NetPeerStatus.NotRunning; }
        }

        public int Port
        {
            get { return manager != null ? manager.LocalPort : config.Port; }
        }

        public NetUPnP UPnP
        {
            get { return config.EnableUPnP ? upnp ??= new NetUPnP() : null; }
        }

        /// <summary>A copy of the established connections.</summary>
        public List<NetConnection> Connections
        {
            get
            {
                lock (connections)
                {
                    return connections.Values.Where(c => c.Status == NetConnectionStatus.Connected).ToList();
                }
            }
        }

        public int ConnectionsCount
        {
            get { return Connections.Count; }
        }

        public void Start()
        {
            if (manager != null)
            {
                return;
            }
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.PeerConnectedEvent += OnConnected;
            listener.PeerDisconnectedEvent += OnDisconnected;
            listener.NetworkReceiveEvent += OnReceive;
            listener.NetworkReceiveUnconnectedEvent += OnReceiveUnconnected;
            // LiteNetLib's own loss and latency simulation is compiled out of its release package: a packet layer
            // drops received packets at SimulatedLoss, and ReadMessage holds messages back by SimulatedRandomLatency.
            var m = new NetManager(listener, config.SimulatedLoss > 0 ? new LossLayer(config.SimulatedLoss) : null)
            {
                UnsyncedEvents = true,
                AutoRecycle = true,
                UnconnectedMessagesEnabled = true,
                BroadcastReceiveEnabled = true,
                IPv6Enabled = false,
                EnableStatistics = true,
                ChannelsCount = 2,
                UpdateTime = 5,
                MtuOverride = config.MaximumTransmissionUnit,
                MtuDiscovery = config.AutoExpandMTU,
            };
            if (!m.Start(config.Port))
            {
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            }
            manager = m;
        }

        public void Shutdown(string bye)
        {
            var m = manager;
            if (m == null)
            {
                return;
            }
            var peers = new List<LitePeer>();
            m.GetConnectedPeers(peers);
            for (int i = 0; i < 50 && peers.Any(p => p.GetPacketsCountInReliableQueue(0, true) + p.GetPacketsCountInReliableQueue(1, true) > 0); i++)
            {
                m.TriggerUpdate();
                Thread.Sleep(5);
            }
            lock (connections)
            {
                connections.Values.ToList().ForEach(c => Forget(c, bye));
            }
            m.DisconnectAll(Text(bye));
            m.Stop();
            manager = null;
        }

        public void FlushSendQueue()
        {
            manager?.TriggerUpdate();
        }

        /// <summary>The next message the peer produced, or null: never waits.</summary>
        public NetIncomingMessage ReadMessage()
        {
            if (!received.TryPeek(out var msg) || msg.due > NetTime.Now || !received.TryDequeue(out msg))
            {
                return null;
            }
            if (msg.MessageType == NetIncomingMessageType.StatusChanged)
            {
                msg.SenderConnection.Status = (NetConnectionStatus)msg.data[0];
            }
            return msg;
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
        {
            LitePeer p = recipient?.peer;
            if (p == null || recipient.Status != NetConnectionStatus.Connected || p.ConnectionState != ConnectionState.Connected)
            {
                return NetSendResult.FailedNotConnected;
            }
            // ReliableSequenced goes as ReliableOrdered (every message arrives): LiteNetLib's sequenced methods do not fragment.
            byte[] bytes = Pack(NetIncomingMessageType.Data, null, msg);
            DeliveryMethod lite = method == NetDeliveryMethod.Unreliable ? DeliveryMethod.Unreliable
                : method == NetDeliveryMethod.UnreliableSequenced ? DeliveryMethod.Sequenced : DeliveryMethod.ReliableOrdered;
            if (bytes.Length > p.GetMaxSinglePacketSize(lite))
            {
                lite = DeliveryMethod.ReliableOrdered;
            }
            p.Send(bytes, (byte)sequenceChannel, lite);
            return NetSendResult.Sent;
        }

        public void SendUnconnectedMessage(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            SendRaw(Pack(NetIncomingMessageType.UnconnectedData, null, msg), recipient);
        }

        public void SendDiscoveryResponse(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            SendRaw(Pack(NetIncomingMessageType.DiscoveryResponse, config.AppIdentifier, msg), recipient);
        }

        /// <summary>Broadcasts a discovery request on the local network (and to this machine if broadcasting fails).</summary>
        public void DiscoverLocalPeers(int serverPort)
        {
            byte[] request = Pack(NetIncomingMessageType.DiscoveryRequest, config.AppIdentifier, null);
            if (manager != null && !manager.SendBroadcast(request, serverPort))
            {
                SendRaw(request, new IPEndPoint(IPAddress.Loopback, serverPort));
            }
        }

        public bool DiscoverKnownPeer(string host, int serverPort)
        {
            IPAddress address = Resolve(host);
            if (address == null)
            {
                return false;
            }
            SendRaw(Pack(NetIncomingMessageType.DiscoveryRequest, config.AppIdentifier, null), new IPEndPoint(address, serverPort));
            return true;
        }

        public NetConnection Connect(string host, int port, NetOutgoingMessage hailMessage = null)
        {
            IPAddress address = Resolve(host) ?? throw new ArgumentException("Could not resolve " + host);
            return Connect(new IPEndPoint(address, port), hailMessage);
        }

        public NetConnection Connect(IPEndPoint remoteEndPoint, NetOutgoingMessage hailMessage = null)
        {
            var m = manager ?? throw new InvalidOperationException("Must call Start() first");
            var ep = V4(remoteEndPoint);
            NetConnection conn;
            lock (connections)
            {
                if (connections.TryGetValue(ep, out conn))
                {
                    return conn;
                }
                conn = new NetConnection(this, ep);
                connections[ep] = conn;
                SetStatus(conn, NetConnectionStatus.InitiatedConnect, "Locally requested connect");
            }
            var request = new NetBuffer();
            request.Write(config.AppIdentifier);
            request.Write(NetTime.UtcBase);
            if (hailMessage != null)
            {
                request.Write(hailMessage.ToArray());
            }
            conn.peer = m.Connect(ep, request.ToArray());
            return conn;
        }

        internal static byte[] Text(string text)
        {
            var b = new NetBuffer();
            b.Write(text);
            return b.ToArray();
        }

        /// <summary>Drops the connection, announcing Disconnected if its status was ever announced.</summary>
        internal void Forget(NetConnection conn, string reason = null)
        {
            lock (connections)
            {
                connections.Remove(conn.endPoint);
                if (reason != null)
                {
                    SetStatus(conn, NetConnectionStatus.Disconnected, reason);
                }
                conn.state = NetConnectionStatus.Disconnected;
            }
        }

        static byte[] Pack(NetIncomingMessageType kind, string appId, NetBuffer payload)
        {
            var b = new NetBuffer();
            b.Write((byte)kind);
            if (appId != null)
            {
                b.Write(appId);
            }
            if (payload != null)
            {
                b.Write(payload.ToArray());
            }
            return b.ToArray();
        }

        static IPAddress Resolve(string host)
        {
            if (IPAddress.TryParse(host, out var address))
            {
                return address;
            }
            try
            {
                return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        void SendRaw(byte[] bytes, IPEndPoint recipient)
        {
            manager?.SendUnconnectedMessage(bytes, V4(recipient));
        }

        void Enqueue(NetIncomingMessage msg)
        {
            if (config.IsMessageTypeEnabled(msg.MessageType))
            {
                msg.due = NetTime.Now + Random.Shared.NextDouble() * config.SimulatedRandomLatency;
                received.Enqueue(msg);
            }
        }

        // The connection's Status takes the new value when the application reads this message.
        void SetStatus(NetConnection conn, NetConnectionStatus status, string reason)
        {
            if (conn.state == status || conn.state == NetConnectionStatus.Disconnected)
            {
                return;
            }
            conn.state = status;
            var msg = new NetIncomingMessage(NetIncomingMessageType.StatusChanged, null, conn, conn.endPoint);
            msg.Write((byte)status);
            msg.Write(reason);
            Enqueue(msg);
        }

        NetConnection Find(IPEndPoint endPoint)
        {
            connections.TryGetValue(V4(endPoint), out var conn);
            return conn;
        }

        static IPEndPoint V4(IPEndPoint endPoint)
        {
            IPAddress a = endPoint.Address;
            return new IPEndPoint(a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a, endPoint.Port);
        }

        // LiteNetLib calls the handlers below on its own threads (UnsyncedEvents).
        void OnConnectionRequest(ConnectionRequest request)
        {
            var hail = new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval, request.Data.GetRemainingBytes(), null, V4(request.RemoteEndPoint));
            string app = hail.ReadString();
            double remoteBase = hail.ReadDouble();
            string refusal;
            lock (connections)
            {
                foreach (var stale in connections.Values.Where(c => c.request != null && NetTime.Now - c.requestTime > 10).ToList())
                {
                    Forget(stale);
                }
                refusal = app != config.AppIdentifier ? "Wrong application identifier!"
                    : !config.AcceptIncomingConnections ? "Not accepting incoming connections"
                    : connections.Count >= config.MaximumConnections ? "Server full"
                    : Find(hail.SenderEndPoint) != null ? "Already connected" : null;
                if (refusal == null)
                {
                    hail.SenderConnection = new NetConnection(this, hail.SenderEndPoint)
                    {
                        request = request,
                        requestTime = NetTime.Now,
                        remoteBase = remoteBase,
                        RemoteHailMessage = hail,
                    };
                    connections[hail.SenderEndPoint] = hail.SenderConnection;
                }
            }
            if (refusal != null)
            {
                request.Reject(Text(refusal));
            }
            else if (config.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval))
            {
                Enqueue(hail);
            }
            else
            {
                hail.SenderConnection.Approve(null);
            }
        }

        void OnConnected(LitePeer p)
        {
            lock (connections)
            {
                var conn = Find(p);
                if (conn != null && conn.request == null && conn.state != NetConnectionStatus.InitiatedConnect)
                {
                    // Server side: the client is in once accepted. A client waits for the server's approval message.
                    conn.peer = p;
                    SetStatus(conn, NetConnectionStatus.Connected, "Connected");
                }
            }
        }

        void OnDisconnected(LitePeer p, DisconnectInfo info)
        {
            byte[] extra = info.AdditionalData?.GetRemainingBytes();
            string reason = extra != null && extra.Length > 0 ? new NetBuffer(extra).ReadString() : info.Reason.ToString();
            lock (connections)
            {
                var conn = Find(p);
                if (conn != null)
                {
                    Forget(conn, reason);
                }
            }
        }

        void OnReceive(LitePeer p, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            lock (connections)
            {
                var conn = Find(p);
                if (conn == null)
                {
                    return;
                }
                var msg = new NetIncomingMessage(NetIncomingMessageType.Data, reader.GetRemainingBytes(), conn, conn.endPoint);
                var kind = (NetIncomingMessageType)msg.ReadByte();
                if (kind == NetIncomingMessageType.ConnectionApproval && conn.state == NetConnectionStatus.InitiatedConnect)
                {
                    conn.remoteBase = msg.ReadDouble();
                    conn.RemoteHailMessage = msg;
                    SetStatus(conn, NetConnectionStatus.Connected, "Connected");
                    conn.early.ForEach(Enqueue);
                    conn.early.Clear();
                }
                else if (kind == NetIncomingMessageType.Data)
                {
                    if (conn.state == NetConnectionStatus.Connected)
                    {
                        Enqueue(msg);
                    }
                    else
                    {
                        conn.early.Add(msg);
                    }
                }
            }
        }

        void OnReceiveUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType type)
        {
            var msg = new NetIncomingMessage(0, reader.GetRemainingBytes(), null, V4(endPoint));
            msg.MessageType = (NetIncomingMessageType)msg.ReadByte();
            bool discovery = msg.MessageType == NetIncomingMessageType.DiscoveryRequest || msg.MessageType == NetIncomingMessageType.DiscoveryResponse;
            if (msg.MessageType == NetIncomingMessageType.UnconnectedData || (discovery && msg.ReadString() == config.AppIdentifier))
            {
                Enqueue(msg);
            }
        }
    }

    sealed class LossLayer : LiteNetLib.Layers.PacketLayerBase
    {
        readonly float loss;

        internal LossLayer(float loss)
            : base(0)
        {
            this.loss = loss;
        }

        public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
        {
            if (Random.Shared.NextDouble() < loss)
            {
                length = 0;
            }
        }

        public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
        {
        }
    }

    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration config)
            : base(config)
        {
        }

        /// <summary>The connection to the server once it is established, otherwise null.</summary>
        public NetConnection ServerConnection
        {
            get { return Connections.FirstOrDefault(); }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            return SendMessage(msg, ServerConnection, method, sequenceChannel);
        }

        public void Disconnect(string byeMessage)
        {
            foreach (var conn in Connections)
            {
                Forget(conn, byeMessage);
                conn.peer?.Disconnect(Text(byeMessage));
            }
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config)
            : base(config)
        {
            config.AcceptIncomingConnections = true;
        }

        public void SendToAll(NetOutgoingMessage msg, NetConnection except, NetDeliveryMethod method, int sequenceChannel)
        {
            foreach (var conn in Connections)
            {
                if (conn != except)
                {
                    SendMessage(msg, conn, method, sequenceChannel);
                }
            }
        }
    }
}
