/*
 * Synchronises component state between peers through two keyed value stores per component, one
 * sent reliably and one unreliably, and sends RPCs and reparenting for networked objects.
 * Subclasses create SyncVars in InitializeSyncVars, called from Awake, and each SyncVar takes the
 * next integer id in its store. GenerateSnapshot walks the static list of enabled components and
 * lets each owned one write values in OnNetworkSerialize. It then sends each store that has
 * changes, or all entries when forced, and clears the dirty flags. ReadSnapshot merges received
 * entries, firing per-id listeners that SyncVar turns into OnValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using Networking;
using UnityEngine;


namespace Networking
{
    public class NetworkedComponent : MonoBehaviour
    {
        /// <summary>
        /// Cached on the first read of NetID; the Unity bool check also forces a fresh lookup if
        /// the cached component was destroyed, and repeats the lookup on every read while the
        /// object has no NetworkId.
        /// </summary>
        private NetworkId _id;

        public NetworkId NetID
        {
            get
            {
                if (!_id)
                {
                    //cache the component on first get call
                    _id = gameObject.GetComponent<NetworkId>();
                }
                return _id;
            }
        }
        
        /// <summary>
        /// Next id handed out per store. Ids come from creation order, so peers only agree on which
        /// id is which SyncVar if both create them in the same order.
        /// </summary>
        private int _reliableCounter = 0, _unreliableCounter = 0;

        /// <summary>
        /// Maps integer ids to boxed values, each with a dirty flag, plus per-id change listeners;
        /// GenerateSnapshot sends its dirty or full contents and ReadSnapshot merges received
        /// entries into it.
        /// </summary>
        public class NetComponentSerializerState
        {
            public NetComponentSerializerState(bool isReliable)
            {
                IsReliable = isReliable;
            }

            private Dictionary<int, List<Action<object>>> ChangeListeners = new Dictionary<int, List<Action<object>>>();

            private struct DataEntry
            {
                public object Data;
                public bool Dirty;

            }

            private Dictionary<int, DataEntry> _Data = new Dictionary<int, DataEntry>();
            private List<int> keys = new List<int>();

            public void MarkDirty(int id)
            {
                // DataEntry is a struct, so the entry is copied out, changed and stored back. The
                // id must already exist or the indexer throws KeyNotFoundException. This forces a
                // resend even when WriteObject would see no change, such as a reference value
                // mutated in place, which compares equal to itself.
                DataEntry entry = _Data[id];
                entry.Dirty = true;
                _Data[id] = entry;
                IsDirty = true;
            }

            /// <summary>
            /// A new id is always dirty; an existing id turns dirty only when object.Equals says
            /// the value differs. Example: writing boxed 5 over a clean 5 leaves it clean, while
            /// writing 6 marks both the entry and the store dirty.
            /// </summary>
            public void WriteObject(int id, object data)
            {
                if (!_Data.ContainsKey(id))
                {
                    _Data[id] = new DataEntry() {Dirty = true, Data = data};
                    IsDirty = true;
                }
                else if(!Equals(_Data[id].Data, data))
                {
                    DataEntry val = _Data[id];
                    val.Data = data;
                    val.Dirty = true;
                    _Data[id] = val;
                    IsDirty = true;
                }
            }

            public bool Contains(int id)
            {
                return _Data.ContainsKey(id);
            }

            public object ReadObject(int id, object @default = null)
            {
                return _Data.ContainsKey(id) ? _Data[id].Data : @default;
            }

            /// <summary>
            /// Returns default(T) for an absent id; a stored value of another type makes the cast
            /// throw InvalidCastException.
            /// </summary>
            public T ReadObject<T>(int id)
            {
                return (T) ReadObject(id, default(T));
            }

            public object ReadObjectUnsafe(int id)
            {
                return _Data[id].Data;
            }

            public void ReadMessage(NetIncomingMessage msg)
            {
                // The payload is the entry dictionary written by WriteMessage or WriteMessageAll
                // on the sender; each received entry replaces the local one whole, dirty flag
                // included.
                Dictionary<int, DataEntry> deserialized = (Dictionary<int, DataEntry>) msg.ReadFromSerializer();
                foreach (var entry in deserialized)
                {
                    _Data[entry.Key] = entry.Value;

                    //call the change listeners
                    if (ChangeListeners.ContainsKey(entry.Key))
                    {
                        foreach (var action in ChangeListeners[entry.Key])
                        {
                            // Listeners get the boxed DataEntry rather than the bare value;
                            // SyncVar's handler ignores the argument and reads Value itself.
                            action(entry.Value);
                        }
                    }
                }
            }

            public void AddListener(int id, Action<object> listener)
            {
                if (!ChangeListeners.ContainsKey(id))
                {
                    ChangeListeners[id] = new List<Action<object>>();
                }
                ChangeListeners[id].Add(listener);
            }

            /// <summary>
            /// Removes one matching delegate; delegates compare by target and method, so a newly
            /// created delegate for the same method still matches the one that was added.
            /// </summary>
            public void RemoveListener(int id, Action<object> listener)
            {
                if (!ChangeListeners.ContainsKey(id))
                    return;
                
                var act = ChangeListeners[id];
                if(act.Contains(listener))
                    act.Remove(listener);
            }

            /// <summary>
            /// Sends only dirty entries and fires their listeners on the sending side, so an
            /// owner's OnValueChanged runs when GenerateSnapshot sends a change, not when Value is
            /// set. Dirty flags stay set until ClearDirty.
            /// </summary>
            public void WriteMessage(NetOutgoingMessage msg)
            {
                //only dirty state
                Dictionary<int, DataEntry> netState = new Dictionary<int, DataEntry>();

                foreach (KeyValuePair<int, DataEntry> entry in _Data)
                {
                    if (entry.Value.Dirty)
                    {
                        netState[entry.Key] = entry.Value;
                        //call the change listeners

                        if (ChangeListeners.ContainsKey(entry.Key))
                        {
                            foreach (var action in ChangeListeners[entry.Key])
                            {
                                action(entry.Value);
                            }
                        }
                    }
                }

                msg.WriteWithSerializer(netState);
            }

            /// <summary>
            /// Sends every entry with its current dirty flag and fires no listeners;
            /// GenerateSnapshot uses it for forced full sends.
            /// </summary>
            public void WriteMessageAll(NetOutgoingMessage msg)
            {
                //all data
                Dictionary<int, DataEntry> netState = new Dictionary<int, DataEntry>();
                foreach (KeyValuePair<int, DataEntry> entry in _Data)
                {
                     netState[entry.Key] = entry.Value;
                }

                msg.WriteWithSerializer(netState);
            }

            /// <summary>
            /// Unmarks all change bits containing
            /// </summary>
            public void ClearDirty()
            {
                // Keys are copied into the reusable list first, because modifying _Data while
                // enumerating its Keys can invalidate the enumeration.
                keys.Clear();
                IsDirty = false;
                foreach (var key in _Data.Keys)
                    keys.Add(key);

                foreach (var key in keys)
                    _Data[key] = new DataEntry() {Data = _Data[key].Data, Dirty = false};
            }

            /// <summary>
            /// Set whenever an entry turns dirty and cleared only by ClearDirty; GenerateSnapshot
            /// checks it to decide whether to send this store.
            /// </summary>
            public bool IsDirty { get; internal set; }
            public bool IsReliable { get; internal set; }
        }

        private NetComponentSerializerState _unreliableData = new NetComponentSerializerState(false);
        private NetComponentSerializerState _reliableData = new NetComponentSerializerState(true);

        /// <summary>
        /// Shared by every NetworkedComponent; filled by OnEnable and emptied by OnDisable or
        /// ResetActive.
        /// </summary>
        private static List<NetworkedComponent> _activeNetComponents = new List<NetworkedComponent>();
        public static IEnumerable<NetworkedComponent> GetAll()
        {
            for(int i = 0; i < _activeNetComponents.Count; i++)
            {
                if (_activeNetComponents[i] != null)
                    yield return _activeNetComponents[i];
            }
        }

        /// <summary>
        /// For soft scene reloads
        /// </summary>
        public static void ResetActive()
        {
            // Clears without any OnDisable calls, so components that are still enabled send
            // nothing until they are enabled again.
            _activeNetComponents.Clear();
        }

        public static void GenerateSnapshot(bool forceSendAll = false)
        {
            // OnNetworkSerialize must not enable or disable NetworkedComponents, since that
            // changes this list while it is being iterated.
            foreach (var netComponent in _activeNetComponents)
            {
                if (!netComponent.NetID)
                {
                    Debug.LogError("Network Error: No network ID for component " + netComponent);
                    continue;
                }
                if (netComponent.NetID.Owned)
                {
                    //write net state into the network message
                    netComponent.OnNetworkSerialize(netComponent._reliableData, netComponent._unreliableData);

                    // Full sends go on the Transform channel and delta sends on NetComponentSync,
                    // both ReliableSequenced for this store.
                    if (netComponent._reliableData.IsDirty || forceSendAll)
                    {
                        //write data
                        var msg = NetworkManager.Instance.CreateMessage(NetworkPacketType.NetworkedComponentState);
                        // Header order (reliability flag, network id, component type) must match
                        // what ReadSnapshot reads.
                        msg.Write(true);
                        msg.WriteNetworkId(netComponent.NetID);
                        TypeSerializer.WriteType(msg, netComponent.GetType());
                        if (forceSendAll)
                        {
                            netComponent._reliableData.WriteMessageAll(msg);
                            NetworkManager.Instance.Broadcast(msg, NetDeliveryMethod.ReliableSequenced, NetChannel.Transform);
                        }
                        else
                        {
                            netComponent._reliableData.WriteMessage(msg);
                            NetworkManager.Instance.Broadcast(msg, NetDeliveryMethod.ReliableSequenced,NetChannel.NetComponentSync);
                        }
                    }
                    // Unreliable packets can be lost. Because dirty flags are cleared after
                    // sending, a lost delta goes out again only when the value changes again or a
                    // forced full send happens.
                    if (netComponent._unreliableData.IsDirty || forceSendAll)
                    {
                        //write data
                        var msg = NetworkManager.Instance.CreateMessage(NetworkPacketType.NetworkedComponentState);
                        msg.Write(false);
                        msg.WriteNetworkId(netComponent.NetID);
                        TypeSerializer.WriteType(msg, netComponent.GetType());
                        if (forceSendAll)
                        {
                            netComponent._unreliableData.WriteMessageAll(msg);
                            NetworkManager.Instance.Broadcast(msg, NetDeliveryMethod.UnreliableSequenced, NetChannel.Transform);
                        }
                        else
                        {
                            netComponent._unreliableData.WriteMessage(msg);
                            NetworkManager.Instance.Broadcast(msg, NetDeliveryMethod.UnreliableSequenced, NetChannel.NetComponentSync);
                        }
                    }

                    // Cleared after every pass for each owned component, whether or not anything
                    // was sent.
                    netComponent._unreliableData.ClearDirty();
                    netComponent._reliableData.ClearDirty();
                }
            }
        }

        public static void ReadSnapshot(NetIncomingMessage msg)
        {
            bool isReliableData = msg.ReadBoolean();
            NetIdType id = msg.ReadNetworkIdValue();
            NetworkId component = NetworkId.GetObjectByID(id);
            // An unknown id logs an error and drops the message with the rest unread.
            if (!component)
            {
                Debug.LogError("Network Error: Received networkid for inexistent object " + id);
                return;
            }

            var type = TypeSerializer.ReadType(msg);
            var netComp = component.GetComponent(type) as NetworkedComponent;
            // If the object has no component of the sent type, the message is ignored. Otherwise
            // values go straight into the store and fire listeners; OnNetworkDeserialize is not
            // called here.
            if (netComp)
            {
                if (isReliableData)
                    netComp._reliableData.ReadMessage(msg);
                else
                    netComp._unreliableData.ReadMessage(msg);
            }
        }
        
        //alias the serializerstate.create funcs
        public SyncVar<T> CreateReliableSyncVar<T>(T startValue = default(T))
        {
            // The id is the counter's value before the increment: the first reliable SyncVar gets
            // 0 and the next 1. The unreliable counter runs separately, so both stores can hold id
            // 0.
            return new SyncVar<T>(_reliableData, _reliableCounter++, startValue);
        }

        public SyncVar<T> CreateUnreliableSyncVar<T>(T startValue = default(T))
        {
            return new SyncVar<T>(_unreliableData, _unreliableCounter++, startValue);
        }


        // ### RPC CALLS ###

        public void SendRPC(string rpc, params object[] args)
        {
            // Without a peer the RPC is dropped with a warning.
            if (NetworkManager.Instance.Peer == null)
            {
                Debug.LogWarning("Attempted to send RPC " + rpc + " while not connected");
                return;
            }

            Debug.Log("Sending RPC [" + rpc + "] to " + this);

            // Layout is network id, component type, cached RPC name, then arguments;
            // RPCSystem.ExecuteObjectRPC reads the name and arguments and finds the method by this
            // component's runtime type.
            NetOutgoingMessage msg = NetworkManager.Instance.CreateMessage(NetworkPacketType.ObjectRPC);
            msg.WriteNetworkId(NetID);
            TypeSerializer.WriteType(msg, this.GetType());
            msg.WriteCachedString(rpc);

            //limit to net id and component
            msg.WriteRPCArgs(args);

            NetworkManager.Instance.Broadcast(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Registered under this name through StaticRPCAttribute when RPCSystem scans static
        /// methods at startup, non-public ones included.
        /// </summary>
        [StaticRPC("__netComponentSetParent")]
        static void SetNetParent(NetworkId child, NetworkId parent)
        {
            child.transform.parent = parent.transform;
        }

        //send an rpc to set the parent of this net obj
        public void SetParent(NetworkId newParent)
        {
            // The parent is set locally first, then each peer receiving the broadcast does the
            // same through SetNetParent; a null newParent throws here.
            transform.parent = newParent.transform;
            NetworkManager.Instance.BroadcastStaticRPC("__netComponentSetParent", NetID, newParent);
        }


        // ### Serialization functions to overwrite ###

        public virtual void OnNetworkSerialize(NetComponentSerializerState reliable, NetComponentSerializerState unreliable)
        {
           
        }

        public virtual void OnNetworkDeserialize(NetComponentSerializerState reliable, NetComponentSerializerState unreliable)
        {
            
        }
        
        // ### Network Events ###

        protected virtual void InitializeSyncVars()
        {
        }

        /// <summary>
        /// Overrides of Awake must call base, so that InitializeSyncVars runs and SyncVar ids are
        /// assigned.
        /// </summary>
        protected virtual void Awake()
        {
            InitializeSyncVars();
        }

        protected virtual void Start()
        {

        }

        protected virtual void OnEnable()
        {
            _activeNetComponents.Add(this);
        }

        protected virtual void OnDisable()
        {
            _activeNetComponents.Remove(this);
        }
        
        /// <summary>
        /// An object that handles the transfer of object state
        /// </summary>
        public class SyncVar<T>
        {
            private NetComponentSerializerState _state;
            private int _id;

            /// <param name="state">The network serializerstate provided in onNetworkSerialize</param>
            public SyncVar(NetComponentSerializerState state, int id, T startVal)
            {
                //add itself into state
                _state = state;
                _id = id;
                OnValueChanged = null;
                // The listener is registered before the start value is written. WriteObject fires
                // no listeners, so construction raises no event, but the new entry is dirty and
                // goes out on the next snapshot.
                _state.AddListener(id, ListenForChanges);

                Value = startVal;
            }

            /// <summary>
            /// Raised from the store's listeners: on a receiver when ReadSnapshot applies this id,
            /// and on the owner when GenerateSnapshot sends it.
            /// </summary>
            public event Action<T> OnValueChanged; 

            public int ID { get { return _id; } }

            public T Value
            {
                get
                {
                    object read = _state.ReadObject(_id, null);
                    // An absent, null or differently typed entry yields default(T); for example, a
                    // SyncVar<int> whose entry holds null reads as 0.
                    if (read is T)
                    {
                        return (T)read;
                    }

                    return default(T);
                }
                // Goes through WriteObject, so assigning an equal value marks nothing dirty.
                set { _state.WriteObject(_id, value); }
            }

            public void MarkDirty()
            {
                _state.MarkDirty(_id);
            }

            void ListenForChanges(object newVal)
            {
                if(OnValueChanged != null)
                    OnValueChanged.Invoke(Value);
            }

            ~SyncVar()
            {
                //remove instance from the state variables, the syncvar becomes unreferenced
                if(_state != null)
                    _state.RemoveListener(_id, ListenForChanges);
            }
            
            public static implicit operator T(SyncVar<T> net)
            {
                return net.Value;
            }

            public override string ToString()
            {
                if (typeof(T) == typeof(string))
                {
                    return base.ToString() + ": " + Value;
                }

                return base.ToString();
            }

            public override bool Equals(object obj)
            {
                // Compares Value with obj only when obj's type is exactly T, otherwise falls back
                // to reference equality. Example: a SyncVar<int> holding 3 equals the boxed int 3,
                // but not another SyncVar<int> holding 3.
                return obj != null && obj.GetType() == typeof(T) ? Equals(Value, obj) : base.Equals(obj);
            }

            /// <summary>
            /// The hash follows Value and changes whenever the value does, so a SyncVar must not
            /// change value while it is stored as a hash key.
            /// </summary>
            public override int GetHashCode()
            {
                if (Value == null)
                    return base.GetHashCode();
                return Value.GetHashCode();
            }
        }
    }
}
