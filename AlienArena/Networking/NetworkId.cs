/*
 * Maps network IDs to live NetworkId components through a static dictionary that every instance
 * shares. On the server, ServerInit generates a free ID and marks the object owned. On a client,
 * the ID is assigned first and ClientInit registers it as not owned. Start is a fallback that
 * generates and registers an ID for any component whose ID is still negative. OnDestroy broadcasts
 * a DestroyObject packet for owned objects while networked, then unregisters the ID. NetIdType
 * wraps an int with implicit conversions both ways.
 */
using Lidgren.Network;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Networking {
    /// <summary>
    /// Identifier for objects spawned in game.
    /// Required for network transform and general synchronized variable modification over server/client
    /// </summary>
    public class NetworkId : MonoBehaviour {

        /// <summary>
        /// Shared by all instances and keyed by ID. Entries can go stale when their object is
        /// destroyed without OnDestroy removing them, so the init methods purge entries that
        /// compare equal to null.
        /// </summary>
        static Dictionary<NetIdType, NetworkId> RegisteredObjects = new Dictionary<NetIdType, NetworkId>();
        /// <summary>
        /// The base that GenerateID starts searching from. It is reset by ClearRegistered and set
        /// by _setNetIDNext.
        /// </summary>
        static NetIdType newId = 0;
        /// <summary>
        /// A static RPC that only takes effect on clients, where it moves the search base to the
        /// received value plus 150.
        /// </summary>
        [StaticRPC("_setNetIDNext")]
        static void _setNetIDNext(int id) {
            if (NetworkManager.Instance.IsClient) {
                newId = id + 150;
            }
        }

        public static int Count {
            get {
                return RegisteredObjects.Count;
            }
        }

        public static IEnumerable<NetworkId> GetAll() {
            foreach (var pair in RegisteredObjects) {
                yield return pair.Value;
            }
        }
        /// <summary>
        /// Returns null for an unknown ID.
        /// </summary>
        public static NetworkId GetObjectByID(NetIdType id) {
            return RegisteredObjects.ContainsKey(id)
                ? RegisteredObjects[id]
                : null;
        }

        /// <summary>
        /// -1 marks an ID that has not been assigned. Start checks for any negative value.
        /// </summary>
        NetIdType _id = -1;
        public NetIdType ID {
            get {
                return _id;
            }
            set {
                _id = value;
            }
        }

        public NetConnection RemoteOwner {
            get;
            internal set;
        }

        public bool Owned {
            get;
            internal set;
        }
        public string ResourcePath {
            get;
            internal set;
        }

        public void OnRemoteCreate(NetConnection creator) {
            RemoteOwner = creator;
        }

        /// <summary>
        /// Owned marks this side as the authority. OnDestroy only broadcasts destruction for owned
        /// objects.
        /// </summary>
        public void ServerInit() {
            ID = GenerateID();
            Owned = true;
            try { 
            // A destroyed object left in the map compares equal to null under Unity's operator,
            // and it is removed so that its ID can be reused.
            if (RegisteredObjects.ContainsKey(ID) && RegisteredObjects[ID] == null) {
                RegisteredObjects.Remove(ID);
            }
            // Dictionary.Add throws when a live object already holds the ID. The catch logs both
            // objects and rethrows.
            RegisteredObjects.Add(ID, this);
            }
            catch (System.Exception e) {
                Debug.LogError("Failed to assign network ID "+ID.Value + " to owned object " + gameObject + ", already belongs to " + RegisteredObjects[ID].gameObject, this);
                throw e;
            }
        }

        /// <summary>
        /// Expects ID to have been set by the caller beforehand, as ClientDataHandler does.
        /// </summary>
        public void ClientInit() {
            Owned = false;
            try { 
            if (RegisteredObjects.ContainsKey(ID) && RegisteredObjects[ID] == null) {
                RegisteredObjects.Remove(ID);
            }

            RegisteredObjects.Add(ID, this);
            }
            catch (System.Exception e) {
                Debug.LogError("Failed to assign network ID " + ID.Value + " to " + gameObject + ", already belongs to " + RegisteredObjects[ID].gameObject, this);
                throw e;
            }
        }

        /// <summary>
        /// Client IDs start 16384 above the base, which keeps them apart from server-generated ones
        /// while the base stays lower. For example, base 0 on a client tries 16384, and if that is
        /// taken, 16385.
        /// </summary>
        static NetIdType GenerateID() {
            int id = (int)newId + (NetworkManager.Instance.IsClient ? 16384 : 0);
            while (RegisteredObjects.ContainsKey(id) && RegisteredObjects[id] != null) {
                id++;
                // On int overflow the search wraps to 0 instead of continuing into negative IDs.
                if (id < 0) id = 0;
            }

            return id;
        }


        void Start() {
            if (_id < 0) {
                Debug.LogError("Unassigned network id - id of ("+gameObject.name+") id should not be " + _id.Value, this);
                // This fallback assigns with the indexer, so an existing entry is overwritten
                // rather than throwing.
                _id = GenerateID();
                // The object counts as owned on the server or when there is no peer, as in offline
                // play.
                Owned = NetworkManager.Instance.IsServer || NetworkManager.Instance.Peer == null;
                RegisteredObjects[ID] = this;
            }
        }

        void OnDestroy() {
            // Only the owner announces destruction, and only while a network manager and peer
            // exist.
            if (Owned && NetworkManager.Instance != null && NetworkManager.Instance.Peer != null) {
                NetOutgoingMessage mess = NetworkManager.Instance.CreateMessage(NetworkPacketType.DestroyObject);
                Networking.NetIdExtensions.WriteNetworkId(mess, this);

                NetworkManager.Instance.Broadcast(mess, NetDeliveryMethod.ReliableOrdered);
                NetworkManager.Instance.OnDestroySpawned(this);
            }

            if (RegisteredObjects.ContainsKey(ID)) {
                RegisteredObjects.Remove(ID);
                Debug.Log("Removing object of id " + ID);
            }
        }
        
        /// <summary>
        /// Notifies the manager on every disable, not only on destroy.
        /// </summary>
        void OnDisable() {
            NetworkManager.Instance.OnDestroySpawned(this);
        }
        /// <summary>
        /// Resets the ID base and forgets every registered object.
        /// </summary>
        internal static void ClearRegistered() {
            newId = (NetIdType)0;
            RegisteredObjects.Clear();
        }
    }
    /// <summary>
    /// default(NetIdType) has the value 0, while NetworkId starts its own ID at -1.
    /// </summary>
    public struct NetIdType {
        private int m_value;
        private NetIdType(int value) {
            m_value = value;
        }

        public override string ToString() {
            return Value.ToString();
        }

        public int Value {
            get {
                return m_value;
            }
        }

        public static implicit operator NetIdType(int value) {
            return new NetIdType(value);
        }

        public static implicit operator int(NetIdType net) {
            return net.m_value;
        }
    }
}
