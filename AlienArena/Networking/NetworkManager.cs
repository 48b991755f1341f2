/*
 * Runs one Lidgren peer as either a client or a server and routes the game's network traffic
 * through it. Callers pick a mode with InitializeClient or StartServer, then call ProcessMessages
 * regularly. ProcessMessages drains incoming messages, handles connection, discovery and approval
 * events, and passes data packets to handlers registered by their leading type byte. Outgoing
 * packets are built with CreateMessage, which writes that same byte, and sent with Broadcast or
 * SendToClient. Spawned objects are tracked so the current state can be resent later, and
 * Shutdown, Cleanup and Reset tear the session down.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System;
using System.Net;
using Lidgren.Network;
using Networking._TimingInternal;

namespace Networking
{
  public class NetworkManager : MonoBehaviour
  {
    /// <summary>
    /// Cached by Instance so FindObjectOfType only runs when no live manager is cached.
    /// </summary>
    private static NetworkManager _inst;

    public const string AppName = "AlienVrGameAndStuff";

    /// <summary>
    /// Local discovery probes only this port, so servers started on another port are not found by
    /// QueryLocalServers.
    /// </summary>
    public const ushort DefaultPort = 32378;

    /// <summary>
    /// Filled from discovery responses and raised through OnServerDiscovered. The local discovery
    /// path leaves IsRemote at its default of false.
    /// </summary>
    public struct DiscoveredServer
    {
      public string ServerName;
      public IPEndPoint Endpoint;
      public bool IsRemote;
    }

    /// <summary>
    /// Given to packet handlers, with Message already read past its leading type byte.
    /// </summary>
    public struct NetworkPacket
    {
      public NetworkPacketType Type;
      public NetIncomingMessage Message;
    }

    enum ConnectionMode : byte
    {
      None = 0,
      Client = 1,
      Server = 2,
    }

    /// <summary>
    /// Null until InitializeClient or StartServer runs, and set back to null by Shutdown. It holds
    /// a NetClient in client mode and a NetServer in server mode, and the casts below rely on that.
    /// </summary>
    NetPeer _Peer;

    /// <summary>
    /// One handler per packet type. ProcessMessages looks a type up here for each Data message.
    /// </summary>
    Dictionary<NetworkPacketType, Action<NetworkPacket>> PacketHandlers
      = new Dictionary<NetworkPacketType, Action<NetworkPacket>>();

    bool _physInit = false;
    ConnectionMode _CurrentMode = ConnectionMode.None;

    /// <summary>
    /// 0.8 of 1/90 s, about 0.0089 s. It is passed as SimulatedRandomLatency only when
    /// EnablePacketLossAndSimulatedLatency is on.
    /// </summary>
    float _simLatency = (1f/90f)*0.8f;
    /// <summary>
    /// A loss fraction of 0.05, which drops about one message in twenty when simulation is enabled.
    /// </summary>
    float _simPL = 0.05f;
    string _Name = "Kick Nick";

    /// <summary>
    /// True when there is no manager, when running as server, or when no real peer exists. With no
    /// peer, this machine decides game state on its own.
    /// </summary>
    public static bool IsAuthoritative
    {
      get
      {
        // The peer comparison with garbagePeer is included because CreateMessage borrows that peer
        // when no connection exists.
        return Instance == null
          || Instance.IsServer
          || Instance.Peer == null
          || Instance.Peer == Instance.garbagePeer;
      }
    }

    public static bool IsSinglePlayer
    {
      get
      {
        // Needs a manager instance. A started server with no connected clients still counts as
        // single player.
        return !Instance.IsClient
          && IsAuthoritative
          && (Instance.Peer == null || Instance.Peer.ConnectionsCount < 1);
      }
    }

    /// <summary>
    /// Never started. It exists only so CreateMessage can build messages when no real peer exists.
    /// </summary>
    NetPeer garbagePeer = new NetPeer(new NetPeerConfiguration("notanapp"));

    /// <summary>
    /// Maps a resource path to its loaded prefab, so each path goes through Resources.Load once.
    /// </summary>
    Dictionary<string, GameObject> ObjectCache = new Dictionary<string, GameObject>();

    /// <summary>
    /// NetworkIds created through SpawnObject. SendCurrentState replays these, and OnDestroySpawned
    /// removes entries.
    /// </summary>
    public List<NetworkId> Spawned = new List<NetworkId>();

    public static NetworkManager Instance
    {
      get
      {
        // Unity's overloaded null check also treats a destroyed manager as null, which forces a
        // new search.
        if (_inst == null)
        {
          _inst = FindObjectOfType<NetworkManager>();
        }

        return _inst;
      }
    }

    public void RegisterPacketHandler(NetworkPacketType type, Action<NetworkPacket> handler)
    {
      // Dictionary.Add throws if the type already has a handler. Call ClearHandler first to
      // replace one.
      PacketHandlers.Add(type, handler);
    }

    public void ClearHandler(NetworkPacketType type)
    {
      PacketHandlers.Remove(type);
    }

    public bool Connected
    {
      get
      {
        // A client counts as connected only once its ServerConnection exists. A server counts as
        // connected as soon as it is started, even with no clients.
        return this.Peer != null && this._CurrentMode != ConnectionMode.None
          && ((this.IsClient && ((NetClient)this.Peer).ServerConnection != null) || this.IsServer);
      }
    }

    public bool IsClient
    {
      get { return _CurrentMode == ConnectionMode.Client; }
      // Assigning false leaves the mode unchanged. Only Shutdown sets the mode back to None.
      internal set { _CurrentMode = value ? ConnectionMode.Client : _CurrentMode; }
    }

    public bool IsServer
    {
      get { return _CurrentMode == ConnectionMode.Server; }
      internal set { _CurrentMode = value ? ConnectionMode.Server : _CurrentMode; }
    }

    public bool EnablePacketLossAndSimulatedLatency
    {
      get;
      set;
    }

    public float SimulatedLatency
    {
        get { return _simLatency; }
        set
        {
            _simLatency = value;
        }
    }

    public float SimulatedPacketLoss
    {
        get { return _simPL; }
        set
        {
            _simPL = value;
        }
    }

    public bool EnableUPnP
    {
      get;
      set;
    }

    public string ServerName
    {
      get
      {
        return _Name;
      }

      set
      {
        _Name = value;
      }
    }

    public string Password
    {
      get;
      set;
    }

    public NetPeer Peer
    {
      get { return _Peer; }
    }

    public bool PhysicsInit
    {
      // Always true on a server. On a client it follows the status changes handled in
      // ProcessMessages.
      get { return this.IsServer || this._physInit; }

      set { this._physInit = value; }
    }

    /// <summary>
    /// Throws if a mode is already active. Any simulation settings must be set before calling,
    /// because they are copied into the configuration here.
    /// </summary>
    public void InitializeClient()
    {
      if (IsServer)
      {
        throw new InvalidOperationException("Starting client while server is running");
      }

      if (IsClient)
      {
        throw new InvalidOperationException("Client already initialized");
      }

      var config = new NetPeerConfiguration(AppName);

      // Fixes the MTU at 1200 bytes and turns off automatic probing, so packet size stays the same
      // on every path.
      config.AutoExpandMTU = false;
      config.MaximumTransmissionUnit = 1200;

      config.EnableMessageType(NetIncomingMessageType.Data);
      config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
      config.EnableMessageType(NetIncomingMessageType.DiscoveryResponse);
      config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
      config.EnableMessageType(NetIncomingMessageType.NatIntroductionSuccess);
      config.EnableMessageType(NetIncomingMessageType.UnconnectedData);


      if (EnablePacketLossAndSimulatedLatency)
      {
        config.SimulatedRandomLatency = SimulatedLatency;
        config.SimulatedLoss = SimulatedPacketLoss;
      }

      _Peer = new NetClient(config);

      // The mode is set before Start, so OnClientInitialize handlers see IsClient as true.
      IsClient = true;
      _Peer.Start();

      if (this.OnClientInitialize != null)
      {
        this.OnClientInitialize();
      }
    }

    /// <summary>
    /// A running client is shut down first, so a client can switch straight to hosting. Starting
    /// while already hosting throws.
    /// </summary>
    public void StartServer(int port = NetworkManager.DefaultPort, string password = null)
    {
      if (IsClient)
      {
        Shutdown();
      }

      if (IsServer)
      {
        throw new InvalidOperationException("Server already running");
      }

      var config = new NetPeerConfiguration(AppName);
      config.Port = port;

      // Accepts at most one remote client at a time.
      config.MaximumConnections = 1;

      config.AutoExpandMTU = false;
      config.MaximumTransmissionUnit = 1200;

      config.EnableMessageType(NetIncomingMessageType.Data);
      config.EnableMessageType(NetIncomingMessageType.UnconnectedData);
      config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
      config.EnableMessageType(NetIncomingMessageType.DiscoveryResponse);
      config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
      config.EnableMessageType(NetIncomingMessageType.NatIntroductionSuccess);

      config.AcceptIncomingConnections = true;
      config.EnableUPnP = EnableUPnP;

      if (EnablePacketLossAndSimulatedLatency)
      {
        config.SimulatedRandomLatency = SimulatedLatency;
        config.SimulatedLoss = SimulatedPacketLoss;
      }

      // Replaces any stored password, including with null. A null or empty password makes
      // ConnectionApproval accept every client.
      Password = password;

      _Peer = new NetServer(config);
      _Peer.Start();
      IsServer = true;

      if (this.OnServerStart != null)
      {
        this.OnServerStart();
      }
    }

    /// <summary>
    /// Safe to call with no peer, and the mode is reset either way. OnShutdown fires while the peer
    /// still exists, so handlers can still send. The send queue is flushed before the peer closes.
    /// </summary>
    public void Shutdown()
    {
      if (_Peer != null)
      {
        if (this.OnShutdown != null)
        {
          this.OnShutdown();
        }

        if (this._Peer is NetServer)
        {
          // Only a server sends this shutdown notice through MasterServer.
          MasterServer.SendShutdownMessage((NetServer)this._Peer);
        }

        _Peer.FlushSendQueue();
        _Peer.Shutdown("Shutting down");
        _Peer = null;
      }

      _CurrentMode = ConnectionMode.None;
    }

    public void OnDestroySpawned(NetworkId net)
    {
      if (Spawned.Contains(net))
      {
        Spawned.Remove(net);
      }
    }

    public event Action<DiscoveredServer> OnServerDiscovered;
    private static event Action<NetworkManager> OnManagerCreated;
    public event Action<NetConnection> OnClientConnectionStatusChanged;
    public event Action<NetConnectionStatus> OnLocalConnectionStatusChanged;
    public event Action OnServerStart;
    public event Action OnClientInitialize;
    public event Action OnShutdown;

    /// <summary>
    /// Results arrive later through ProcessMessages as DiscoveryResponse messages, which raise
    /// OnServerDiscovered.
    /// </summary>
    public void QueryLocalServers()
    {
      if (!IsClient)
      {
        throw new InvalidOperationException("Must first call InitializeClient()");
      }

      Debug.Log("Attempting to discover local peers...");
      _Peer.DiscoverLocalPeers(DefaultPort);
    }

    public void QueryRemoteServers()
    {
      if (!IsClient)
      {
        throw new InvalidOperationException("Must first call InitializeClient()");
      }

      Debug.Log("Attempting to discover remote peers...");
      MasterServer.DiscoverRemotePeers(_Peer);
    }

    /// <summary>
    /// The packet is sent reliable and ordered on the Transform channel, through the Broadcast
    /// overload without a channel argument.
    /// </summary>
    public void BroadcastStaticRPC(string name, params object[] args)
    {
      var msg = CreateMessage(NetworkPacketType.StaticRPC);
      msg.WriteRPC(name, args);
      Broadcast(msg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// A password given here replaces the stored one, and a null argument reuses it. It travels as
    /// a string in the hail message, which the server reads in ConnectionApproval. The outcome
    /// arrives later as StatusChanged.
    /// </summary>
    public void ConnectToServer(IPEndPoint endpoint, string password = null)
    {
      if (!IsClient)
      {
        throw new InvalidOperationException("Must first call InitializeClient()");
      }

      if (password != null)
      {
        this.Password = password;
      }

      NetClient peer = (NetClient)Peer;

      if (this.Password != null)
      {
        var msg = peer.CreateMessage();
        msg.Write(this.Password);
        peer.Connect(endpoint, msg);
      }
      else
      {
        peer.Connect(endpoint);
      }
    }

    public void DisconnectFromServer()
    {
      // Throws unless this is a client with a live server connection.
      if (!IsClient || !Connected)
      {
        throw new InvalidOperationException("Invalid connection");
      }

      NetClient peer = (NetClient)Peer;
      peer.Disconnect("fuck off m8");
    }

    public void ConnectToServer(string host, int port, string password = null)
    {
      if (!IsClient)
      {
        throw new InvalidOperationException("Must first call InitializeClient()");
      }

      if (password != null)
      {
        this.Password = password;
      }

      NetClient peer = (NetClient)Peer;

      if (this.Password != null)
      {
        var msg = peer.CreateMessage();
        msg.Write(this.Password);
        peer.Connect(host, port, msg);
      }
      else
      {
        peer.Connect(host, port);
      }
    }

    /// <summary>
    /// Drains every queued message and does nothing if no peer exists. When running as a server, it
    /// sends one master-server heartbeat after draining, each time it is called.
    /// </summary>
    public void ProcessMessages()
    {
      if (_Peer == null)
      {
        return;
      }

      NetIncomingMessage msg;
      // _Peer is checked again on every pass because a handler may call Shutdown, which sets it to
      // null in the middle of the loop.
      while (_Peer != null && (msg = _Peer.ReadMessage()) != null)
      {
        try
        {
          switch (msg.MessageType)
          {
            case NetIncomingMessageType.UnconnectedData:
              MasterServer.HandleUnconnectedData(msg);
              break;
            case NetIncomingMessageType.VerboseDebugMessage:
            case NetIncomingMessageType.DebugMessage:
              {
                string str = msg.ReadString();
                Debug.Log("Network Message: " + str);

                // A server with UPnP on requests port forwarding when the network thread reports
                // it has started.
                if (str.Contains("Network thread started") && Peer.Status == NetPeerStatus.Running
                  && IsServer && EnableUPnP)
                {
                  bool succ = false;
                  // The forwarding request is tried up to 15 times and stops at the first success.
                  for (int i = 0; i < 15; i++)
                  {
                    if (Peer.UPnP.ForwardPort(Peer.Port, "Alien VR Game Port Forwarding"))
                    {
                      succ = true;
                      break;
                    }
                  }

                  if (succ)
                  {
                    Debug.Log("Successfully forwarded port");
                  }
                  else
                  {
                    Debug.LogError("Failed to forward port...  Check router configuration.");
                  }
                }
              }
              break;
            case NetIncomingMessageType.NatIntroductionSuccess:
              break;
            case NetIncomingMessageType.WarningMessage:
              Debug.LogWarning("Network Warning: " + msg.ReadString());
              break;
            case NetIncomingMessageType.ErrorMessage:
              Debug.LogError("Network Error: " + msg.ReadString());
              break;
            case NetIncomingMessageType.StatusChanged:
              // With a sender connection, a server reports the change to
              // OnClientConnectionStatusChanged. A client handles its own link to the server
              // instead.
              if (msg.SenderConnection != null)
              {
                Debug.Log(msg.SenderConnection + " status changed: " + msg.SenderConnection.Status);

                if (IsServer)
                {
                  if (this.OnClientConnectionStatusChanged != null)
                  {
                    this.OnClientConnectionStatusChanged(msg.SenderConnection);
                  }
                }
                else
                {
                  if (msg.SenderConnection.Status == NetConnectionStatus.Connected)
                  {
                    // On a client, the hail is the double the server wrote at approval: its level
                    // load time. It is fed to SetupRemote so NetworkTime can switch to the
                    // server's clock.
                    var levelLoadTime = msg.SenderConnection.RemoteHailMessage.ReadDouble();
                    NetworkTimeControllerComponent.SetupRemote(levelLoadTime, msg.SenderConnection);
                    this.PhysicsInit = true;
                  }
                  else if (msg.SenderConnection.Status == NetConnectionStatus.Disconnected)
                  {
                    this.PhysicsInit = true;
                  }

                  if (this.OnLocalConnectionStatusChanged != null)
                  {
                    this.OnLocalConnectionStatusChanged(msg.SenderConnection.Status);
                  }
                }
              }
              else
              {
                Debug.Log("Network Status Changed: " + _Peer.Status);
                if (IsClient)
                {
                  if (((NetClient)Peer).ServerConnection.Status == NetConnectionStatus.Connected)
                  {
                    PhysicsInit = false;
                  }

                  if (this.OnLocalConnectionStatusChanged != null)
                  {
                    this.OnLocalConnectionStatusChanged(((NetClient)Peer).ServerConnection.Status);
                  }
                }
              }
              break;
            case NetIncomingMessageType.ConnectionApproval:
              Debug.Log("Approve?");
              if (IsServer)
              {
                // With no password set, every client is approved. The approval hail carries the
                // server's level load time.
                if (this.Password == null || this.Password == string.Empty)
                {
                  Debug.Log("Approve unquestionably!");
                  var hailMessage = Peer.CreateMessage();
                  hailMessage.Write(NetworkTimeControllerComponent._levelLoadTime);
                  msg.SenderConnection.Approve(hailMessage);

                  if (this.IsServer)
                  {
                    // A SynchronizeTime packet with the same level load time also goes to the new
                    // connection over the reliable ordered Transform channel.
                    var setLoadTimeMessage = CreateMessage(NetworkPacketType.SynchronizeTime);
                    setLoadTimeMessage.Write(NetworkTimeControllerComponent._levelLoadTime);
                    SendToClient(msg.SenderConnection, setLoadTimeMessage, NetDeliveryMethod.ReliableOrdered, NetChannel.Transform);
                  }
                  break;
                }

                // Reads the string written into the client's hail by ConnectToServer.
                string attempt = msg.ReadString();
                if (attempt == this.Password)
                {
                  Debug.Log("Approve!");


                  var hailMessage = Peer.CreateMessage();
                  hailMessage.Write(NetworkTimeControllerComponent._levelLoadTime);
                  msg.SenderConnection.Approve(hailMessage);

                  if (this.IsServer)
                  {
                    var setLoadTimeMessage = CreateMessage(NetworkPacketType.SynchronizeTime);
                    setLoadTimeMessage.Write(NetworkTimeControllerComponent._levelLoadTime);
                    SendToClient(msg.SenderConnection, setLoadTimeMessage, NetDeliveryMethod.ReliableOrdered, NetChannel.Transform);
                  }
                }
                else
                {
                  Debug.Log("nope you wrong: incorrect password attempt");
                  msg.SenderConnection.Deny("Incorrect password");
                }
              }
              else
              {
                Debug.Log("wtf client?");
                // A client never approves incoming connections.
                msg.SenderConnection.Deny();
              }
              break;
            // Answered with ServerName whatever the current mode.
            case NetIncomingMessageType.DiscoveryRequest:
              Debug.Log("Responding to discovery request");
              var response = _Peer.CreateMessage();
              response.Write(ServerName);
              _Peer.SendDiscoveryResponse(response, msg.SenderEndPoint);
              break;
            case NetIncomingMessageType.DiscoveryResponse:
              Debug.Log("Discovery response received");
              if (IsClient)
              {
                var name = msg.ReadString();
                var endpoint = msg.SenderEndPoint;

                var discovered = new DiscoveredServer()
                {
                  ServerName = name,
                  Endpoint = endpoint,
                };

                if (this.OnServerDiscovered != null)
                {
                  this.OnServerDiscovered(discovered);
                }
                else
                {
                  Debug.LogWarning("Nobody's listening :(");
                }
              }
              else
              {
                Debug.LogError("Network Error: Handling discovery request - how?");
              }
              break;
            case NetIncomingMessageType.Data:
              // The first byte is the type that CreateMessage wrote. The handler reads the rest of
              // the message.
              NetworkPacketType type = (NetworkPacketType)msg.ReadByte();

              if (!PacketHandlers.ContainsKey(type))
              {
                Debug.LogError("Network Error: Unhandled data packet type " + type);
                break;
              }

              NetworkPacket packet;
              packet.Type = type;
              packet.Message = msg;

              PacketHandlers[type](packet);

              break;
            default:
              Debug.Log("Unhandled Network Message: " + msg.MessageType);
              break;
          }
        }
        catch (Exception e)
        {
          // Each message is isolated, so an exception is logged and the loop continues with the
          // next message.
          Debug.LogError("Network Error: " + e);
        }

      }

      if (IsServer)
      {
        MasterServer.SendHeartbeat((NetServer)Peer, ServerName);
      }
    }

    /// <summary>
    /// Every message begins with its type byte. Without a peer, the message comes from garbagePeer,
    /// and the send methods then drop it because Peer is null.
    /// </summary>
    public NetOutgoingMessage CreateMessage(NetworkPacketType type)
    {
      NetPeer peer = _Peer;
      if (_Peer == null)
      {
        peer = garbagePeer;
      }

      var msg = peer.CreateMessage();
      msg.Write((byte)type);
      return msg;
    }

    public void Broadcast(NetOutgoingMessage msg, NetDeliveryMethod method)
    {
      Broadcast(msg, method, NetChannel.Transform);
    }

    /// <summary>
    /// A server sends to all connections, and a client sends to its server. With no mode, nothing
    /// is sent.
    /// </summary>
    public void Broadcast(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
    {

      if (Peer == null)
      {
        return;
      }
      if (IsServer)
      {
        ((NetServer)Peer).SendToAll(msg, null, method, sequenceChannel);
      }
      else if (IsClient)
      {
        ((NetClient)Peer).SendMessage(msg, method, sequenceChannel);
      }
    }

    public void Broadcast(NetOutgoingMessage msg, NetDeliveryMethod method, NetChannel channel)
    {
      if (Peer == null)
      {
        return;
      }

      if (IsServer)
      {
        ((NetServer)Peer).SendToAll(msg, null, method, (int)channel);
      }
      else if (IsClient)
      {
        ((NetClient)Peer).SendMessage(msg, method, (int)channel);
      }
    }

    /// <summary>
    /// Nothing is sent unless a peer exists and a mode is set.
    /// </summary>
    public void SendToClient(NetConnection conn, NetOutgoingMessage msg, NetDeliveryMethod method, NetChannel channel)
    {
      if (Peer == null)
      {
        return;
      }

      if (IsServer)
      {
        ((NetServer)Peer).SendMessage(msg, conn, method, (int)channel);
      }
      else if (IsClient)
      {
        ((NetClient)Peer).SendMessage(msg, conn, method, (int)channel);
      }
    }

    /// <summary>
    /// Instantiates a cached prefab, which must carry a NetworkId on its root. The root is recorded
    /// in Spawned and given an ID through ServerInit. Without a peer, the object is only created
    /// locally.
    /// </summary>
    public GameObject SpawnObject(string resourcePath, Vector3 pos, Quaternion rot)
    {
      if (!ObjectCache.ContainsKey(resourcePath))
      {
        ObjectCache[resourcePath] = Resources.Load<GameObject>(resourcePath);
      }

      var go = Instantiate(ObjectCache[resourcePath]);
      go.transform.position = pos;
      go.transform.rotation = rot;

      var goNetId = go.GetComponent<NetworkId>();

      Spawned.Add(goNetId);

      goNetId.ServerInit();
      Debug.Log("Spawning object " + resourcePath + " with ID " + goNetId.ID);
      goNetId.ResourcePath = resourcePath; // for sending

      // ok send that
      if (Peer != null)
      {
        List<TransformAndPath> list = new List<TransformAndPath>();

        // The root's children start the path walk, so paths leave out the root's own name. The
        // root's NetworkId travels separately.
        for (int i = 0; i < go.transform.childCount; i++)
        {
          RecursiveGenerateNetIds(go.transform.GetChild(i).name, go.transform.GetChild(i), list);
        }

        BroadcastSpawnObject(resourcePath, goNetId, list);
      }

      return go;
    }

    /// <summary>
    /// Same as the other overload, except that the given scale is applied before the object is
    /// sent.
    /// </summary>
    public GameObject SpawnObject(string resourcePath, Vector3 pos, Quaternion rot, Vector3 scale)
    {
      if (!ObjectCache.ContainsKey(resourcePath))
      {
        ObjectCache[resourcePath] = Resources.Load<GameObject>(resourcePath);
      }

      var go = Instantiate(ObjectCache[resourcePath]);
      go.transform.position = pos;
      go.transform.rotation = rot;
      go.transform.localScale = scale;

      var goNetId = go.GetComponent<NetworkId>();

      Spawned.Add(goNetId);

      goNetId.ServerInit();
      Debug.Log("Spawning object " + resourcePath + " with ID " + goNetId.ID);
      goNetId.ResourcePath = resourcePath; // for sending

      // ok send that
      if (Peer != null)
      {
        List<TransformAndPath> list = new List<TransformAndPath>();

        for (int i = 0; i < go.transform.childCount; i++)
        {
          RecursiveGenerateNetIds(go.transform.GetChild(i).name, go.transform.GetChild(i), list);
        }

        BroadcastSpawnObject(resourcePath, goNetId, list);
      }

      return go;
    }

    /// <summary>
    /// Resends a spawn for every tracked object, with skipGenerate set so existing child IDs are
    /// kept. The spawns go to all connections, not only conn. A snapshot follows.
    /// </summary>
    public void SendCurrentState(NetConnection conn)
    {
      foreach (var v in this.Spawned)
      {
        List<TransformAndPath> list = new List<TransformAndPath>();

        for (int i = 0; i < v.transform.childCount; i++)
        {
          RecursiveGenerateNetIds(v.transform.GetChild(i).name, v.transform.GetChild(i), list, true);
        }

        BroadcastSpawnObject(v.ResourcePath, v, list);
      }

      NetworkedComponent.GenerateSnapshot(true);
    }

    /// <summary>
    /// Packet layout, in read order: type, scene index, cached path, root ID, position, rotation,
    /// scale, a false flag, a short child count, then each child's path and int ID. The receiver
    /// must read fields in this order.
    /// </summary>
    void BroadcastSpawnObject(string resourcePath, NetworkId goNetId, List<TransformAndPath> list)
    {
      var msg = CreateMessage(NetworkPacketType.SpawnObject);
      msg.WriteCurrentSceneIndex();
      StringCompression.WriteCachedString(msg, resourcePath);
      msg.WriteNetworkId(goNetId);
      msg.Write(goNetId.transform.position);
      msg.Write(goNetId.transform.rotation);
      msg.Write(goNetId.transform.localScale);

      msg.Write(false);

      // The child count is written as a 16-bit signed value.
      msg.Write((short)list.Count);
      foreach (var v in list)
      {
        // Passing the transform as context lets the Unity console highlight that object.
        Debug.Log(v.path + ": " + v.id, v.trans);

        msg.Write(v.path);
        msg.Write((int)v.id.ID);
      }

      this.Broadcast(msg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Destroys every registered networked object, then clears both registries.
    /// </summary>
    public void Cleanup()
    {
      // Iterates a copy, so changes to the registry while objects are destroyed cannot break the
      // loop. The check on v skips objects Unity already destroyed.
      foreach (var v in new List<NetworkId>(NetworkId.GetAll()))
      {
        if (v)
        {
          Destroy(v.gameObject);
        }
      }

      NetworkId.ClearRegistered();

      foreach (var v in new List<NetworkedComponent>(NetworkedComponent.GetAll()))
      {
        if (v)
        {
          Destroy(v.gameObject);
        }
      }

      NetworkedComponent.ResetActive();
    }

    /// <summary>
    /// Registered packet handlers are cleared, so they must be registered again after a reset.
    /// </summary>
    public void Reset()
    {
      if (this.IsServer || this.IsClient)
      {
        this.Shutdown();
      }

      this.Cleanup();

      this.PacketHandlers.Clear();
      NetworkedTransform.Transforms.Clear();
    }

    struct TransformAndPath
    {
      public string path;
      public Transform trans;
      public NetworkId id;
    }

    /// <summary>
    /// Collects every NetworkId below trans, with slash-separated paths from the first child level.
    /// For example, a child "Arm" holding "Hand" gives "Arm" and "Arm/Hand". Unless skipGenerate is
    /// set, each ID is initialised again.
    /// </summary>
    void RecursiveGenerateNetIds(string rootName, Transform trans, List<TransformAndPath> list, bool skipGenerate = false)
    {
      var gid = trans.GetComponent<NetworkId>();
      if (gid)
      {
        if (!skipGenerate) gid.ServerInit();
        list.Add(new TransformAndPath()
        {
          id = gid,
          path = rootName,
          trans = trans,
        });
      }

      for (int i = 0; i < trans.childCount; i++)
      {
        var child = trans.GetChild(i);
        if (rootName == null)
        {
          RecursiveGenerateNetIds(child.name, child, list, skipGenerate);
        }
        else
        {
          RecursiveGenerateNetIds(rootName + "/" + child.name, child, list, skipGenerate);
        }
      }
    }

    /// <summary>
    /// Server only. It loads the scene locally, resets local timing to that scene's build index,
    /// and then tells clients to load the same scene, with the same mode, over the reliable ordered
    /// Transform channel.
    /// </summary>
    public void LoadLevel(string scene, LoadSceneMode mode = LoadSceneMode.Single)
    {
      if (IsServer)
      {
        SceneManager.LoadScene(scene, mode);
        var changePlayersMessage = CreateMessage(NetworkPacketType.ChangeLevel);

        NetworkTimeControllerComponent.SetupLocal(SceneManager.GetSceneByName(scene).buildIndex);
        Debug.Log("Please be second");
        StringCompression.WriteCachedString(changePlayersMessage, scene);
        changePlayersMessage.Write((byte)mode);

        Broadcast(changePlayersMessage, NetDeliveryMethod.ReliableOrdered, NetChannel.Transform);
      }
      else
      {
        throw new InvalidOperationException("Attempted to change server level from client");
      }
    }

    void Start()
    {
      // Notifies static subscribers once Unity starts this component.
      if (OnManagerCreated != null)
      {
        OnManagerCreated(this);
      }
    }

    void OnDestroy()
    {
      Debug.Log("NETWORK MANAGER DESTROYED");
      // Shutdown clears the mode, so the Reset that follows skips its own shutdown and only cleans
      // up.
      this.Shutdown();
      this.Reset();
    }
  }
}
