using System;
using System.Linq;
using System.Reflection;
using Networking;
using UnityEngine;
using UnityEngine.UI;
using VRTK;
using Xunit;

/// <summary>The few objects the arena scene holds for GameRules: the VR rig, the spawn points, the pause menus and the controllers' pointers.</summary>
static class ArenaScene
{
    public static GameRules Build()
    {
        Play.Start();
        var playArea = new GameObject("PlayArea", typeof(VRTK_CollisionTracker));
        var head = new GameObject("Camera (eye)");
        head.transform.SetParent(playArea.transform);
        head.transform.localPosition = new Vector3(0.5f, 1.7f, 0);
        var setup = new GameObject("Setup").AddComponent<VRTK_SDKSetup>();
        setup.actualBoundaries = playArea;
        setup.actualHeadset = head;
        new GameObject("[VRTK_SDKManager]").AddComponent<VRTK_SDKManager>().loadedSetup = setup;
        VRTK_BodyPhysics.bodyRigidbody = playArea.AddComponent<Rigidbody>();

        var root = new GameObject("GameRules");
        root.SetActive(false);
        var rules = root.AddComponent<GameRules>();
        MenuScene.Fill(rules);
        rules.HostSpawn.position = new Vector3(10, 0, 0);
        rules.ClientSpawn.position = new Vector3(-10, 0, 0);
        rules.AIKBM.SetActive(false);
        var kbm = rules.AIKBM.AddComponent<ArenaInputKBM>();
        kbm.pauseMenu = rules.AIKBM;
        kbm.neck = rules.AIKBM.transform;
        MenuScene.Fill(rules.AIVR.AddComponent<ArenaInputVR>());
        foreach (GameObject hand in new[] { rules.LeftController, rules.RightController })
        {
            hand.AddComponent<VRTK_UIPointer>().enabled = false;
            hand.AddComponent<VRTK_StraightPointerRenderer>().enabled = false;
            hand.AddComponent<VRTK_Pointer>().enabled = false;
        }
        root.SetActive(true);
        return rules;
    }

    public static Transform Head
    {
        get { return VRTK_DeviceFinder.HeadsetTransform(); }
    }

    public static void Clean()
    {
        MenuScene.Clean();
        VRTK_BodyPhysics.bodyRigidbody = null;
    }
}

public class MatchTests : IDisposable
{
    public void Dispose()
    {
        ArenaScene.Clean();
    }

    static bool PointersOn(GameRules rules)
    {
        return rules.LeftController.GetComponent<VRTK_UIPointer>().enabled && rules.RightController.GetComponent<VRTK_Pointer>().enabled;
    }

    [Fact]
    public void Arena_SinglePlayer_SpawnsAtTheHostSpawn_PausesOnAShortPress_ForfeitLoses()
    {
        GameRules rules = ArenaScene.Build();
        Assert.True(Play.Until(() => rules.LocalCharacterRenderer));
        Assert.True(NetworkController.Instance);
        Assert.True(Vector3.Distance(rules.HostSpawn.position, ArenaScene.Head.position) < 1e-4f);
        Assert.Equal(VRTK_DeviceFinder.PlayAreaTransform().position, rules.LocalCharacterRenderer.transform.position);
        Assert.False(rules.AIVR.activeSelf);
        var vr = rules.AIVR.GetComponent<ArenaInputVR>();

        // A long press is not a pause
        rules.OnMenuButtonPressed();
        Play.Frames(40);
        rules.OnMenuButtonReleased();
        Assert.False(rules.AIVR.activeSelf);

        for (int open = 0; open < 2; open++)
        {
            rules.OnMenuButtonPressed();
            rules.OnMenuButtonReleased();
            Assert.True(rules.AIVR.activeSelf);
            Assert.Same(ArenaScene.Head, rules.AIVR.transform.parent);
            Assert.True(PointersOn(rules));
            RigidbodyConstraints before = CharacterSettings.ArenaRigidbodyConstraints;
            vr.LockRotation.isOn = !vr.LockRotation.isOn;
            Assert.NotEqual(before, CharacterSettings.ArenaRigidbodyConstraints);
            Assert.Equal(CharacterSettings.ArenaRigidbodyConstraints, VRTK_BodyPhysics.bodyRigidbody.constraints);
            vr.ResumeButton.onClick.Invoke();
            Assert.False(rules.AIVR.activeSelf);
            Assert.False(PointersOn(rules));
        }

        rules.OnMenuButtonPressed();
        rules.OnMenuButtonReleased();
        vr.ForfeitButton.onClick.Invoke();
        Assert.False(rules.AIVR.activeSelf);
        Assert.True(PodVictoryText.ExitingGame);
        Assert.False(PodVictoryText.DidWin);
        Assert.True(UnityEngine.Object.FindObjectOfType<GameEndTransition>());
        Assert.True(VRTK_BodyPhysics.bodyRigidbody.isKinematic);
    }

    [Fact]
    public void Arena_NoHeadsetFound_StillSpawnsAtTheHostSpawn()
    {
        GameRules rules = ArenaScene.Build();
        UnityEngine.Object.FindObjectOfType<VRTK_SDKSetup>().actualHeadset = null;
        bool spawned = false;
        rules.OnLocalPlayerSpawned += () => spawned = true;
        Assert.True(Play.Until(() => spawned, 3));
        Assert.Equal(rules.HostSpawn.position, rules.LocalCharacterRenderer.transform.position);
    }

    [Fact]
    public void Match_AWinFadesToTheMainMenu_WherePodVictoryTextAndPostGameShowIt()
    {
        Play.Start();
        UnityEngine.SceneManagement.SceneManager.LoadScene(SceneList.ArenaScene);
        Play.Frames(1);
        NetworkController.Create();
        var killable = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/CharacterRenderer")).GetComponent<WinConditionKillable>();
        float now = NetworkTime.timeSinceLevelLoad;
        // The other player's death, as its _Win RPC arrives
        typeof(WinConditionKillable).GetMethod("Win", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(killable, new object[] { now, now + 0.3f });
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.MainMenuScene), 3));
        Assert.False(killable);

        var pod = new GameObject("Pod", typeof(TMPro.TextMeshPro), typeof(PodVictoryText));
        var post = new GameObject("PostGame").AddComponent<PostGame>();
        post.WinLoseText = post.gameObject.AddComponent<TMPro.TextMeshPro>();
        Play.Frames(1);
        Assert.Equal("YOU DEFEATED", pod.GetComponent<TMPro.TextMeshPro>().text);
        Assert.Equal("Victory!", post.WinLoseText.text);
        Assert.False(PodVictoryText.ExitingGame);
    }

    [Fact]
    public void Match_Challenger_JoinsByAddress_FollowsIntoTheArena_DiesAndLoses_HostLeaves()
    {
        using var other = new GameProcess();
        other.Send("press LeftAlt+P", "type 0 Their Arena", "click Create Server");
        Assert.True(other.WaitFor("Force Singleplayer"));
        ShitUI ui = MenuScene.Started();
        ui.PushMode(ui.DirectConnect);
        ui.DirectConnect.ServerText.text = "127.0.0.1";
        ui.DirectConnect.Connect();
        Assert.True(Play.Until(() => ui.IsCurrentMode(ui.ConnectedMenu)));
        Assert.False(ui.ConnectingOverlay.gameObject.activeSelf);
        Assert.Equal("[Challenging] 127.0.0.1", ui.ConnectedMenu.TitleText.text);
        Assert.Equal("127.0.0.1", PlayerPrefs.GetString("connect_name"));

        // The host starts the level: the challenger follows, and spawns when the host's _spawnModel arrives
        other.Send("click Force Singleplayer");
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.ArenaScene)));
        GameRules rules = ArenaScene.Build();
        new GameObject("ToMenu", typeof(ReturnToMainMenuOnDisconnect));
        Play.Frames(3);
        Assert.False(rules.LocalCharacterRenderer);
        MenuScene.Receive(typeof(GameRules), "_spawnModel");
        Assert.True(Play.Until(() => rules.LocalCharacterRenderer));
        Assert.True(Vector3.Distance(rules.ClientSpawn.position, ArenaScene.Head.position) < 1e-4f);
        Assert.True(other.WaitFor("Setting up LeftHand"));

        // Health at 0: the host hears of the death (_Kill), wins, and sends _Lose back
        rules.LocalCharacterRenderer.GetComponent<Health>().TakeDamage(Health.MaxHP);
        Assert.True(other.WaitFor("Running transition"));
        Assert.True(Play.Until(() => PodVictoryText.ExitingGame));
        Assert.False(PodVictoryText.DidWin);
        Assert.False(PostGame.DidWin);
        Assert.True(UnityEngine.Object.FindObjectOfType<GameEndTransition>());

        // The host leaves: the arena goes back to the main menu
        other.Send("quit");
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.MainMenuScene), 15));
        Assert.False(NetworkController.Instance);
    }

    [Fact]
    public void Match_HostForfeits_TheChallengerWins_BackInTheMenuBothAskForARematch()
    {
        using var other = new GameProcess();
        other.Send("press LeftAlt+P");
        Play.Start();
        NetworkController.Create();
        NetworkManager.Instance.ServerName = "Duel";
        NetworkManager.Instance.StartServer();
        Assert.True(other.WaitFor("Connect"));
        other.Send("type 0 127.0.0.1", "click Connect");
        Assert.True(Play.Until(() => NetworkManager.Instance.Peer.ConnectionsCount == 1));
        NetworkManager.Instance.LoadLevel(SceneList.ArenaScene);
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.ArenaScene)));
        GameRules rules = ArenaScene.Build();
        Assert.True(Play.Until(() => rules.LocalCharacterRenderer));
        Assert.True(other.WaitFor("Setting up LeftHand"));

        // Forfeit from the keyboard-and-mouse pause menu: the host loses, the challenger gets _Win
        rules.AIKBM.GetComponent<ArenaInputKBM>().Forfeit();
        Assert.True(PodVictoryText.ExitingGame);
        Assert.False(PodVictoryText.DidWin);
        Assert.Equal(RigidbodyConstraints.FreezeAll, VRTK_BodyPhysics.bodyRigidbody.constraints);
        Assert.True(other.WaitFor("Running transition"));
        Assert.True(Play.Until(() => MenuScene.InScene(SceneList.MainMenuScene), 12));

        // The main menu comes up on the result
        var post = new GameObject("PostGame").AddComponent<PostGame>();
        post.WinLoseText = post.gameObject.AddComponent<TMPro.TextMeshPro>();
        var thrown = new System.Collections.Generic.List<string>();
        Action<string, LogType> log = (text, type) => { if (type == LogType.Exception) thrown.Add(text); };
        Debug.LogWritten += log;
        ShitUI menu = MenuScene.Build();
        Play.Frames(1);
        Debug.LogWritten -= log;
        Assert.Empty(thrown);
        Assert.True(menu.IsCurrentMode(menu.WinMenu));
        Assert.Equal(menu.WinMenu.LoseText, menu.WinMenu.Text.text);
        Assert.Equal("Defeat :(", post.WinLoseText.text);

        menu.WinMenu.Rematch();
        Assert.Equal("1/2 Ready (Waiting on opponent)", menu.WinMenu.StatusText.text);
        MenuScene.Receive(typeof(WinUI), "_receiveRemoteReady", true);
        Assert.True(menu.IsCurrentMode(menu.ConnectedMenu));
        Assert.Equal("[Hosting] Duel", menu.ConnectedMenu.TitleText.text);
    }
}
