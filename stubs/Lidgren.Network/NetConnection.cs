// Stands for Lidgren.Network's NetConnection: own code written from the repo's calls, over a LiteNetLib peer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using LiteNetLib;
using LitePeer = LiteNetLib.NetPeer;

namespace Lidgren.Network
{
    public class NetConnection
    {
        internal readonly NetPeer owner;
        internal readonly IPEndPoint endPoint;
        internal LitePeer peer;
        internal ConnectionRequest request;
        internal double requestTime;
        internal NetConnectionStatus state;
        internal double remoteBase;
        internal readonly List<NetIncomingMessage> early = new List<NetIncomingMessage>();

        internal NetConnection(NetPeer owner, IPEndPoint endPoint)
        {
            this.owner = owner;
            this.endPoint = endPoint;
            Statistics = new NetConnectionStatistics(this);
        }

        /// <summary>The status as of the last StatusChanged message read from the peer.</summary>
        public NetConnectionStatus Status { get; internal set; }

        /// <summary>The hail the remote side sent when the connection was made.</summary>
        public NetIncomingMessage RemoteHailMessage { get; internal set; }

        public NetConnectionStatistics Statistics { get; }

        /// <summary>Round trip time in seconds.</summary>
        public float AverageRoundtripTime
        {
            get { return peer == null ? 0f : peer.RoundTripTime / 1000f; }
        }

        /// <summary>
        /// A NetTime.Now of the remote side, in this side's clock: each side sent its NetTime.UtcBase at connect,
        /// and LiteNetLib's pings measure the difference of the two UTC clocks.
        /// </summary>
        public double GetLocalTime(double remoteTimestamp)
        {
            double utcDelta = peer == null ? 0 : peer.RemoteTimeDelta / (double)TimeSpan.TicksPerSecond;
            return remoteTimestamp - (remoteBase - NetTime.UtcBase + utcDelta);
        }

        public void Approve(NetOutgoingMessage localHail)
        {
            var first = new NetBuffer();
            first.Write((byte)NetIncomingMessageType.ConnectionApproval);
            first.Write(NetTime.UtcBase);
            if (localHail != null)
            {
                first.Write(localHail.ToArray());
            }
            Answer(pending =>
            {
                LitePeer accepted = pending.Accept();
                peer ??= accepted;
                accepted?.Send(first.ToArray(), 0, DeliveryMethod.ReliableOrdered);
                owner.FlushSendQueue();
            });
        }

        public void Deny(string reason = "")
        {
            if (request != null)
            {
                owner.Forget(this);
                Answer(pending => pending.Reject(NetPeer.Text(reason)));
            }
        }

        // LiteNetLib registers a connecting peer just after sending its request, so an answer that comes back
        // sooner is lost: answer a request no sooner than 20 ms after it arrived.
        void Answer(Action<ConnectionRequest> answer)
        {
            var pending = request;
            request = null;
            if (pending != null)
            {
                int wait = Math.Max(0, (int)((requestTime + 0.02 - NetTime.Now) * 1000));
                Task.Delay(wait).ContinueWith(_ => answer(pending));
            }
        }

        public override string ToString()
        {
            return "[NetConnection to " + endPoint + "]";
        }
    }
}
