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
}
