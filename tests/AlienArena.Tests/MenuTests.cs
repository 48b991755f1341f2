using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Networking;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The few objects the menu scene (ShitUI) holds: the menu with its panels, their inspector fields filled.</summary>
static class MenuScene
{
    public static ShitUI Build()
    {
        Play.Start();
        if (SceneManager.GetActiveScene().path != SceneList.MainMenuScene)
        {
            SceneManager.LoadScene(SceneList.MainMenuScene);
            Play.Frames(1);
        }
        var root = new GameObject("ShitUI");
        root.SetActive(false);
        var ui = root.AddComponent<ShitUI>();
        foreach (Type t in new[] { typeof(BaseMenuUI), typeof(HostServerMenuUI), typeof(JoinServerMenuUI), typeof(SettingsMenuUI),
            typeof(DirectConnectMenuUI), typeof(ConnectedMenuUI), typeof(ConnectingMenuUI), typeof(WinUI), typeof(ErrorPanel), typeof(ConnectingOverlayUI) })
        {
            Fill(Child(root.transform, t.Name, t));
        }
        var slider = ui.SettingsMenu.MouseSensitivitySetting;
        slider.minValue = 0.1f;
        slider.maxValue = 10;
        var button = new GameObject("WeaponButton", typeof(LoadoutWeaponButton), typeof(Button)).GetComponent<LoadoutWeaponButton>();
        button.Name = Child(button.transform, "Name", typeof(TextMeshProUGUI)) as TextMeshProUGUI;
        ui.ConnectedMenu.LoadoutSelect.Prefab = button.gameObject;
        var row = new GameObject("ServerRow", typeof(ServerListItem)).GetComponent<ServerListItem>();
        row.Text = Child(row.transform, "Text", typeof(TextMeshProUGUI)) as TextMeshProUGUI;
        ui.JoinServer.BaseServerUI = row.gameObject;
        ui.ErrorPanel.gameObject.SetActive(false);
        ui.ConnectingOverlay.gameObject.SetActive(false);
        root.SetActive(true);
        return ui;
    }

    public static Component Child(Transform parent, string name, Type type)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return type == typeof(GameObject) ? go.AddComponent<RectTransform>() : go.AddComponent(type);
    }

    // Gives every empty public object field its own child object; a button gets a label
    public static void Fill(Component c)
    {
        foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (f.FieldType == typeof(List<GameObject>))
            {
                var list = new List<GameObject>();
                for (int i = 0; i < 4; i++) list.Add(Child(c.transform, f.Name + i, typeof(GameObject)).gameObject);
                f.SetValue(c, list);
            }
            else if (f.GetValue(c) != null) continue;
            else if (f.FieldType == typeof(GameObject) || f.FieldType == typeof(Transform))
            {
                Component t = Child(c.transform, f.Name, typeof(GameObject));
                f.SetValue(c, f.FieldType == typeof(Transform) ? (object)t : t.gameObject);
            }
            else if (typeof(Component).IsAssignableFrom(f.FieldType))
            {
                Component made = Child(c.transform, f.Name, f.FieldType);
                if (made is Button) Child(made.transform, "Label", typeof(TextMeshProUGUI));
                if (f.FieldType.Assembly == typeof(ShitUI).Assembly) Fill(made);
                f.SetValue(c, made);
            }
        }
    }

    /// <summary>The menu scene loaded and at its start.</summary>
    public static ShitUI Started()
    {
        ShitUI ui = Build();
        Assert.True(Play.Until(() => ui.IsCurrentMode(ui.BaseMenu)));
        return ui;
    }

    public static bool InScene(string path)
    {
        return SceneManager.GetActiveScene().path == path;
    }

    /// <summary>A static RPC arriving from the other player (the other process's start has no menus or rules to send it).</summary>
    public static void Receive(Type type, string method, params object[] args)
    {
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    /// <summary>Ends a test: the network down, every object gone, the game's statics this area touches back.</summary>
    public static void Clean()
    {
        if (NetworkManager.Instance) NetworkManager.Instance.Shutdown();
        Engine.Reset();
        PlayerPrefs.DeleteAll();
        PodVictoryText.ExitingGame = PodVictoryText.DidWin = PostGame.DidWin = false;
        Loadout.ClearWeapons();
        SceneList.MainMenuScene = SceneList.PodScene;
        SceneManager.LoadScene(SceneList.LoadSceneID);
        Play.Frames(1);
    }
}

public class MenuTests : IDisposable
{
    public void Dispose()
    {
        MenuScene.Clean();
    }

    [Fact]
    public void ShitUI_StartsAtTheBaseMenu_PushesRestoresAndShowsErrors()
    {
        ShitUI ui = MenuScene.Build();
        Assert.True(Play.Until(() => ui.IsCurrentMode(ui.BaseMenu) && ui.BaseMenu.gameObject.activeSelf));
        Assert.True(NetworkController.Instance);
        NetworkController first = NetworkController.Instance;

        ui.BaseMenu.SettingsClick();
        Assert.True(ui.SettingsMenu.gameObject.activeSelf);
        Assert.False(ui.BaseMenu.gameObject.activeSelf);
        ui.RestoreMode();
        Assert.True(ui.IsCurrentMode(ui.BaseMenu));

        // Nothing left to go back to: back to the start, with a fresh network root
        ui.RestoreMode();
        Assert.True(Play.Until(() => NetworkController.Instance && NetworkController.Instance != first));
        Assert.True(Play.Until(() => ui.IsCurrentMode(ui.BaseMenu)));

        ui.ShowError("Oops");
        Assert.True(ui.ErrorPanel.gameObject.activeSelf);
        Assert.Equal("Oops", ui.ErrorPanel.ErrorText.text);
        ui.ShowConnectingOverlay();
        Assert.True(ui.ConnectingOverlay.gameObject.activeSelf);
        ui.HideConnectingOverlay();
        Assert.False(ui.ConnectingOverlay.gameObject.activeSelf);
    }

    [Fact]
    public void HostMenu_FillsTheSavedName_AndRefusesAnEmptyOne()
    {
        ShitUI ui = MenuScene.Started();
        ui.BaseMenu.HostClick();
        Assert.Equal("Arena Server", ui.HostServer.ServerNameInputField.text);
        PlayerPrefs.SetString("host_name", "Kept");
        ui.RestoreMode();
        ui.BaseMenu.HostClick();
        Assert.Equal("Kept", ui.HostServer.ServerNameInputField.text);

        ui.HostServer.ServerNameInputField.text = "";
        ui.HostServer.Host();
        Assert.Equal("Must enter a server name!", ui.ErrorPanel.ErrorText.text);
        Assert.True(ui.IsCurrentMode(ui.HostServer));
        Assert.Null(NetworkManager.Instance.Peer);
    }

    [Fact]
    public void DirectConnect_RestoresTheAddress_ShowsTheOverlay_AndGoesBackWhenTheConnectFails()
    {
        PlayerPrefs.SetString("connect_name", "127.0.0.1:1");
        ShitUI ui = MenuScene.Started();
        ui.PushMode(ui.DirectConnect);
        Assert.Equal("127.0.0.1:1", ui.DirectConnect.ServerText.text);
        Assert.True(NetworkManager.Instance.IsClient);

        ui.DirectConnect.Connect();
        Assert.Equal("127.0.0.1:1", DebugConnectToIP.ConnectString);
        Assert.True(Play.Until(() => ui.ConnectingOverlay.gameObject.activeSelf, 2));
        Assert.True(Play.Until(() => ui.ErrorPanel.gameObject.activeSelf, 15));
        Assert.Equal("Failed to connect to server", ui.ErrorPanel.ErrorText.text);
        Assert.False(ui.ConnectingOverlay.gameObject.activeSelf);
        Assert.True(ui.IsCurrentMode(ui.DirectConnect));
    }

    [Fact]
    public void Settings_LockRotation_InvertY_AndSensitivityWithinItsBounds()
    {
        ShitUI ui = MenuScene.Started();
        SettingsMenuUI s = ui.SettingsMenu;
        ui.BaseMenu.SettingsClick();
        Assert.True(s.LockRotationSetting.isOn);
        Assert.False(s.InvertYSetting.isOn);
        Assert.Equal("1.00", s.SensitivityInput.text);

        s.LockRotationSetting.isOn = false;
        Assert.Equal(RigidbodyConstraints.None, CharacterSettings.ArenaRigidbodyConstraints);
        s.InvertYSetting.isOn = true;
        Assert.True(CharacterSettings.invertY);
        s.MouseSensitivitySetting.value = 2.5f;
        Assert.Equal(2.5f, CharacterSettings.mouseSensitivity);

        s.SensitivityInput.onEndEdit.Invoke("25");
        Assert.Equal(10f, CharacterSettings.mouseSensitivity);
        Assert.Equal(10f, s.MouseSensitivitySetting.value);
        s.SensitivityInput.onEndEdit.Invoke("0.01");
        Assert.Equal(0.1f, CharacterSettings.mouseSensitivity);
        Assert.Equal("0.10", s.SensitivityInputDisplay.text);
        s.SensitivityInput.onEndEdit.Invoke("fast");
        Assert.Equal(0.1f, CharacterSettings.mouseSensitivity);
    }

    [Fact]
    public void MenuButtons_ExitQuits_StartLoadsThePreLobby()
    {
        Play.Start();
        NetworkController.Create();
        var exit = new GameObject("Exit", typeof(Button), typeof(ExitButtonScript));
        var start = new GameObject("Start", typeof(Button), typeof(MainMenuStartButton));
        Play.Frames(1);
        Assert.False(NetworkController.Instance);

        start.GetComponent<Button>().onClick.Invoke();
        exit.GetComponent<Button>().onClick.Invoke();
        Assert.True(Application.isQuitting);
        typeof(Application).GetProperty("isQuitting").SetValue(null, false);
        Play.Frames(1);
        Assert.Equal("PreLobbyScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void MenuButtons_KBMDisablesVROnlyButtons_LabelsFaceTheCamera()
    {
        Play.Start();
        var kbm = new GameObject("AIKBM");
        kbm.SetActive(false);
        var input = kbm.AddComponent<VRTK.ArenaInputKBM>();
        input.pauseMenu = new GameObject("Pause");
        input.neck = kbm.transform;
        kbm.SetActive(true);
        var button = new GameObject("VR only");
        button.SetActive(false);
        button.AddComponent<Button>();
        var disable = button.AddComponent<KBMDisableButton>();
        disable.ReplaceText = true;
        disable.TextToUse = "VR only";
        var label = MenuScene.Child(button.transform, "Label", typeof(TextMeshProUGUI)) as TextMeshProUGUI;
        button.SetActive(true);
        var camera = new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        var flip = new GameObject("Label3D", typeof(FlipTMPBasedOnCameraView));
        Play.Frames(1);
        Assert.False(button.GetComponent<Button>().interactable);
        Assert.Equal("VR only", label.text);
        Assert.Equal(Quaternion.identity, flip.transform.localRotation);

        camera.transform.rotation = Quaternion.Euler(0, 180, 0);
        Play.Frames(1);
        Assert.Equal(180f, flip.transform.localEulerAngles.y, 3);
        UnityEngine.Object.Destroy(kbm);
    }

    /// <summary>The master server and another player's server, listed there.</summary>
    static GameProcess[] MasterListingAServer()
    {
        var master = new GameProcess("MasterServer");
        Assert.True(master.WaitFor("Master server: UDP"));
        var other = new GameProcess();
        other.Send("press LeftAlt+P", "type 0 Their Arena", "click Create Server");
        Assert.True(Play.Until(() => MasterServer.GetServerListBlocking().Count == 1, 8));
        return new[] { master, other };
    }

    static ServerListItem Row(ShitUI ui)
    {
        Assert.True(Play.Until(() => ui.JoinServer.ServerListRoot.childCount > 0));
        Assert.False(ui.JoinServer.LoadingUI.activeSelf);
        // One row a listed server (other tests on this machine may list theirs too)
        ServerListItem[] rows = ui.JoinServer.ServerListRoot.GetComponentsInChildren<ServerListItem>();
        Assert.Equal(MasterServer.GetServerListBlocking().Select(s => s.Name).OrderBy(n => n), rows.Select(r => r.Text.text).OrderBy(n => n));
        return rows.Single(r => r.Text.text == "Their Arena");
    }

    [Fact]
    public void Join_ListsTheMasterServersServers_ARowConnectsThroughTheMaster()
    {
        GameProcess[] processes = MasterListingAServer();
        using var master = processes[0];
        using var other = processes[1];
        ShitUI ui = MenuScene.Started();
        ui.BaseMenu.JoinClick();
        ServerListItem row = Row(ui);

        row.Connect();
        Assert.True(ui.ConnectingOverlay.gameObject.activeSelf);
        Assert.True(Play.Until(() => ui.IsCurrentMode(ui.ConnectedMenu)));
        Assert.False(ui.ConnectingOverlay.gameObject.activeSelf);
        Assert.Equal("[Challenging] Their Arena", ui.ConnectedMenu.TitleText.text);
        Assert.True(master.WaitFor("Introducing"), master.Output);
    }

    [Fact]
    public void Join_NoWordFromTheMasterWithinItsTimeout_ShowsAnErrorAndRefreshes()
    {
        GameProcess[] processes = MasterListingAServer();
        using var other = processes[1];
        ShitUI ui = MenuScene.Started();
        ui.BaseMenu.JoinClick();
        ServerListItem row = Row(ui);
        processes[0].Dispose();

        row.Connect();
        Assert.True(Play.Until(() => ui.ErrorPanel.gameObject.activeSelf, 12));
        Assert.StartsWith("Did not receive timely response from master server", ui.ErrorPanel.ErrorText.text);
        Assert.False(ui.ConnectingOverlay.gameObject.activeSelf);
        Assert.True(ui.IsCurrentMode(ui.JoinServer));
    }

    [Fact]
    public void ButtonSounds_HoverOnceAHoverAtMostEveryTenthOfASecond_ClickWhenInteractable()
    {
        Play.Start();
        var go = new GameObject("Button", typeof(Button), typeof(ButtonSounds));
        EventTrigger trigger = go.GetComponent<EventTrigger>();
        Action<EventTriggerType> pointer = type =>
        {
            foreach (EventTrigger.Entry e in trigger.triggers.Where(e => e.eventID == type).ToList()) e.callback.Invoke(null);
        };
        Func<string> played = () => string.Join(",", SoundManager.Instance.Source.oneShots.Select(c => c.name));

        pointer(EventTriggerType.PointerEnter);
        pointer(EventTriggerType.PointerEnter);
        pointer(EventTriggerType.PointerExit);
        pointer(EventTriggerType.PointerEnter);
        Assert.Equal("ButtonHover", played());
        Thread.Sleep(150);
        pointer(EventTriggerType.PointerExit);
        pointer(EventTriggerType.PointerEnter);
        pointer(EventTriggerType.PointerDown);
        Assert.Equal("ButtonHover,ButtonHover,ButtonClick", played());

        go.GetComponent<Button>().interactable = false;
        Thread.Sleep(150);
        pointer(EventTriggerType.PointerExit);
        pointer(EventTriggerType.PointerEnter);
        pointer(EventTriggerType.PointerDown);
        Assert.Equal("ButtonHover,ButtonHover,ButtonClick", played());
        go.SetActive(false);
        Assert.Empty(trigger.triggers);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Boot_TwoPagesOfAdvice_ThenTheMenuScene(bool keyboard)
    {
        Play.Start();
        new GameObject("[VRTK_SDKManager]", typeof(VRTK.VRTK_SDKManager));
        new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        var hand = new GameObject("Controller").AddComponent<VRTK.VRTK_ControllerEvents>();
        if (keyboard)
        {
            var kbm = new GameObject("AIKBM");
            kbm.SetActive(false);
            kbm.AddComponent<VRTK.ArenaInputKBM>().pauseMenu = new GameObject("Pause");
            kbm.GetComponent<VRTK.ArenaInputKBM>().neck = kbm.transform;
            kbm.SetActive(true);
        }
        Action<bool> press = down =>
        {
            if (!keyboard) hand.triggerHairlinePressed = down;
            else if (down) Input.Press(KeyCode.Space);
            else Input.Release(KeyCode.Space);
        };
        new GameObject("Boot", typeof(LoadSceneController));
        Play.Frames(2);
        TMP_Text subtitle = UnityEngine.Object.FindObjectOfType<TextMeshPro>();
        Assert.Contains(keyboard ? "Press Spacebar to continue" : "squeeze the trigger to continue", subtitle.text);

        press(true);
        Play.Frames(2);
        Assert.StartsWith("Gravitas: The Arena", subtitle.text);
        press(false);
        Play.Frames(2);
        press(true);
        Assert.True(Play.Until(() => MenuScene.InScene(keyboard ? SceneList.ShitUI : SceneList.PodScene), 2));
        press(false);
    }
}
