/*
 * Handles incoming client-side network packets. While enabled, it registers handlers on
 * NetworkManager.Instance for RPCs, spawns, destroys, level changes and time sync, plus a
 * connection-status callback, and removes them all on disable. A spawn packet becomes a
 * SpawnCommand. It is instantiated at once when its scene is active, its parent resolves and none
 * of its IDs is registered; otherwise it waits in DelayedSpawnCommands. Each Update retries the
 * queued spawns, flushes delayed RPCs and only then pumps NetworkManager messages, so handlers run
 * from inside this Update and anything they queue is retried on the next frame.
 */
using Lidgren.Network;
using Networking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ClientDataHandler : MonoBehaviour {
    /// <summary>
    /// A decoded spawn request: the prefab path under Resources, the root network ID, the world
    /// pose, an optional parent ID, and the IDs to give to nested NetworkId children.
    /// </summary>
    public struct SpawnCommand {
        public byte sceneID;
        public string path;
        /// <summary>
        /// Counts retries in Update. Because SpawnCommand is a struct, each increment only persists
        /// once the copy is written back into the list.
        /// </summary>
        public int IDTries;
        public NetIdType id;

        // ChildSpawns
        public struct ChildSpawn {
            public string path;
            public NetIdType nestedid;
        }

        public NetConnection SenderConnection;
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scl;
        /// <summary>
        /// Null means the object has no parent. A value is resolved through the NetworkId registry
        /// each time parent is read.
        /// </summary>
        public NetIdType? parentId;
        /// <summary>
        /// Yields null when there is no parent ID, or when the ID is unregistered or its object has
        /// been destroyed. Unity's overloaded bool test treats a destroyed object as false.
        /// </summary>
        public Transform parent {
            get {
                var parentNetId = parentId.HasValue ? NetworkId.GetObjectByID(parentId.Value) : null;
                return parentNetId ? parentNetId.transform : null;
            }
        }
        int numNetIds;
        public List<ChildSpawn> ChildSpawns;
        /// <summary>
        /// The read order must match the sender exactly: scene index, cached-string path, root ID,
        /// position, rotation, scale, a has-parent flag followed by a parent ID, an Int16 child
        /// count, then that many pairs of plain string path and ID.
        /// </summary>
        public SpawnCommand(NetworkManager.NetworkPacket packet) {
            IDTries = 0;
            var mess = packet.Message;
            SenderConnection = mess.SenderConnection;
            sceneID = mess.ReadSceneIndex();
            path = StringCompression.ReadCachedString(mess);
            id = mess.ReadNetworkIdValue();
            pos = mess.ReadVector3();
            rot = mess.ReadQuaternion();
            scl = mess.ReadVector3();
            ChildSpawns = new List<ChildSpawn>();
            if (mess.ReadBoolean()) {
                parentId = mess.ReadNetworkIdValue();
            }
            else {
                parentId = null;
            }
            // The count is read as Int16, so a negative value leaves ChildSpawns empty.
            numNetIds = packet.Message.ReadInt16();
            Debug.Log("Reading " + numNetIds + "...");
            for (int i = 0; i < numNetIds; i++) {
                var npath = mess.ReadString();
                var nestedid = mess.ReadNetworkIdValue();
                ChildSpawn cs = new ChildSpawn();
                cs.path = npath;
                cs.nestedid = nestedid;
                ChildSpawns.Add(cs);
            }
        }
        
        public bool IsActiveScene {
            get {
                return sceneID == SceneManager.GetActiveScene().buildIndex;
            }
        }

        /// <summary>
        /// True when no parent is required, or when the required parent currently resolves to a
        /// live object.
        /// </summary>
        public bool ParentPresent {
            get {
                return !parentId.HasValue || parent;
            }
        }

        /// <summary>
        /// True if the root ID or any child ID is already registered, because spawning then would
        /// collide inside NetworkId.ClientInit.
        /// </summary>
        public bool IDUsed {
            get {
                if(NetworkId.GetObjectByID(id) != null) {
                    return true;
                }
                foreach (var child in ChildSpawns) {
                    if(NetworkId.GetObjectByID(child.nestedid) != null) {
                        return true;
                    }
                }
                return false;
            }
        }
    }
    /// <summary>
    /// Pending spawns that could not run on arrival. Update drains this list.
    /// </summary>
    public List<SpawnCommand> DelayedSpawnCommands = new List<SpawnCommand>();
    private void HandleStaticRPC(NetworkManager.NetworkPacket packet) {
        RPCSystem.ExecuteStaticRPC(packet.Message);
    }

    private void HandleObjectRPC(NetworkManager.NetworkPacket packet) {
        var buffer = packet.Message;
        NetIdType id = buffer.ReadNetworkIdValue();
        Type type = buffer.ReadType();
        RPCSystem.ExecuteObjectRPC(id, type, packet.Message);
    }

    /// <summary>
    /// The ID must be set before ClientInit, because ClientInit registers the component under its
    /// current ID.
    /// </summary>
    void ProcessSpawnCommand(SpawnCommand command) {
        GameObject spawnedObject = Instantiate(Resources.Load<GameObject>(command.path));
        var idc = spawnedObject.GetComponent<NetworkId>();
        idc.ID = command.id;
        idc.ClientInit();
        idc.OnRemoteCreate(command.SenderConnection);
        spawnedObject.transform.position = command.pos;
        spawnedObject.transform.rotation = command.rot;
        spawnedObject.transform.localScale = command.scl;
        // The parent is assigned after the pose. Unity's parent setter keeps world placement, so
        // the received values act as world-space values and Unity recomputes the local ones.
        spawnedObject.transform.parent = command.parent;
        // Each child path is looked up relative to the spawned root and given its nested ID, so
        // server and client share IDs for sub-objects.
        foreach (var child in command.ChildSpawns) {
            var childtra = spawnedObject.transform.Find(child.path);
            var component = childtra.GetComponent<NetworkId>();
            component.OnRemoteCreate(command.SenderConnection);
            component.ID = child.nestedid;
            component.ClientInit();
            Debug.Log("Setting up " + child.path + " @ " + childtra + ", settiing id == " + child.nestedid.Value, childtra);
        }
    }

    private void SpawnObject(NetworkManager.NetworkPacket packet) {
        var command = new SpawnCommand(packet);
        // All three conditions must hold for an immediate spawn. Any failure defers the command
        // rather than dropping it.
        if (command.IsActiveScene && command.ParentPresent && !command.IDUsed) {
            ProcessSpawnCommand(command);
        }
        else {
            DelayedSpawnCommands.Add(command);
        }
    }

    /// <summary>
    /// An ID that resolves to no live object is ignored, so a destroy for something already gone is
    /// harmless.
    /// </summary>
    private void DestroyObject(NetworkManager.NetworkPacket packet) {
        var nId = Networking.NetIdExtensions.ReadNetworkId(packet.Message);
        if (nId) {
            Destroy(nId.gameObject);
        }
    }

    /// <summary>
    /// A peer that has just reached Connected is sent the full current state.
    /// </summary>
    void ConnChange(NetConnection conn) {
        if (conn.Status == NetConnectionStatus.Connected) {
            NetworkManager.Instance.SendCurrentState(conn);
        }
    }

    private void ChangeLevel(NetworkManager.NetworkPacket packet) {
        // Physics initialisation is cleared before the load, so it is redone for the new scene.
        Networking.NetworkManager.Instance.PhysicsInit = false;
        var msg = packet.Message;
        var sceneName = StringCompression.ReadCachedString(msg);
        // The byte is cast straight to Unity's LoadSceneMode, where 0 is Single and 1 is Additive.
        var mode = (LoadSceneMode)msg.ReadByte();
        SceneManager.LoadScene(sceneName, mode);
    }

    private void SyncTime(NetworkManager.NetworkPacket packet) {
        var msg = packet.Message;
        var remoteTime = msg.ReadDouble();
        Networking._TimingInternal.NetworkTimeControllerComponent.SetupRemote(remoteTime, msg.SenderConnection);
        // The remote clock is set up first, so the physics time taken from NetworkTime already
        // reflects the sender's time.
        PhysicsController.Instance.SetTime(NetworkTime.timeSinceLevelLoad);
    }

    /// <summary>
    /// The handlers registered here are cleared in OnDisable for each packet type in the same set.
    /// </summary>
    void OnEnable() {
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.StaticRPC, HandleStaticRPC);
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.ObjectRPC, HandleObjectRPC);
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.SpawnObject, SpawnObject);
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.DestroyObject, DestroyObject);
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.ChangeLevel, ChangeLevel);
        NetworkManager.Instance.RegisterPacketHandler(NetworkPacketType.SynchronizeTime, SyncTime);
        NetworkManager.Instance.OnClientConnectionStatusChanged += ConnChange;
    }

    /// <summary>
    /// A static RPC registered under the name "staticrpctest". It only logs its arguments.
    /// </summary>
    [StaticRPC("staticrpctest")]
    static void StaticRPCTest(string message, Vector3 vec) {
        Debug.Log("RPC: " + message + " - " + vec);
    }

    void OnDisable() {
        NetworkManager.Instance.ClearHandler(NetworkPacketType.StaticRPC);
        NetworkManager.Instance.ClearHandler(NetworkPacketType.ObjectRPC);
        NetworkManager.Instance.ClearHandler(NetworkPacketType.SpawnObject);
        NetworkManager.Instance.ClearHandler(NetworkPacketType.DestroyObject);
        NetworkManager.Instance.ClearHandler(NetworkPacketType.ChangeLevel);
        NetworkManager.Instance.ClearHandler(NetworkPacketType.SynchronizeTime);
        NetworkManager.Instance.OnClientConnectionStatusChanged -= ConnChange;
    }

    /// <summary>
    /// Pending spawns are retried before new messages are processed, so a command queued during
    /// this frame's ProcessMessages waits until the next frame.
    /// </summary>
    void Update() {
        if (DelayedSpawnCommands.Count > 0) {
            // Walks backwards, so RemoveAt(i) only shifts entries that have already been visited.
            for (int i = DelayedSpawnCommands.Count-1; i >=0; i--) {
                SpawnCommand comm = DelayedSpawnCommands[i];
                // A command whose scene is inactive or whose parent is missing stays queued
                // without using up a try.
                if (comm.IsActiveScene && comm.ParentPresent) {
                    if (NetworkId.GetObjectByID(comm.id)) {
                        // A post-increment against 120: tries 0 through 119 keep the command, and
                        // the check that sees 120 removes it. That gives 121 frames with the root
                        // ID taken before the command is dropped.
                        if (comm.IDTries++ < 120) {
                            // Writes the incremented copy back. Without this, IDTries would never
                            // advance.
                            DelayedSpawnCommands[i] = comm;
                            Debug.Log("Skipping " + comm.path + " because object already exists with ID " + comm.id);
                        }
                        else {
                            Debug.LogError("Invalid spawn command for "+comm.path + " w/ id " + comm.id + " past attempt threshold, removing...");
                            DelayedSpawnCommands.RemoveAt(i);
                        }
                    }
                    else {
                        // Only the first busy child ID counts, so a single frame uses at most one
                        // try however many children collide.
                        bool childUsed = false;
                        foreach (var v in comm.ChildSpawns) {
                            if (!childUsed && NetworkId.GetObjectByID(v.nestedid)) {
                                childUsed = true;
                                if (comm.IDTries++ < 120) {
                                    DelayedSpawnCommands[i] = comm;
                                    Debug.Log("Skipping " + comm.path + " because child object already exists for " + v.path + " with ID " + v.nestedid);
                                }
                                else {
                                    Debug.LogError("Invalid child spawn command for " + comm.path + " w/ id " + comm.id + " past attempt threshold, removing...");
                                    DelayedSpawnCommands.RemoveAt(i);
                                }
                            }
                        }
                        // A child collision means the command was either kept or already removed,
                        // so it must neither spawn nor be removed again.
                        if (childUsed) continue;
                        Debug.Log("Running delayed spawn for " + comm.path);
                        ProcessSpawnCommand(comm);
                        DelayedSpawnCommands.RemoveAt(i);
                    }
                }
            }
        }

        // Delayed RPCs run after the spawns, so RPCs aimed at objects spawned this frame can find
        // them.
        RPCSystem.ProcessDelayedRPCs();

        // Messages are pumped only while a peer exists.
        if (NetworkManager.Instance.Peer != null) {
            NetworkManager.Instance.ProcessMessages();
        }
    }
}
