using System.Text;
using Networking;
using TMPro;
using UnityEngine;
using Valve.VR;
using VRTK;
using Xunit;
using State = FreezeUntilGrab.FreezeState;

public class PodTests
{
    internal static FreezeUntilGrab Pod(PodRig rig, GameObject bar)
    {
        return PodRig.Add<FreezeUntilGrab>(new GameObject("Pod"), p => { p.TargetGrabbedObjects = new[] { bar }; p.Left = rig.LeftGrab; p.Right = rig.RightGrab; });
    }

    [Fact]
    public void Launch_FrozenUntilTheBarIsGrabbed_WeakPullResets_GoodPullEscapes()
    {
        using var rig = new PodRig();
        Transform spawn = rig.Rules(new Vector3(0, 0, -10)).HostSpawn;
        var bar = new GameObject("Bar");
        bar.AddComponent<VRTK_InteractableObject>();
        FreezeUntilGrab pod = Pod(rig, bar);
        int resets = 0, escapes = 0;
        pod.OnReset += () => resets++;
        pod.OnEscape += () => escapes++;
        Play.Frames(1);
        Assert.Equal(State.Frozen, pod.State);
        Assert.Equal(RigidbodyConstraints.FreezeAll, rig.Body.constraints);
        Assert.True(Vector3.Distance(rig.Head.transform.position, spawn.position) < 0.3f);
        PodRig.Grab(rig.LeftGrab, bar);
        Play.Frames(1);
        Assert.Equal(State.Grabbing, pod.State);
        Assert.Equal(RigidbodyConstraints.None, rig.Body.constraints);
        rig.PlayArea.transform.position += Vector3.forward;
        rig.Body.velocity = new Vector3(0, 0, 0.5f);
        rig.LeftGrab.ForceRelease();
        Play.Frames(1);
        Assert.Equal(State.Frozen, pod.State);
        Assert.Equal(1, resets);
        Assert.Equal(RigidbodyConstraints.FreezeAll, rig.Body.constraints);
        Assert.True(Vector3.Distance(rig.Head.transform.position, spawn.position) < 0.1f);
        PodRig.Grab(rig.LeftGrab, bar);
        Play.Frames(1);
        rig.Body.velocity = new Vector3(0.2f, 0, 1.2f);
        rig.LeftGrab.ForceRelease();
        Play.Frames(1);
        Assert.Equal(State.Escaped, pod.State);
        Assert.Equal(1, escapes);
        Assert.False(pod.enabled);
        Assert.Equal(new Vector3(0, 0, 2.3f), rig.Body.velocity);
    }

    [Theory]
    [InlineData(PodLoadoutSelect.LoadoutType.Weapon)]
    [InlineData(PodLoadoutSelect.LoadoutType.Equipment)]
    public void LoadoutBin_SnappingSetsTheChoice_UnsnappingSetsNone(PodLoadoutSelect.LoadoutType type)
    {
        using var rig = new PodRig();
        var state = new GameObject("Pod").AddComponent<PodClientState>();
        var zone = PodRig.Child(state.gameObject, "Bin", Vector3.zero).AddComponent<VRTK_SnapDropZone>();
        zone.gameObject.AddComponent<PodLoadoutBin>();
        var select = new GameObject("Shotgun").AddComponent<PodLoadoutSelect>();
        select.Type = type;
        select.DisplayName = "Shotgun";
        select.ResourcePath = "Prefabs/Equipment/Shotgun";
        var args = new SnapDropZoneEventArgs { snappedObject = select.gameObject };
        bool weapon = type == PodLoadoutSelect.LoadoutType.Weapon;
        PodRig.Raise(zone, "ObjectSnappedToDropZone", zone, args);
        Assert.Equal(weapon ? "Shotgun" : "None", state.WeaponName.Value);
        Assert.Equal(weapon ? "None" : "Shotgun", state.EquipmentName.Value);
        Assert.Equal("Prefabs/Equipment/Shotgun", weapon ? state.WeaponPath : state.EquipmentPath);
        Assert.Equal(weapon, state.IsReady.Value);
        PodRig.Raise(zone, "ObjectUnsnappedFromDropZone", zone, args);
        Assert.Equal("None", weapon ? state.WeaponName.Value : state.EquipmentName.Value);
        Assert.Null(weapon ? state.WeaponPath : state.EquipmentPath);
        Assert.False(state.IsReady.Value);
    }

    [Fact]
    public void Door_OpensWhenTheLocalPodIsReady_ClosesWhenTheServerGoes()
    {
        using var rig = new PodRig();
        var door = new GameObject("Door").AddComponent<RotateOnReady>();
        door.ReadyRotation = Quaternion.Euler(0, 90, 0);
        door.NotReadyRotation = Quaternion.identity;
        door.Speed = 10000;
        using var other = new GameProcess();
        other.Send("press LeftAlt+P", "type 0 Pod", "click Create Server");
        Assert.True(other.WaitFor("Shutdown"));
        NetworkManager.Instance.InitializeClient();
        NetworkManager.Instance.ConnectToServer("127.0.0.1", 32378);
        Assert.True(Play.Until(() => NetworkManager.Instance.Peer.ConnectionsCount == 1));
        var pod = new GameObject("PodState");
        pod.AddComponent<NetworkId>().ServerInit();
        pod.AddComponent<PodClientState>().SetWeapon("Shotgun", "Prefabs/Equipment/Shotgun", "Prefabs/Equipment/ShotgunRenderer");
        Assert.True(Play.Until(() => Quaternion.Angle(door.transform.localRotation, door.ReadyRotation) < 0.1f));
        other.Send("click Shutdown");
        Assert.True(Play.Until(() => Quaternion.Angle(door.transform.localRotation, door.NotReadyRotation) < 0.1f));
        NetworkManager.Instance.Shutdown();
    }

    static void Key(string typed)
    {
        byte[] b = Encoding.UTF8.GetBytes(typed.PadRight(8, '\0'));
        var keys = new VREvent_Keyboard_t { cNewInput0 = b[0], cNewInput1 = b[1], cNewInput2 = b[2], cNewInput3 = b[3], cNewInput4 = b[4], cNewInput5 = b[5], cNewInput6 = b[6], cNewInput7 = b[7] };
        SteamVR_Events.System(EVREventType.VREvent_KeyboardCharInput).Send(new VREvent_t { data = new VREvent_Data_t { keyboard = keys } });
    }

    static void UseEditButton(bool minimal)
    {
        DebugConnectToIP.ConnectString = "10.0.0";
        var io = PodRig.Add<VRTK_InteractableObject>(new GameObject("EditIP"), i => i.gameObject.AddComponent<PodEditIPButton>().minimalMode = minimal);
        PodRig.Raise(io, "InteractableObjectUsed", io, new InteractableObjectEventArgs());
    }

    [Fact]
    public void EditIP_TheButtonOpensTheKeyboard_TypingSetsAndShowsTheConnectString()
    {
        using var rig = new PodRig();
        var label = new GameObject("IP").AddComponent<TextMeshPro>();
        label.gameObject.AddComponent<PodSetIPToPlayerPrefs>();
        UseEditButton(false);
        Play.Frames(1);
        CVROverlay overlay = SteamVR.instance.overlay;
        Assert.True(overlay.keyboardShowing);
        Assert.Equal("10.0.0", overlay.keyboardText);
        Assert.Equal("10.0.0", label.text);
        overlay.keyboardText = "10.0.0.7";
        Key("7");
        Assert.Equal("10.0.0.7", DebugConnectToIP.ConnectString);
        Assert.Equal("10.0.0.7", label.text);
        SteamVR_Events.System(EVREventType.VREvent_KeyboardClosed).Send(default(VREvent_t));
    }

    [Fact]
    public void EditIP_MinimalKeyboard_AppendsWholeEvents_BackspaceDeletes_EscapeCloses()
    {
        using var rig = new PodRig();
        UseEditButton(true);
        Key(".12:3237");
        Assert.Equal("10.0.0.12:3237", DebugConnectToIP.ConnectString);
        Key("\b");
        Key("\b");
        Key("\x1b");
        Assert.Equal("10.0.0.12:32", DebugConnectToIP.ConnectString);
        Assert.False(SteamVR.instance.overlay.keyboardShowing);
        SteamVR_Events.System(EVREventType.VREvent_KeyboardClosed).Send(default(VREvent_t));
    }

    [Theory]
    [InlineData(true, true, "YOU DEFEATED")]
    [InlineData(true, false, "YOU DIED")]
    [InlineData(false, true, "")]
    public void VictoryText_ShowsTheResultOfTheMatchJustLeft(bool exiting, bool won, string shown)
    {
        using var rig = new PodRig();
        PodVictoryText.ExitingGame = exiting;
        PodVictoryText.DidWin = won;
        var text = new GameObject("Victory").AddComponent<TextMeshPro>();
        text.text = "?";
        text.gameObject.AddComponent<PodVictoryText>();
        Play.Frames(1);
        Assert.Equal(shown, text.text);
        Assert.False(PodVictoryText.ExitingGame);
    }

    [Fact]
    public void SpawnPlayer_PutsTheHeadOnTheSpawnFacingItsWay_Once()
    {
        using var rig = new PodRig();
        rig.Head.transform.localPosition = new Vector3(0.5f, 1.6f, 0.2f);
        rig.Head.transform.localRotation = Quaternion.Euler(0, 30, 0);
        Transform spawn = new GameObject("Spawn").transform;
        spawn.SetPositionAndRotation(new Vector3(3, 0, -4), Quaternion.Euler(0, 90, 0));
        var spawner = PodRig.Add<PodSpawnPlayer>(new GameObject("Spawner"), s => s.SpawnPosition = spawn);
        Play.Frames(1);
        Transform head = rig.Head.transform;
        Assert.Equal(3f, head.position.x, 3);
        Assert.Equal(-4f, head.position.z, 3);
        Assert.True(Vector3.Angle(head.forward, spawn.forward) < 0.1f);
        Assert.False(spawner.enabled);
    }
}
