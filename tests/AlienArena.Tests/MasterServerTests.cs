using System;
using System.Collections.Generic;
using System.Linq;
using Networking;
using UnityEngine;
using Xunit;

/// <summary>Remote discovery through the master server stand-in, each side in a process of its own.</summary>
public class MasterServerTests : IDisposable
{
    readonly GameProcess master = new GameProcess("MasterServer");

    public MasterServerTests()
    {
        Play.Start();
        Assert.True(master.WaitFor("Master server: UDP"), master.Output);
    }

    public void Dispose()
    {
        if (NetworkManager.Instance) NetworkManager.Instance.Shutdown();
        Engine.Reset();
        Play.Frames(2);
        master.Dispose();
    }

    static NetworkManager Net { get { return NetworkManager.Instance; } }

    static void HostHere(string name)
    {
        NetworkController.Create();
        Net.ServerName = name;
        Net.StartServer(NetworkManager.DefaultPort);
    }

    static List<MasterServer.ActiveServerToSend> Listed()
    {
        List<MasterServer.ActiveServerToSend> list = null;
        MasterServer.GetServerList(l => list = l);
        Assert.True(Play.Until(() => list != null));
        return list;
    }

    [Fact]
    public void AHostingServerIsListedWhileItRuns()
    {
        HostHere("Listed Arena");
        Assert.True(Play.Until(() => Listed().Any(s => s.Name == "Listed Arena"), 5));
        MasterServer.ActiveServerToSend entry = Listed().Single();
        Assert.Equal((NetworkManager.DefaultPort, 0), (entry.Port, entry.PlayerCount));
        List<MasterServer.ActiveServerToSend> asynchronous = null;
        MasterServer.GetServerListAsync(l => asynchronous = l);
        Assert.True(Play.Until(() => asynchronous != null));
        Assert.Equal(MasterServer.GetServerListBlocking(), asynchronous);
        Net.Shutdown();
        Assert.True(Play.Until(() => Listed().Count == 0, 5));
    }

    [Fact]
    public void AsynchronousListWithTheMasterServerDownIsEmpty()
    {
        master.Dispose();
        List<MasterServer.ActiveServerToSend> asynchronous = null;
        MasterServer.GetServerListAsync(l => asynchronous = l);
        Assert.True(Play.Until(() => asynchronous != null));
        Assert.Empty(asynchronous);
    }

    [Fact]
    public void RemoteDiscoveryListsTheServerAndTheMasterIntroducesTheTwo()
    {
        HostHere("Remote Arena");
        Assert.True(Play.Until(() => Listed().Count == 1, 5));
        using var other = new GameProcess();
        other.Send("press LeftAlt+P", "click Discover Remote Peers");
        Assert.True(other.WaitFor("[Button] Remote Arena"), other.Output);
        other.Send("click Remote Arena");
        Assert.True(other.WaitFor("status changed: Connected"), other.Output + master.Output);
        Assert.True(master.WaitFor("Introducing"), master.Output);
        Assert.True(Play.Until(() => Net.Peer.ConnectionsCount == 1));
    }

    [Fact]
    public void QueryRemoteServersDiscoversEachListedServer()
    {
        using var other = new GameProcess();
        other.Send("press LeftAlt+P", "type 0 Queried Arena", "click Create Server");
        NetworkController.Create();
        Assert.True(Play.Until(() => Listed().Count == 1, 8), master.Output);
        var found = new List<NetworkManager.DiscoveredServer>();
        Net.OnServerDiscovered += found.Add;
        Net.InitializeClient();
        Net.QueryRemoteServers();
        Assert.True(Play.Until(() => found.Count == 1));
        Assert.Equal(("Queried Arena", NetworkManager.DefaultPort), (found[0].ServerName, found[0].Endpoint.Port));
    }
}
