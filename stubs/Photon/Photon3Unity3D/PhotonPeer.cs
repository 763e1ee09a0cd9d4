// Stand-in for Photon's client library (Photon3Unity3D): the peer, its connection state and its
// outgoing queue, and the events it delivers.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public enum PeerStateValue : byte { Disconnected, Connecting, Connected, Disconnecting }

    public class EventData
    {
        public byte Code;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public int Sender { get; set; }
    }

    public class PhotonPeer
    {
        private readonly Queue<byte[]> outgoing = new Queue<byte[]>();

        public PeerStateValue PeerState { get; private set; } = PeerStateValue.Disconnected;

        /// <summary>
        /// Opens no socket: the peer only takes on the connected state.
        /// </summary>
        public virtual bool Connect()
        {
            if (PeerState != PeerStateValue.Disconnected) return false;
            PeerState = PeerStateValue.Connected;
            return true;
        }

        public virtual void Disconnect()
        {
            PeerState = PeerStateValue.Disconnected;
            outgoing.Clear();
        }

        /// <summary>
        /// Queues the operation, serialized as its code and parameters, while connected.
        /// </summary>
        public virtual bool SendOperation(byte operationCode, Dictionary<byte, object> operationParameters)
        {
            if (PeerState != PeerStateValue.Connected) return false;
            outgoing.Enqueue(Protocol.Serialize(new object[] { operationCode, operationParameters }));
            return true;
        }

        /// <summary>
        /// With no socket nothing arrives, so there is never a received command to dispatch.
        /// </summary>
        public virtual bool DispatchIncomingCommands() => false;

        /// <summary>
        /// With no socket the queued operations leave the queue and go nowhere; false means nothing
        /// is left to send.
        /// </summary>
        public virtual bool SendOutgoingCommands()
        {
            if (PeerState != PeerStateValue.Connected) return false;
            outgoing.Clear();
            return false;
        }
    }
}
