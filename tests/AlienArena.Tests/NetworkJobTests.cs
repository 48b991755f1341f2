using System;
using System.Linq;
using Lidgren.Network;
using Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The network jobs between two processes over 127.0.0.1: this process and the start program.</summary>
public class NetworkJobTests : IDisposable
{
    readonly System.Collections.Generic.List<string> log = new System.Collections.Generic.List<string>();

    public NetworkJobTests()
    {
        Play.Start();
        Debug.LogWritten += Logged;
        DebugConnectToIP.Visible = true;
    }

    void Logged(string text, LogType type) { lock (log) log.Add(text); }
    bool Logs(string text) { lock (log) return log.Any(l => l.Contains(text)); }

    public void Dispose()
    {
        Debug.LogWritten -= Logged;
        if (NetworkManager.Instance) NetworkManager.Instance.Shutdown();
        Engine.Reset();
        Play.Frames(2);
    }

    static NetworkManager Net { get { return NetworkManager.Instance; } }

    /// <summary>This process hosts through its debug window; returns the window.</summary>
    static DebugConnectToIP HostHere(string name)
    {
        var window = new GameObject("Debug").AddComponent<DebugConnectToIP>();
        GUI.Type(0, name);
        GUI.Click("Create Server");
        Assert.True(Play.Until(() => Net.IsServer, 5));
        return window;
    }

    static GameProcess Join(string address)
    {
        var other = new GameProcess();
        other.Send("press LeftAlt+P", "type 0 " + address, "click Connect");
        return other;
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("127.0.0.1:32378")]
    [InlineData("127.0.0.1:port")]
    public void HostAndJoinThroughTheDebugWindow(string address)
    {
        HostHere("Arena");
        using var other = Join(address);
        Assert.True(other.WaitFor("status changed: Connected"), other.Output);
        Assert.True(Play.Until(() => Net.Peer.ConnectionsCount == 1));
        Assert.True(other.WaitFor("[Button] Shutdown"));
        Assert.Equal(address.EndsWith("port"), other.Output.Contains("Invalid port"));
    }

    [Fact]
    public void PasswordIsCheckedOnApproval()
    {
        NetworkController.Create();
        Net.StartServer(NetworkManager.DefaultPort, "secret");
        using (var other = Join("127.0.0.1"))
        {
            Assert.True(other.WaitFor("status changed: Disconnected"), other.Output);
            Assert.True(Logs("incorrect password attempt"));
            Assert.Equal(0, Net.Peer.ConnectionsCount);
        }
        // The right password: a client whose hail holds it, as ConnectToServer(host, port, password) writes it.
        var client = new NetClient(new NetPeerConfiguration(NetworkManager.AppName));
        client.Start();
        NetOutgoingMessage hail = client.CreateMessage();
        hail.Write("secret");
        client.Connect("127.0.0.1", NetworkManager.DefaultPort, hail);
        NetIncomingMessage msg = null;
        Assert.True(Play.Until(() => (msg = client.ReadMessage()) != null && msg.MessageType == NetIncomingMessageType.StatusChanged
            && client.ServerConnection != null && client.ServerConnection.Status == NetConnectionStatus.Connected));
        Assert.True(Logs("Approve!"));
        Assert.Equal(NetworkTimeControllerComponent_LevelLoadTime(), client.ServerConnection.RemoteHailMessage.ReadDouble());
        client.Shutdown("bye");
    }

    static double NetworkTimeControllerComponent_LevelLoadTime() { return Networking._TimingInternal.NetworkTimeControllerComponent._levelLoadTime; }

    [Fact]
    public void LocalDiscoveryListsTheServerAndClickingItConnects()
    {
        HostHere("LanArena");
        using var other = new GameProcess();
        other.Send("press LeftAlt+P", "click Discover Local Peers");
        Assert.True(other.WaitFor("[Button] LanArena"), other.Output);
        other.Send("click LanArena");
        Assert.True(other.WaitFor("status changed: Connected"), other.Output);
    }

    [Fact]
    public void SpawnsReachTheOtherPeerWithTheirIdsAndDestroyFollows()
    {
        HostHere("Spawner");
        GameObject early = Net.SpawnObject("Testing/SyncVarTest", Vector3.zero, Quaternion.identity);
        using var other = Join("127.0.0.1");
        // Joining later, the client gets what was spawned before (SendCurrentState), children included.
        int childId = early.transform.Find("Part").GetComponent<NetworkId>().ID;
        Assert.True(other.WaitFor("Setting up Part @ Part (UnityEngine.Transform), settiing id == " + childId), other.Output);
        GameObject late = Net.SpawnObject("Testing/SyncVarTest", Vector3.one, Quaternion.identity);
        Assert.True(other.WaitFor("settiing id == " + late.transform.Find("Part").GetComponent<NetworkId>().ID), other.Output);
        Assert.True(other.WaitFor("[Window] SyncVarTest(Clone)"));
        UnityEngine.Object.Destroy(early);
        UnityEngine.Object.Destroy(late);
        Assert.True(Play.Until(() => !LastWindow(other).Contains("[Window]")), other.Output);
    }

    static string LastWindow(GameProcess other)
    {
        string output = other.Output;
        return output.Substring(output.LastIndexOf("--- window ---"));
    }

    [Fact]
    public void RpcsSyncVarsAndTransformsReachTheOtherPeer()
    {
        HostHere("Sync");
        using var other = Join("127.0.0.1");
        Assert.True(other.WaitFor("status changed: Connected"), other.Output);
        GameObject go = Net.SpawnObject("Testing/SyncVarTest", Vector3.zero, Quaternion.identity);
        var test = go.GetComponent<SyncVarTest>();
        Assert.True(other.WaitFor("[Window] SyncVarTest(Clone)"));
        Net.BroadcastStaticRPC("staticrpctest", "hello", new Vector3(1, 2, 3));
        Assert.True(other.WaitFor("RPC: hello - (1.0, 2.0, 3.0)"), other.Output);
        test.SendRPC("oRcvRPC", "to the object");
        Assert.True(other.WaitFor("Received RPC with data: to the object"), other.Output);
        test.TestFloat.Value = 42.5f;
        test.TestString.Value = "synced";
        Assert.True(other.WaitFor("[TextField 0] 42.5"), other.Output + string.Join("\n", log));
        Assert.True(other.WaitFor("[TextField 1] synced"), other.Output);
        // The owned transform moves here; the other peer acknowledges the batches that carry it.
        var sync = TransformSyncManager.Instance;
        int moved = sync.CurrentTick;
        go.transform.position = new Vector3(5, 0, 0);
        Assert.True(Play.Until(() => sync.SnapshotAck.Values.Any(t => t > moved)));
    }

    [Fact]
    public void SyncVarOfAReferenceTypeMadeWithItsDefaultTakesAValue()
    {
        NetworkController.Create();
        var test = Net.SpawnObject("Testing/SyncVarTest", Vector3.zero, Quaternion.identity).GetComponent<SyncVarTest>();
        NetworkedComponent.SyncVar<string> note = test.CreateReliableSyncVar<string>();
        note.Value = "noted";
        Assert.Equal("noted", note.Value);
    }

    [Fact]
    public void DebugWindowButtonsDoWhatTheirCodeSays()
    {
        HostHere("Buttons");
        using var other = Join("127.0.0.1");
        Assert.True(Play.Until(() => Net.Peer.ConnectionsCount == 1));
        var body = new GameObject("Body").AddComponent<Rigidbody>();
        VRTK.VRTK_BodyPhysics.bodyRigidbody = body;
        RigidbodyConstraints before = CharacterSettings.ArenaRigidbodyConstraints;
        GUI.Click("Toggle Rotational Constraint Mode: " + (before == RigidbodyConstraints.None ? "Unconstrained" : "Constrained"));
        Play.Frames(1);
        Assert.NotEqual(before, CharacterSettings.ArenaRigidbodyConstraints);
        GUI.Click("Apply Rigidbody Constraints");
        Play.Frames(1);
        Assert.Equal(CharacterSettings.ArenaRigidbodyConstraints, body.constraints);
        GUI.Click("Net Stats");
        Play.Frames(2);
        Assert.Contains(GUI.Controls, c => c.StartsWith("[Label] Server timeSinceLevelLoad: "));
        GUI.Click("Shutdown");
        Assert.True(other.WaitFor("status changed: Disconnected"), other.Output);
        Assert.Null(Net.Peer);
        GUI.Click("Enable Latency Simulation");
        Play.Frames(2);
        GUI.Type(1, "0.25");
        Play.Frames(2);
        Assert.Equal(0.25f, Net.SimulatedLatency);
        GUI.Type(2, "0.");
        Play.Frames(2);
        Assert.Contains("[TextField 2] 0.", GUI.Controls);
        Assert.True(Net.EnablePacketLossAndSimulatedLatency);
        GUI.Click("Force Reset");
        Assert.True(Play.Until(() => SceneManager.GetActiveScene().path == ReturnToMainMenuOnDisconnect.MainMenuScene && !NetworkController.Instance));
        UnityEngine.Object.Destroy(body.gameObject);
    }

    [Fact]
    public void ClientTimeFollowsTheServerAndLevelChangeFollows()
    {
        using var server = new GameProcess();
        server.Send("press LeftAlt+P", "type 0 Timed", "click Create Server");
        Assert.True(server.WaitFor("[Button] Force Singleplayer"), server.Output);
        Play.Frames(60);
        var window = new GameObject("Debug").AddComponent<DebugConnectToIP>();
        GUI.Type(0, "127.0.0.1");
        GUI.Click("Connect");
        Assert.True(Play.Until(() => Net.Peer != null && Net.Peer.ConnectionsCount == 1));
        server.Send("click Net Stats");
        Assert.True(server.WaitFor("Server timeSinceLevelLoad"));
        Play.Frames(5);
        string shown = LastWindow(server).Split('\n').First(l => l.Contains("Server timeSinceLevelLoad"));
        float serverTime = float.Parse(shown.Substring(shown.IndexOf(':') + 1), System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(NetworkTime.timeSinceLevelLoad - serverTime, -0.1f, 0.5f);
        // PhysicsController ticks along, within the second it allows itself ahead of the network time.
        int ticks = PhysicsController.ticksSinceLevelLoad;
        Assert.True(Play.Until(() => PhysicsController.ticksSinceLevelLoad > ticks + 10, 3));
        Assert.InRange(PhysicsController.timeSinceLevelLoad - NetworkTime.timeSinceLevelLoad, -1f, 1f);
        server.Send("click Force Singleplayer");
        Assert.True(Play.Until(() => SceneManager.GetActiveScene().buildIndex == SceneList.ArenaID), server.Output);

        // The start's window lives on through the level change and Force Reset, and hosts again
        int mark = server.LineCount;
        server.Send("click Shutdown");
        Assert.True(Play.Until(() => Logs("status changed: Disconnected")), server.Output);
        server.Send("click Force Reset");
        Assert.True(server.WaitFor("Created NetworkController", after: mark), server.Output);
        server.Send("click Create Server");
        Assert.True(server.WaitFor("[Button] Force Singleplayer", after: mark), server.Output);
        Assert.DoesNotContain("Exception", string.Join("\n", server.Output.Split('\n').Skip(mark)));
    }
}
