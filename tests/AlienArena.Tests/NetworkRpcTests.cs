using System;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using Networking;
using UnityEngine;
using Xunit;

/// <summary>The RPC codec, the delayed object RPC and what the other peer spawns and moves, over a real connection to this process's server.</summary>
public class NetworkRpcTests : IDisposable
{
    public struct Payload { public int Count; public string Label; public List<string> Names; }

    static object[] received;

    [StaticRPC("testAllKinds")]
    static void AllKinds(Vector3 v, string s, Quaternion q, int i, float f, bool b, short sh, byte by, NetIdType id, NetworkId netId, Payload p, string none)
    {
        received = new object[] { v, s, q, i, f, b, sh, by, id, netId, p, none };
    }

    readonly NetClient client;

    public NetworkRpcTests()
    {
        Play.Start();
        NetworkController.Create();
        NetworkManager.Instance.StartServer(NetworkManager.DefaultPort);
        client = new NetClient(new NetPeerConfiguration(NetworkManager.AppName));
        client.Start();
        client.Connect("127.0.0.1", NetworkManager.DefaultPort);
        Assert.True(Play.Until(() => { client.ReadMessage(); return NetworkManager.Instance.Peer.ConnectionsCount == 1 && client.ServerConnection != null; }));
    }

    public void Dispose()
    {
        client.Shutdown("bye");
        NetworkManager.Instance.Shutdown();
        Engine.Reset();
        Play.Frames(2);
    }

    /// <summary>The next message of this packet type that the client receives, positioned after the type byte.</summary>
    NetIncomingMessage Receive(NetworkPacketType type)
    {
        NetIncomingMessage found = null;
        Assert.True(Play.Until(() =>
        {
            NetIncomingMessage m;
            while (found == null && (m = client.ReadMessage()) != null)
                if (m.MessageType == NetIncomingMessageType.Data && m.ReadByte() == (byte)type) found = m;
            return found != null;
        }));
        return found;
    }

    [Fact]
    public void StaticRpcCarriesEveryKindOfArgument()
    {
        GameObject go = NetworkManager.Instance.SpawnObject("Testing/SyncVarTest", Vector3.zero, Quaternion.identity);
        NetworkId netId = go.GetComponent<NetworkId>();
        var payload = new Payload { Count = 3, Label = "boxed", Names = new List<string> { "a", "b" } };
        NetworkManager.Instance.BroadcastStaticRPC("testAllKinds", new Vector3(1, 2, 3), "text", Quaternion.Euler(0, 90, 0), 7, 2.5f, true,
            (short)-4, (byte)200, (NetIdType)99, netId, payload, null);
        RPCSystem.ExecuteStaticRPC(Receive(NetworkPacketType.StaticRPC));
        Assert.Equal(new Vector3(1, 2, 3), received[0]);
        Assert.Equal("text", received[1]);
        Assert.True(Quaternion.Euler(0, 90, 0) == (Quaternion)received[2]);
        Assert.Equal(new object[] { 7, 2.5f, true, (short)-4, (byte)200 }, received[3..8]);
        Assert.Equal(99, ((NetIdType)received[8]).Value);
        Assert.Same(netId, received[9]);
        var p = (Payload)received[10];
        Assert.Equal((3, "boxed"), (p.Count, p.Label));
        Assert.Equal(new[] { "a", "b" }, p.Names);
        Assert.Null(received[11]);
    }

    [Fact]
    public void ObjectRpcForAnObjectNotYetThereRunsWhenItArrives()
    {
        var log = new List<string>();
        NetConnection sender = null;
        Action<string, LogType> logged = (text, type) => { log.Add(text); if (text.EndsWith("late")) sender = RPCSystem.RpcSender; };
        Debug.LogWritten += logged;
        try
        {
            GameObject go = NetworkManager.Instance.SpawnObject("Testing/SyncVarTest", Vector3.zero, Quaternion.identity);
            go.GetComponent<SyncVarTest>().SendRPC("oRcvRPC", "late");
            NetIncomingMessage msg = Receive(NetworkPacketType.ObjectRPC);
            NetIdType id = msg.ReadNetworkIdValue();
            Type type = msg.ReadType();
            UnityEngine.Object.DestroyImmediate(go);
            RPCSystem.ExecuteObjectRPC(id, type, msg);
            // Another RPC runs meanwhile; the delayed one still runs as its own sender's
            NetworkManager.Instance.BroadcastStaticRPC("staticrpctest", "meanwhile", Vector3.zero);
            RPCSystem.ExecuteStaticRPC(Receive(NetworkPacketType.StaticRPC));
            Play.Frames(2);
            Assert.DoesNotContain("Received RPC with data: late", log);
            GameObject arrived = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Testing/SyncVarTest"));
            NetworkId arrivedId = arrived.GetComponent<NetworkId>();
            arrivedId.ID = id;
            arrivedId.ClientInit();
            Assert.True(Play.Until(() => log.Contains("Received RPC with data: late")));
            Assert.Same(msg.SenderConnection, sender);
        }
        finally
        {
            Debug.LogWritten -= logged;
        }
    }

    /// <summary>The other peer spawns a test object with this id (its Part's id + 1) at z 10, under parent if given.</summary>
    void Spawn(int id, int? parent = null)
    {
        NetOutgoingMessage m = client.CreateMessage();
        m.Write((byte)NetworkPacketType.SpawnObject);
        m.WriteCurrentSceneIndex();
        m.WriteCachedString("Testing/SyncVarTest");
        m.Write(id);
        m.Write(new Vector3(0, 0, 10));
        m.Write(Quaternion.identity);
        m.Write(Vector3.one);
        m.Write(parent.HasValue);
        if (parent.HasValue) m.Write(parent.Value);
        m.Write((short)1);
        m.Write("Part");
        m.Write(id + 1);
        client.SendMessage(m, NetDeliveryMethod.ReliableOrdered, 0);
    }

    /// <summary>The other peer's packet of a tick of total transforms: these ids at z 10.5.</summary>
    void Batch(int tick, int total, IEnumerable<int> ids)
    {
        NetOutgoingMessage m = client.CreateMessage();
        m.Write((byte)NetworkPacketType.TransformBatch);
        m.Write(0.02f);
        m.Write(0.06f);
        m.WriteCurrentSceneIndex();
        m.Write(false);
        m.Write(tick);
        m.Write(total);
        m.Write(ids.Count());
        foreach (int id in ids)
        {
            m.Write(id);
            m.Write((byte)3);
            m.WriteCompressedVector(new Vector3(0, 0, 10.5f), -200, 200, 22);
            m.WriteCompressedQuaternion(Quaternion.identity);
        }
        client.SendMessage(m, NetDeliveryMethod.ReliableOrdered, 0);
    }

    [Fact]
    public void SpawnUnderAParentNotYetThereWaitsForIt()
    {
        Spawn(9002, 9000);
        Assert.True(Play.Until(() => UnityEngine.Object.FindObjectOfType<ClientDataHandler>().DelayedSpawnCommands.Count == 1));
        var parent = new GameObject("Parent").AddComponent<NetworkId>();
        parent.ID = 9000;
        parent.ClientInit();
        Assert.True(Play.Until(() => NetworkId.GetObjectByID(9002)));
        Assert.Same(parent.transform, NetworkId.GetObjectByID(9002).transform.parent);
    }

    [Fact]
    public void SpawnedCopiesFollowFromWhereSpawnedAndATickIsAcknowledgedOnceAllItsPacketsArrive()
    {
        // The level starts; the other peer spawns 17 objects and sends their first tick with them in two packets (16 and 1), the
        // second lost for a while: the tick is not acknowledged (its transforms are sent again) until it arrives
        Networking._TimingInternal.NetworkTimeControllerComponent.SetupLocal(0);
        int[] ids = Enumerable.Range(0, 17).Select(i => 9000 + 2 * i).ToArray();
        float lowest = 10;
        PhysicsController.Instance.OnPhysicsTick += () => lowest = ids.Select(id => NetworkId.GetObjectByID(id)).Where(c => c).Select(c => c.transform.position.z).Append(lowest).Min();
        foreach (int id in ids) Spawn(id);
        int tick = TransformSyncManager.Instance.CurrentTick;
        Batch(tick, 17, ids.Take(16));
        Play.Frames(10);
        for (NetIncomingMessage m; (m = client.ReadMessage()) != null;)
            Assert.False(m.MessageType == NetIncomingMessageType.Data && m.ReadByte() == (byte)NetworkPacketType.SnapshotAck);
        Batch(tick, 17, ids.Skip(16));
        Assert.Equal(tick, Receive(NetworkPacketType.SnapshotAck).ReadInt32());
        // Next ticks: the copies go on from where they were spawned, none by the origin
        Assert.True(Play.Until(() =>
        {
            Batch(TransformSyncManager.Instance.CurrentTick, 17, ids.Take(16));
            Batch(TransformSyncManager.Instance.CurrentTick, 17, ids.Skip(16));
            return ids.All(id => NetworkId.GetObjectByID(id).transform.position.z > 10.49f);
        }));
        Assert.InRange(lowest, 9.99f, 10);
    }
}
