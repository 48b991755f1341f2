using System;
using System.Collections.Generic;
using System.Linq;
using Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LobbyTests : IDisposable
{
    public void Dispose()
    {
        MenuScene.Clean();
    }

    static LoadoutWeaponButton Button(ConnectedMenuUI lobby, string id)
    {
        return lobby.LoadoutSelect.GetComponentsInChildren<LoadoutWeaponButton>().Single(b => b.WeaponID == id);
    }

    [Fact]
    public void Lobby_SlotsFromPrefs_OneButtonAWeapon_ChoosingTheOtherSlotsWeaponSwaps()
    {
        PlayerPrefs.SetString("trslots", "WEAP_SNITCH");
        ShitUI ui = MenuScene.Started();
        NetworkManager.Instance.InitializeClient();
        ConnectedMenuUI lobby = ui.ConnectedMenu;
        ui.PushMode(lobby);
        Assert.Equal(new[] { "WEAP_GRAPPLE", "WEAP_SNIPER", "WEAP_SHOTGUN" }, Loadout.LeftWeaponIDs);
        Assert.Equal(new[] { "WEAP_GRAPPLE", "WEAP_SNIPER", "WEAP_SNITCH" }, Loadout.RightWeaponIDs);
        Assert.Equal("Boomerang", lobby.RightTopText.text);
        Assert.Equal("Awaiting challenger...", lobby.StatusText.text);
        Assert.False(lobby.ReadyButton.interactable);

        lobby.SetupTopLeft();
        Assert.True(lobby.LoadoutGroup.activeSelf);
        Assert.True(lobby.HologramList[0].activeSelf);
        Assert.Equal(4, lobby.LoadoutSelect.GetComponentsInChildren<LoadoutWeaponButton>().Length);
        Assert.Equal(Color.green, Button(lobby, "WEAP_SHOTGUN").GetComponent<Button>().colors.normalColor);

        Button(lobby, "WEAP_SNIPER").Click();
        Assert.Equal("WEAP_SNIPER", PlayerPrefs.GetString("tlslots"));
        Assert.Equal("WEAP_SHOTGUN", PlayerPrefs.GetString("blslots"));
        Assert.Equal(new[] { "WEAP_GRAPPLE", "WEAP_SHOTGUN", "WEAP_SNIPER" }, Loadout.LeftWeaponIDs);
        Assert.Equal("Sniper", lobby.LeftTopText.text);
        Assert.True(lobby.HologramList[1].activeSelf);
        Assert.Equal(Color.green, Button(lobby, "WEAP_SNIPER").GetComponent<Button>().colors.normalColor);
        Assert.Equal(Color.white, Button(lobby, "WEAP_SHOTGUN").GetComponent<Button>().colors.normalColor);

        lobby.LoadoutSelect.Show("WEAP_SNIPER", new List<string> { "WEAP_SNITCH" }, null);
        Assert.False(Button(lobby, "WEAP_SNITCH").GetComponent<Button>().interactable);
        Assert.True(Button(lobby, "WEAP_GRENADE").GetComponent<Button>().interactable);
    }

    [Fact]
    public void Lobby_Hosted_ChallengerJoins_BothReadyLoadsTheArena_WhereTheChallengerFollows()
    {
        using var other = new GameProcess();
        other.Send("press LeftAlt+P");
        ShitUI ui = MenuScene.Started();
        var door = new GameObject("Door").AddComponent<RotateOnReady>();
        door.ReadyRotation = Quaternion.Euler(0, 90, 0);
        door.Speed = 1e6f;
        ui.BaseMenu.HostClick();
        ui.HostServer.ServerNameInputField.text = "Duel";
        ui.HostServer.Host();
        ConnectedMenuUI lobby = ui.ConnectedMenu;
        Assert.True(NetworkManager.Instance.IsServer);
        Assert.Equal("Duel", NetworkManager.Instance.ServerName);
        Assert.Equal("Duel", PlayerPrefs.GetString("host_name"));
        Assert.True(ui.IsCurrentMode(lobby));
        Assert.Equal("[Hosting] Duel", lobby.TitleText.text);
        Assert.Equal("Awaiting challenger...", lobby.StatusText.text);

        Assert.True(other.WaitFor("Connect"));
        other.Send("type 0 127.0.0.1", "click Connect");
        Assert.True(Play.Until(() => lobby.ReadyButton.interactable));
        Assert.Equal("Waiting on opponent...", lobby.StatusText.text);

        // Ready, unready (the pod door follows), ready again
        lobby.SetReady(true);
        Assert.False(lobby.ReadyButton.interactable);
        lobby.SetReady(false);
        Play.Frames(1);
        Assert.Equal(door.NotReadyRotation, door.transform.localRotation);
        lobby.SetReady(true);
        Play.Frames(1);
        Assert.Equal(door.ReadyRotation, door.transform.localRotation);
        Assert.Equal("Waiting on opponent...", lobby.StatusText.text);

        // The challenger's _remotePlayerReady: the host loads the arena and the challenger follows it there
        MenuScene.Receive(typeof(ConnectedMenuUI), "_receiveRemoteReady", true);
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.ArenaScene)));
        GameRules rules = ArenaScene.Build();
        Assert.True(Play.Until(() => rules.LocalCharacterRenderer));
        Assert.True(Vector3.Distance(rules.HostSpawn.position, ArenaScene.Head.position) < 1e-4f);
        Assert.True(other.WaitFor("Setting up LeftHand"));
        // The challenger's arena runs _spawnModel too (its start program has no GameRules to spawn with)
        Assert.True(other.WaitFor("GameRules._spawnModel"));
    }
}
