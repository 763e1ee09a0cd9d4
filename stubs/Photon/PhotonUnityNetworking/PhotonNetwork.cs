// Stand-in for Photon PUN (PhotonUnityNetworking): Photon.Pun.PhotonNetwork and the
// Photon.Realtime client it drives.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class LoadBalancingPeer : PhotonPeer
    {
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        /// <summary>
        /// Whether the client has joined a room; leaving the server leaves the room too.
        /// </summary>
        public bool InRoom { get; set; }

        public event Action<EventData> EventReceived;

        public void Disconnect()
        {
            InRoom = false;
            LoadBalancingPeer.Disconnect();
        }

        public virtual void OnEvent(EventData photonEvent)
        {
            EventReceived?.Invoke(photonEvent);
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private const byte RaiseEventOperation = 253, EventCodeKey = 244, EventDataKey = 245;
        private static bool createdRoom;

        public static LoadBalancingClient NetworkingClient;

        // On the title screen the client is already connected to the master server.
        static PhotonNetwork()
        {
            NetworkingClient = new LoadBalancingClient();
            NetworkingClient.LoadBalancingPeer.Connect();
        }

        public static bool InRoom => NetworkingClient != null && NetworkingClient.InRoom
            && NetworkingClient.LoadBalancingPeer.PeerState == PeerStateValue.Connected;

        /// <summary>
        /// The client that created the room it is in is that room's master client.
        /// </summary>
        public static bool IsMasterClient => InRoom && createdRoom;

        /// <summary>
        /// With no server, the local millisecond clock stands for the server's.
        /// </summary>
        public static int ServerTimestamp => Environment.TickCount;

        public static double Time => (uint)ServerTimestamp / 1000.0;

        public static bool CreateRoom(string roomName)
        {
            if (InRoom || string.IsNullOrEmpty(roomName) || NetworkingClient.LoadBalancingPeer.PeerState != PeerStateValue.Connected) return false;
            NetworkingClient.InRoom = true;
            createdRoom = true;
            return true;
        }

        public static void Disconnect()
        {
            NetworkingClient?.Disconnect();
            createdRoom = false;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent)
            => InRoom && NetworkingClient.LoadBalancingPeer.SendOperation(RaiseEventOperation,
                new Dictionary<byte, object> { [EventCodeKey] = eventCode, [EventDataKey] = eventContent });

        /// <summary>
        /// Makes the prefab's root object with a PhotonView for the first view id.
        /// </summary>
        public static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject = false, bool instantiateEvent = false)
        {
            var root = new GameObject(parameters.prefabName);
            var view = root.AddComponent<PhotonView>();
            view.ViewID = parameters.viewIDs[0];
            return root;
        }
    }

    public struct InstantiateParameters
    {
        public string prefabName;
        public byte objLevelPrefix;
        public int[] viewIDs;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }

    /// <summary>
    /// Each frame dispatches what the peer received and sends what is queued.
    /// </summary>
    public class PhotonHandler : MonoBehaviour
    {
        protected void Dispatch()
        {
            while (PhotonNetwork.NetworkingClient.LoadBalancingPeer.DispatchIncomingCommands())
            {
            }
        }

        private void LateUpdate()
        {
            Dispatch();
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();
        }
    }
}
