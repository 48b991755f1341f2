// Stands for Lidgren.Network's configuration, enums, NetTime and NetUPnP: own code written from the repo's calls.
using System;
using System.Diagnostics;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        StatusChanged = 1 << 0,
        UnconnectedData = 1 << 1,
        ConnectionApproval = 1 << 2,
        Data = 1 << 3,
        DiscoveryRequest = 1 << 5,
        DiscoveryResponse = 1 << 6,
        VerboseDebugMessage = 1 << 7,
        DebugMessage = 1 << 8,
        WarningMessage = 1 << 9,
        ErrorMessage = 1 << 10,
        NatIntroductionSuccess = 1 << 11,
    }

    public enum NetConnectionStatus
    {
        None = 0,
        InitiatedConnect = 1,
        Connected = 5,
        Disconnected = 7,
    }

    public enum NetPeerStatus
    {
        NotRunning = 0,
        Running = 2,
    }

    public enum NetDeliveryMethod
    {
        Unreliable = 1,
        UnreliableSequenced = 2,
        ReliableSequenced = 35,
        ReliableOrdered = 67,
    }

    public enum NetSendResult
    {
        FailedNotConnected = 0,
        Sent = 1,
    }

    public class NetPeerConfiguration
    {
        NetIncomingMessageType disabled = NetIncomingMessageType.ConnectionApproval | NetIncomingMessageType.UnconnectedData
            | NetIncomingMessageType.VerboseDebugMessage | NetIncomingMessageType.NatIntroductionSuccess;

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        internal string AppIdentifier { get; }
        public int Port { get; set; }
        public int MaximumConnections { get; set; } = 32;
        public bool AutoExpandMTU { get; set; }
        public int MaximumTransmissionUnit { get; set; } = 1408;
        public bool AcceptIncomingConnections { get; set; }
        public bool EnableUPnP { get; set; }
        /// <summary>Seconds of extra random delay per packet.</summary>
        public float SimulatedRandomLatency { get; set; }
        /// <summary>Chance (0 to 1) that a packet is dropped.</summary>
        public float SimulatedLoss { get; set; }

        public void EnableMessageType(NetIncomingMessageType type)
        {
            disabled &= ~type;
        }

        internal bool IsMessageTypeEnabled(NetIncomingMessageType type)
        {
            return (disabled & type) == 0;
        }
    }

    public static class NetTime
    {
        static readonly long start = Stopwatch.GetTimestamp();

        /// <summary>Seconds since the clock was first read in this process.</summary>
        public static double Now
        {
            get { return Stopwatch.GetElapsedTime(start).TotalSeconds; }
        }

        /// <summary>NetTime.Now less the UTC clock's seconds since 1970.</summary>
        internal static double UtcBase
        {
            get { return Now - (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds; }
        }
    }

    /// <summary>Port forwarding needs a router, which is a device: it never succeeds here.</summary>
    public class NetUPnP
    {
        public bool ForwardPort(int port, string description)
        {
            return false;
        }
    }

    public class NetConnectionStatistics
    {
        readonly NetConnection connection;

        internal NetConnectionStatistics(NetConnection connection)
        {
            this.connection = connection;
        }

        public long DroppedMessages
        {
            get { return connection.peer == null ? 0 : connection.peer.Statistics.PacketLoss; }
        }
    }
}
