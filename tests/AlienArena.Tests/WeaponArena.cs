using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lidgren.Network;
using Networking;
using Networking._TimingInternal;
using UnityEngine;
using UnityEngine.UI;
using VRTK;
using Xunit;

/// <summary>
/// The arena as the weapon tests build it (scenes are not written): the network root, GameRules with its keyboard and VR
/// input rigs, the VR rig (play area with the body rigidbody, headset, two controllers with their VRTK components, prompts
/// and weapon input) and the local character's two hands; the shipped prefabs get the inspector values they hold in the
/// game. With wire, a peer of its own (a client of this server, or with client the server this process joins) reads what
/// this process sends and hands it to copies here as the other player's program would.
/// </summary>
sealed class WeaponArena : IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly GameRules Rules;
    public readonly GameObject PlayArea, Head, Neck, PauseMenu, LeftController, RightController, Character;
    public readonly Rigidbody Body;
    public readonly WeaponController Left, Right;
    public readonly List<string> Log = new List<string>();
    readonly NetPeer tap;
    readonly double levelLoaded = NetworkTimeControllerComponent._levelLoadTime;

    public WeaponArena(bool kbm = false, bool wire = false, string[] left = null, string[] right = null, bool client = false)
    {
        Play.Start();
        Engine.Reset();
        WeaponController.LocalWeapons.Clear();
        typeof(ArenaInputKBM).GetField("onKBMEnabled", All).SetValue(null, null);
        typeof(Weapons.Grapple).GetField("_DisableCount", All).SetValue(null, 0);
        typeof(Weapons.Grapple).GetField("_DisableForces", All).SetValue(null, false);
        foreach (string slot in new[] { "tlslots", "blslots", "trslots", "brslots" }) PlayerPrefs.DeleteKey(slot);
        Loadout.ClearWeapons();
        if (left != null) Loadout.SetLeftWeapons(left);
        if (right != null) Loadout.SetRightWeapons(right);
        NetworkController.Create();
        NetworkTimeControllerComponent._frameStartTime = NetTime.Now;
        NetworkTimeControllerComponent.SetupLocal(0);
        Debug.LogWritten += Logged;
        Prefabs();
        if (wire)
        {
            var config = new NetPeerConfiguration(NetworkManager.AppName);
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            tap = client ? new NetServer(config) : new NetClient(config);
            tap.Start();
            if (client) NetworkManager.Instance.InitializeClient(); else NetworkManager.Instance.StartServer(0);
            if (client) NetworkManager.Instance.ConnectToServer("127.0.0.1", tap.Port); else tap.Connect("127.0.0.1", NetworkManager.Instance.Peer.Port);
            Assert.True(Until(() => client ? NetworkManager.Instance.PhysicsInit : NetworkManager.Instance.Peer.ConnectionsCount == 1));
        }

        PlayArea = new GameObject("PlayArea");
        Body = PlayArea.AddComponent<Rigidbody>();
        Body.useGravity = false;
        VRTK_BodyPhysics.bodyRigidbody = Body;
        Head = Child(PlayArea, "Headset", new Vector3(0, 1.6f, 0));
        Neck = Child(PlayArea, "Neck", new Vector3(0, 1.6f, 0));
        LeftController = Controller("LeftController", WeaponControllerInput.Handed.Left, -0.3f);
        RightController = Controller("RightController", WeaponControllerInput.Handed.Right, 0.3f);
        var setup = PlayArea.AddComponent<VRTK_SDKSetup>();
        setup.actualBoundaries = PlayArea;
        setup.actualHeadset = Head;
        setup.actualLeftController = LeftController;
        setup.actualRightController = RightController;
        var sdk = new GameObject("[VRTK_SDKManager]").AddComponent<VRTK_SDKManager>();
        sdk.scriptAliasLeftController = LeftController;
        sdk.scriptAliasRightController = RightController;
        sdk.loadedSetup = setup;

        GameObject rules = Inactive("GameRules");
        Rules = rules.AddComponent<GameRules>();
        Rules.AIKBM = Inactive("AIKBM");
        var aikbm = Rules.AIKBM.AddComponent<ArenaInputKBM>();
        aikbm.neck = Neck.transform;
        PauseMenu = aikbm.pauseMenu = Inactive("PauseMenu");
        Rules.AIVR = Inactive("AIVR");
        var aivr = Rules.AIVR.AddComponent<ArenaInputVR>();
        aivr.ResumeButton = Rules.AIVR.AddComponent<Button>();
        aivr.ForfeitButton = Child(Rules.AIVR, "Forfeit", Vector3.zero).AddComponent<Button>();
        aivr.LockRotation = Rules.AIVR.AddComponent<Toggle>();
        Rules.LeftController = LeftController;
        Rules.RightController = RightController;
        Character = new GameObject("CharacterRenderer");
        typeof(GameRules).GetField("_LocalCharacterRenderer", All).SetValue(Rules, Character);
        rules.SetActive(true);
        Left = Hand("LeftHand", SDK_BaseController.ControllerHand.Left);
        Right = Hand("RightHand", SDK_BaseController.ControllerHand.Right);
        if (kbm)
        {
            Play.Frames(1);
            Rules.AIKBM.SetActive(true);
        }
    }

    void Logged(string text, LogType type) { Log.Add(text); }

    static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    public static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    // A controller: events, touch, grab, highlighter, prompts and tooltips, UI pointer (off), VR input with its radial menu, keyboard input (off), F to grab
    GameObject Controller(string name, WeaponControllerInput.Handed hand, float x)
    {
        GameObject c = Child(PlayArea, name, new Vector3(x, 1.2f, 0));
        c.AddComponent<VRTK_ControllerEvents>();
        c.AddComponent<VRTK_InteractTouch>();
        c.AddComponent<VRTK_InteractGrab>().controllerEvents = c.GetComponent<VRTK_ControllerEvents>();
        c.AddComponent<VRTK_ControllerHighlighter>();
        c.AddComponent<ControlPromptManager>().ControllerTooltips = c.AddComponent<VRTK_ControllerTooltips>();
        c.AddComponent<VRTK_UIPointer>().enabled = c.AddComponent<VRTK_StraightPointerRenderer>().enabled = c.AddComponent<VRTK_Pointer>().enabled = false;
        var vr = c.AddComponent<WeaponControllerInputVR>();
        vr.Hand = hand;
        vr.MorphingMenu = Inactive("MorphingMenu");
        vr.arrow = Child(vr.MorphingMenu, "Arrow", Vector3.zero);
        vr.selection = vr.arrow.AddComponent<Image>();
        vr.selectionSprites = Enumerable.Range(0, 4).Select(i => new Sprite()).ToArray();
        var slots = Enumerable.Range(0, 4).Select(i => Child(vr.MorphingMenu, "Slot", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>()).ToArray();
        vr.UpSlot = slots[0];
        vr.DownSlot = slots[1];
        vr.LeftSlot = slots[2];
        vr.RightSlot = slots[3];
        var kb = c.AddComponent<WeaponControllerInputKBM>();
        kb.Hand = hand;
        kb.enabled = false;
        c.AddComponent<GrabKBM>();
        return c;
    }

    // A hand of the local character: an owned NetworkId of its own, the WeaponController, the WeaponMorpher with its curve and material
    WeaponController Hand(string name, SDK_BaseController.ControllerHand hand)
    {
        WeaponController wc = Networked<WeaponController>(name, Vector3.zero);
        wc.transform.SetParent(Character.transform, false);
        wc.Hand = hand;
        return wc;
    }

    /// <summary>An object with a NetworkId, owned here or (with remoteId) the other player's copy answering to that id, and a T.</summary>
    public static T Networked<T>(string name, Vector3 at, int remoteId = 0) where T : Component
    {
        GameObject go = Inactive(name);
        go.transform.position = at;
        var id = go.AddComponent<NetworkId>();
        if (remoteId == 0) id.ServerInit();
        else
        {
            id.ID = remoteId;
            id.ClientInit();
        }
        T component = go.AddComponent<T>();
        if (component is WeaponController)
        {
            var m = go.AddComponent<Weapons.WeaponMorpher>();
            m.Curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1));
            m.MorphMaterial = new Material(Shader.Find("Morph"));
            ((WeaponController)(object)component).Hand = SDK_BaseController.ControllerHand.Left;
        }
        go.SetActive(true);
        return component;
    }

    /// <summary>The other player's copy of a left hand on this peer.</summary>
    public static WeaponController Copy(int id) { return Networked<WeaponController>("RemoteHand", Vector3.zero, id); }

    /// <summary>A damageable dummy: an owned Health and Killable, its collider added after its first frame (CharacterStats removes an owner's collider at Start).</summary>
    public static Health Target(Vector3 at, float radius = 0.5f, Type killable = null)
    {
        var health = Networked<Health>("Target", at);
        health.gameObject.AddComponent(killable ?? typeof(Killable));
        Play.Frames(1);
        health.gameObject.AddComponent<SphereCollider>().radius = radius;
        return health;
    }

    /// <summary>What has reached the other end: static RPC names and "spawn " + the spawned prefab's path.</summary>
    public readonly List<string> Crossed = new List<string>();
    /// <summary>The static RPCs that also run here when they cross, as on the other peer.</summary>
    public readonly HashSet<string> Run = new HashSet<string>();
    readonly Dictionary<(int, Type), Component> copies = new Dictionary<(int, Type), Component>();
    readonly Dictionary<int, int> ids = new Dictionary<int, int>();
    int delivered;

    /// <summary>From now on what from sends (object RPCs, synced state, static RPCs naming its id) reaches to, its copy.</summary>
    public void Mirror(Component from, Component to)
    {
        int id = from.GetComponent<NetworkId>().ID;
        copies[(id, from.GetType())] = to;
        ids[id] = to.GetComponent<NetworkId>().ID;
    }

    void Pump()
    {
        NetIncomingMessage m;
        while ((m = tap.ReadMessage()) != null)
        {
            if (m.MessageType == NetIncomingMessageType.ConnectionApproval)
            {
                NetOutgoingMessage hail = tap.CreateMessage();
                hail.Write(NetworkTimeControllerComponent._levelLoadTime);
                m.SenderConnection.Approve(hail);
            }
            if (m.MessageType != NetIncomingMessageType.Data) continue;
            Component copy;
            switch ((NetworkPacketType)m.ReadByte())
            {
                case NetworkPacketType.StaticRPC:
                    string name = m.ReadCachedString();
                    Crossed.Add(name);
                    if (!Run.Contains(name)) break;
                    var rpc = (MethodInfo)((System.Collections.IDictionary)typeof(RPCSystem).GetField("StaticRPC", All).GetValue(null))[name];
                    object[] args = m.ReadRPCArguments(rpc.GetParameters());
                    for (int i = 0; i < args.Length; i++)
                        if (args[i] is NetIdType netId && ids.ContainsKey(netId)) args[i] = (NetIdType)ids[netId];
                    rpc.Invoke(null, args);
                    break;
                case NetworkPacketType.SpawnObject:
                    m.ReadSceneIndex();
                    Crossed.Add("spawn " + m.ReadCachedString());
                    break;
                case NetworkPacketType.ObjectRPC:
                    int id = m.ReadNetworkIdValue();
                    if (!copies.TryGetValue((id, m.ReadType()), out copy)) break;
                    RPCSystem.ExecuteObjectRPC(copy.GetComponent<NetworkId>().ID, copy.GetType(), m);
                    delivered++;
                    break;
                case NetworkPacketType.NetworkedComponentState:
                    string state = m.ReadBoolean() ? "_reliableData" : "_unreliableData";
                    id = m.ReadNetworkIdValue();
                    if (copies.TryGetValue((id, m.ReadType()), out copy))
                        ((NetworkedComponent.NetComponentSerializerState)typeof(NetworkedComponent).GetField(state, All).GetValue(copy)).ReadMessage(m);
                    break;
            }
        }
    }

    /// <summary>Mirrors from to to and runs frames until count object RPCs have run on copies since the last call; gives how many ran.</summary>
    public int Deliver(Component from, Component to, int count = 1)
    {
        Mirror(from, to);
        Until(() => delivered >= count);
        int n = delivered;
        delivered = 0;
        return n;
    }

    public bool Crosses(string name, int times = 1, double seconds = 5) { return Until(() => Crossed.Count(c => c == name) >= times, seconds); }

    /// <summary>Runs frames, what crosses reaching the copies, until the condition holds.</summary>
    public bool Until(Func<bool> condition, double seconds = 5) { return Play.Until(() => { Pump(); return condition(); }, seconds); }

    /// <summary>Waits for the hand's weapons and its first selection (slot 0, the grapple), then selects the slot and waits out the morph.</summary>
    public static void Arm(WeaponController hand, int slot)
    {
        Assert.True(Play.Until(() => hand.Weapons != null && !hand.IsMorphing && Shown(hand.Weapons[0]), 3));
        hand.SelectedIndex = slot;
        Assert.True(Play.Until(() => !hand.IsMorphing, 3));
    }

    /// <summary>Raises an event of a stand-in component as its device would.</summary>
    public static void Raise(object target, string name)
    {
        FieldInfo f = null;
        for (Type t = target.GetType(); f == null; t = t.BaseType) f = t.GetField(name, All);
        ((Delegate)f.GetValue(target))?.DynamicInvoke(target, Activator.CreateInstance(f.FieldType.GetMethod("Invoke").GetParameters()[1].ParameterType));
    }

    public static object Field(object o, string name) { return o.GetType().GetField(name, All).GetValue(o); }

    public static void Near(Vector3 expected, Vector3 actual) { Assert.True((expected - actual).magnitude < 1e-3f, expected + " expected, not " + actual); }

    public static int Count(string name) { return UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name); }

    public static Transform Named(string name) { return UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name); }

    /// <summary>Whether a pooled SoundManager source plays the clip (a sound lives until the next frame: the clips are blank).</summary>
    public static bool Sounding(string clip) { return UnityEngine.Object.FindObjectsOfType<SoundManagerSpawnedAudioSource>().Any(s => s.Source.clip && s.Source.clip.name == clip); }

    public static bool Shown(Weapons.BaseWeapon weapon) { return weapon.Model.GetComponentsInChildren<Renderer>().Any(r => r.enabled); }

    static GameObject Prefab(string path) { return Resources.Load<GameObject>("Prefabs/" + path); }

    static bool prefabsWired;

    // The inspector values of the shipped prefabs: each empty object reference goes to the child of its name (Muzzle, Gooball,
    // Handle, HandModel, Renderer, Goo, Pointer, Spine); then the numbers and art they hold
    static void Prefabs()
    {
        if (prefabsWired) return;
        prefabsWired = true;
        foreach (string path in new[] { "Weapons/GrappleModel", "Weapons/ShotgunModel", "Weapons/SniperModel", "Weapons/GrenadeThrowerModel",
            "Weapons/SnitchThrowerModel", "Weapons/Projectiles/Snitch", "Arena/GrappleRenderer" })
        {
            Transform[] all = Prefab(path).GetComponentsInChildren<Transform>(true);
            foreach (MonoBehaviour c in all[0].GetComponentsInChildren<MonoBehaviour>(true))
                for (Type t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(All & ~BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        Transform found = all.FirstOrDefault(x => x.name == f.Name.TrimStart('_'));
                        if (found != null && typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) as UnityEngine.Object == null)
                            f.SetValue(c, f.FieldType == typeof(GameObject) ? found.gameObject : f.FieldType == typeof(Transform) ? found : (object)found.GetComponent(f.FieldType));
                    }
        }
        var grenade = Prefab("Weapons/Projectiles/GravityGrenade").GetComponent<GravityGrenade>();
        grenade.radius = 6;
        grenade.pullStrength = 1000;
        grenade.radiusScaleMultiplier = 2;
        grenade.GetComponent<Rigidbody>().useGravity = false;
        Prefab("Arena/GrappleRenderer").GetComponent<GrappleRenderer>().RadiusCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        Prefab("Weapons/GrappleModel").transform.Find("Handle").localRotation = Quaternion.Euler(0, 0, 90);
        Prefab("Weapons/GrenadeThrowerModel").GetComponent<MeshRenderer>().sharedMaterial.SetColor("_EmissionColor", Color.blue);
        Prefab("Weapons/SnitchThrowerModel").GetComponent<MeshRenderer>().sharedMaterial.SetColor("_EmissionColor", Color.blue);
        Prefab("Weapons/SnitchThrowerModel").transform.Find("Muzzle").localPosition = new Vector3(0, 0, 0.1f);
        GameObject snitch = Prefab("Weapons/Projectiles/Snitch");
        snitch.GetComponentInChildren<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -0.05f * Vector3.one, 0.05f * Vector3.one } };
        snitch.layer = 9;
        snitch.GetComponent<Snitch>().layerIgnoreList = 1 << 9;
    }

    public void Dispose()
    {
        Debug.LogWritten -= Logged;
        if (tap != null) tap.Shutdown("done");
        if (NetworkManager.Instance) NetworkManager.Instance.Shutdown();
        Engine.Reset();
        Loadout.ClearWeapons();
        WeaponController.LocalWeapons.Clear();
        NetworkTimeControllerComponent._levelLoadTime = levelLoaded;
    }
}
