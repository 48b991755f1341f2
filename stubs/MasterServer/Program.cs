// Stand-in for the game's master server (not part of this code), written from MasterServer.cs:
// UDP 25689 (through the Lidgren.Network replacement): HostPing / HostClosedPing [byte, string name, int players]
// record or refresh the sender as a server, ServerShutdown removes it, ClientRequestConnect [byte, IPEndPoint server]
// sends MasterServerIntroduction [byte, IPEndPoint client] to that server, which then meets the client.
// HTTP 8990: GET answers the JSON list [{Name, Address, Port, PlayerCount}] of the servers heard from lately.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lidgren.Network;
using Newtonsoft.Json;

static class Program
{
    const int UdpPort = 25689, WebPort = 8990;
    // Packet types, as MasterServer.MasterServerPacketType numbers them.
    const byte HostPing = 0, HostClosedPing = 1, ServerShutdown = 2, MasterServerIntroduction = 4, ClientRequestConnect = 6;
    // A server not heard from for this long is dropped from the list (servers beat once a second).
    static readonly TimeSpan Expiry = TimeSpan.FromSeconds(10);

    class Entry
    {
        public string Name;
        public string Address;
        public int Port;
        public int PlayerCount;
        [JsonIgnore] public DateTime LastSeen;
    }

    static readonly Dictionary<IPEndPoint, Entry> servers = new Dictionary<IPEndPoint, Entry>();

    static void Main()
    {
        var config = new NetPeerConfiguration("MasterServer") { Port = UdpPort };
        config.EnableMessageType(NetIncomingMessageType.UnconnectedData);
        var peer = new NetPeer(config);
        peer.Start();

        var http = new HttpListener();
        http.Prefixes.Add("http://+:" + WebPort + "/");
        http.Start();
        new Thread(() => Serve(http)) { IsBackground = true }.Start();
        Console.WriteLine("Master server: UDP " + UdpPort + ", HTTP " + WebPort);

        while (true)
        {
            NetIncomingMessage msg;
            while ((msg = peer.ReadMessage()) != null)
                if (msg.MessageType == NetIncomingMessageType.UnconnectedData) Handle(peer, msg);
            Thread.Sleep(5);
        }
    }

    static void Handle(NetPeer peer, NetIncomingMessage msg)
    {
        byte type = msg.ReadByte();
        lock (servers)
        {
            switch (type)
            {
                case HostPing:
                case HostClosedPing:
                    if (!servers.TryGetValue(msg.SenderEndPoint, out Entry e))
                    {
                        servers[msg.SenderEndPoint] = e = new Entry { Address = msg.SenderEndPoint.Address.ToString(), Port = msg.SenderEndPoint.Port };
                        Console.WriteLine("Server up: " + msg.SenderEndPoint);
                    }
                    e.Name = msg.ReadString();
                    e.PlayerCount = msg.ReadInt32();
                    e.LastSeen = DateTime.UtcNow;
                    break;
                case ServerShutdown:
                    if (servers.Remove(msg.SenderEndPoint)) Console.WriteLine("Server down: " + msg.SenderEndPoint);
                    break;
                case ClientRequestConnect:
                    IPEndPoint server = msg.ReadIPEndPoint();
                    Console.WriteLine("Introducing " + msg.SenderEndPoint + " to " + server);
                    NetOutgoingMessage intro = peer.CreateMessage();
                    intro.Write(MasterServerIntroduction);
                    intro.Write(msg.SenderEndPoint);
                    peer.SendUnconnectedMessage(intro, server);
                    break;
            }
        }
    }

    static void Serve(HttpListener http)
    {
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            string json;
            lock (servers)
            {
                foreach (var stale in servers.Where(p => DateTime.UtcNow - p.Value.LastSeen > Expiry).ToList()) servers.Remove(stale.Key);
                json = JsonConvert.SerializeObject(servers.Values.ToList());
            }
            byte[] body = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
