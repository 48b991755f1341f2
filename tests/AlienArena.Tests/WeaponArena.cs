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
/// input rigs, the VR rig (play area carrying the body rigidbody, headset, two controllers with their VRTK components,
/// prompts and weapon input) and the local character's two hands. The shipped prefabs get the inspector values they
/// carry in the game. With wire, this process serves on a port of its own and a client of it reads what it sends.
/// </summary>
sealed class WeaponArena : IDisposable
{
    public readonly GameRules Rules;
    public readonly GameObject PlayArea, Head, Neck, PauseMenu, LeftController, RightController, Character;
    public readonly Rigidbody Body;
    public readonly WeaponController Left, Right;
    public readonly List<string> Log = new List<string>();
    readonly NetPeer tap;

    public WeaponArena(bool kbm = false, bool wire = false, string[] left = null, string[] right = null, bool client = false)
    {
        Play.Start();
        Engine.Reset();
        WeaponController.LocalWeapons.Clear();
        typeof(ArenaInputKBM).GetField("onKBMEnabled", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        typeof(Weapons.Grapple).GetField("_DisableCount", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        typeof(Weapons.Grapple).GetField("_DisableForces", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        foreach (string slot in new[] { "tlslots", "blslots", "trslots", "brslots" }) PlayerPrefs.DeleteKey(slot);
        Loadout.ClearWeapons();
        if (left != null) Loadout.SetLeftWeapons(left);
        if (right != null) Loadout.SetRightWeapons(right);
        NetworkController.Create();
        NetworkTimeControllerComponent._frameStartTime = NetTime.Now;
        NetworkTimeControllerComponent.SetupLocal(0);
        Debug.LogWritten += Logged;
        Prefabs();
        if (wire && !client)
        {
            NetworkManager.Instance.StartServer(0);
            tap = new NetClient(new NetPeerConfiguration(NetworkManager.AppName));
            tap.Start();
            ((NetClient)tap).Connect("127.0.0.1", NetworkManager.Instance.Peer.Port);
            Assert.True(Play.Until(() => NetworkManager.Instance.Peer.ConnectionsCount == 1));
        }
        if (wire && client)
        {
            var config = new NetPeerConfiguration(NetworkManager.AppName);
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            tap = new NetServer(config);
            tap.Start();
            NetworkManager.Instance.InitializeClient();
            NetworkManager.Instance.ConnectToServer("127.0.0.1", tap.Port);
            Assert.True(Play.Until(() => { Pump(); return NetworkManager.Instance.PhysicsInit; }));
        }

        PlayArea = new GameObject("PlayArea");
        Body = PlayArea.AddComponent<Rigidbody>();
        Body.useGravity = false;
        VRTK_BodyPhysics.bodyRigidbody = Body;
        Head = Child(PlayArea, "Headset", new Vector3(0, 1.6f, 0));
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
        Neck = Child(PlayArea, "Neck", new Vector3(0, 1.6f, 0));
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
        typeof(GameRules).GetField("_LocalCharacterRenderer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Rules, Character);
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

    // A VRTK controller as the rig holds it: events, touch and grab, tooltips and highlighter, prompts, weapon input (VR and keyboard), the radial menu, the UI pointer
    GameObject Controller(string name, WeaponControllerInput.Handed hand, float x)
    {
        GameObject c = Child(PlayArea, name, new Vector3(x, 1.2f, 0));
        c.AddComponent<VRTK_ControllerEvents>();
        c.AddComponent<VRTK_InteractTouch>();
        c.AddComponent<VRTK_InteractGrab>().controllerEvents = c.GetComponent<VRTK_ControllerEvents>();
        c.AddComponent<VRTK_ControllerHighlighter>();
        c.AddComponent<ControlPromptManager>().ControllerTooltips = c.AddComponent<VRTK_ControllerTooltips>();
        c.AddComponent<VRTK_UIPointer>().enabled = false;
        c.AddComponent<VRTK_StraightPointerRenderer>().enabled = false;
        c.AddComponent<VRTK_Pointer>().enabled = false;
        var vr = c.AddComponent<WeaponControllerInputVR>();
        vr.Hand = hand;
        vr.MorphingMenu = Inactive("MorphingMenu");
        vr.arrow = Child(vr.MorphingMenu, "Arrow", Vector3.zero);
        vr.selection = vr.arrow.AddComponent<Image>();
        vr.selectionSprites = Enumerable.Range(0, 4).Select(i => new Sprite { name = "Radial" + i }).ToArray();
        vr.UpSlot = Child(vr.MorphingMenu, "Up", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        vr.DownSlot = Child(vr.MorphingMenu, "Down", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        vr.LeftSlot = Child(vr.MorphingMenu, "Left", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        vr.RightSlot = Child(vr.MorphingMenu, "Right", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        var kb = c.AddComponent<WeaponControllerInputKBM>();
        kb.Hand = hand;
        kb.enabled = false;
        c.AddComponent<GrabKBM>();
        return c;
    }

    // One hand of the local character: its own owned NetworkId, the WeaponController and the WeaponMorpher with its curve and material
    WeaponController Hand(string name, SDK_BaseController.ControllerHand hand)
    {
        GameObject go = Inactive(name);
        go.transform.SetParent(Character.transform, false);
        go.AddComponent<NetworkId>().ServerInit();
        var wc = go.AddComponent<WeaponController>();
        wc.Hand = hand;
        Morpher(go);
        go.SetActive(true);
        return wc;
    }

    static void Morpher(GameObject go)
    {
        var m = go.AddComponent<Weapons.WeaponMorpher>();
        m.Curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1));
        m.MorphMaterial = new Material(Shader.Find("Morph"));
    }

    /// <summary>The other player's copy of a (left) hand on this peer: not owned, answering to its id.</summary>
    public static WeaponController Copy(int id)
    {
        GameObject go = Inactive("RemoteHand");
        var nid = go.AddComponent<NetworkId>();
        nid.ID = id;
        nid.ClientInit();
        var wc = go.AddComponent<WeaponController>();
        wc.Hand = SDK_BaseController.ControllerHand.Left;
        Morpher(go);
        go.SetActive(true);
        return wc;
    }

    /// <summary>A damageable dummy: an owned Health with a Killable, its collider added after its first frame (CharacterStats removes an owner's collider at Start).</summary>
    public static Health Target(Vector3 at, float radius = 0.5f, Type killable = null)
    {
        GameObject go = Inactive("Target");
        go.transform.position = at;
        go.AddComponent<NetworkId>().ServerInit();
        var health = go.AddComponent<Health>();
        go.AddComponent(killable ?? typeof(Killable));
        go.SetActive(true);
        Play.Frames(1);
        go.AddComponent<SphereCollider>().radius = radius;
        return health;
    }

    /// <summary>What has reached the other end: static RPC names and "spawn " + the spawned prefab's path.</summary>
    public readonly List<string> Crossed = new List<string>();
    /// <summary>The static RPCs that also run here when they cross, as on the other peer.</summary>
    public readonly HashSet<string> Run = new HashSet<string>();
    readonly Dictionary<(int, Type), Component> copies = new Dictionary<(int, Type), Component>();
    readonly Dictionary<int, int> ids = new Dictionary<int, int>();
    int delivered;

    /// <summary>From now on what from sends (object RPCs, synced state, static RPCs naming its id) reaches to, its copy on the other peer.</summary>
    public void Mirror(Component from, Component to)
    {
        int id = from.GetComponent<NetworkId>().ID;
        copies[(id, from.GetType())] = to;
        ids[id] = to.GetComponent<NetworkId>().ID;
    }

    // Reads what reached the other end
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
                    var rpc = (MethodInfo)((System.Collections.IDictionary)typeof(RPCSystem).GetField("StaticRPC", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))[name];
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
                    if (!copies.TryGetValue((id, m.ReadType()), out copy)) break;
                    var data = typeof(NetworkedComponent).GetField(state, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(copy);
                    ((NetworkedComponent.NetComponentSerializerState)data).ReadMessage(m);
                    break;
            }
        }
    }

    /// <summary>Mirrors from to to and runs frames until count object RPCs have run on copies since the last call; gives how many ran.</summary>
    public int Deliver(Component from, Component to, int count = 1)
    {
        Mirror(from, to);
        Play.Until(() => { Pump(); return delivered >= count; }, 5);
        int n = delivered;
        delivered = 0;
        return n;
    }

    /// <summary>Runs frames until what has crossed holds name times times.</summary>
    public bool Crosses(string name, int times = 1, double seconds = 5)
    {
        return Until(() => Crossed.Count(c => c == name) >= times, seconds);
    }

    /// <summary>Runs frames, with what crosses reaching the copies, until the condition holds.</summary>
    public bool Until(Func<bool> condition, double seconds = 5)
    {
        return Play.Until(() => { Pump(); return condition(); }, seconds);
    }

    /// <summary>Waits for the hand's weapons and its first selection (slot 0, the grapple), then selects the slot and waits out the morph.</summary>
    public static void Arm(WeaponController hand, int slot)
    {
        Assert.True(Play.Until(() => hand.Weapons != null && !hand.IsMorphing && Shown(hand.Weapons[0]), 3));
        hand.SelectedIndex = slot;
        Assert.True(Play.Until(() => !hand.IsMorphing, 3));
    }

    /// <summary>Raises an event of a stand-in component as its device would.</summary>
    public static void Raise(object target, string name, object args = null)
    {
        FieldInfo f = null;
        for (Type t = target.GetType(); f == null; t = t.BaseType) f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        ((Delegate)f.GetValue(target))?.DynamicInvoke(target, args ?? Activator.CreateInstance(f.FieldType.GetMethod("Invoke").GetParameters()[1].ParameterType));
    }

    public static object Field(object o, string name)
    {
        return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }

    public static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-3f, expected + " expected, not " + actual);
    }

    public static int Count(string name)
    {
        return UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);
    }

    public static Transform Named(string name)
    {
        return UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
    }

    /// <summary>Whether a pooled SoundManager source plays the clip now (a sound lives until the frame after it starts: the clips are blank).</summary>
    public static bool Sounding(string clip)
    {
        return UnityEngine.Object.FindObjectsOfType<SoundManagerSpawnedAudioSource>().Any(s => s.Source.clip && s.Source.clip.name == clip);
    }

    public static bool Shown(Weapons.BaseWeapon weapon)
    {
        return weapon.Model.GetComponentsInChildren<Renderer>().Any(r => r.enabled);
    }

    static bool prefabsWired;

    // The inspector values the shipped prefabs hold in the game: each empty object reference goes to the child of its name
    // (Muzzle, Gooball, Handle, HandModel, Renderer, Goo, Pointer, Spine), and the numbers and art they are given
    static void Prefabs()
    {
        if (prefabsWired) return;
        prefabsWired = true;
        foreach (string path in new[] { "Weapons/GrappleModel", "Weapons/ShotgunModel", "Weapons/SniperModel", "Weapons/GrenadeThrowerModel",
            "Weapons/SnitchThrowerModel", "Weapons/Projectiles/Snitch", "Arena/GrappleRenderer" })
        {
            GameObject prefab = Resources.Load<GameObject>("Prefabs/" + path);
            Transform[] all = prefab.GetComponentsInChildren<Transform>(true);
            foreach (MonoBehaviour c in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                for (Type t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Transform found = all.FirstOrDefault(x => x.name == f.Name.TrimStart('_'));
                        if (found == null || !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || f.GetValue(c) as UnityEngine.Object != null) continue;
                        f.SetValue(c, f.FieldType == typeof(GameObject) ? found.gameObject : f.FieldType == typeof(Transform) ? found : (object)found.GetComponent(f.FieldType));
                    }
        }
        var grenade = Resources.Load<GameObject>("Prefabs/Weapons/Projectiles/GravityGrenade").GetComponent<GravityGrenade>();
        grenade.radius = 6;
        grenade.pullStrength = 1000;
        grenade.radiusScaleMultiplier = 2;
        grenade.GetComponent<Rigidbody>().useGravity = false;
        Resources.Load<GameObject>("Prefabs/Arena/GrappleRenderer").GetComponent<GrappleRenderer>().RadiusCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        Resources.Load<GameObject>("Prefabs/Weapons/GrappleModel").transform.Find("Handle").localRotation = Quaternion.Euler(0, 0, 90);
        foreach (string model in new[] { "GrenadeThrowerModel", "SnitchThrowerModel" })
            Resources.Load<GameObject>("Prefabs/Weapons/" + model).GetComponent<MeshRenderer>().sharedMaterial.SetColor("_EmissionColor", Color.blue);
        Resources.Load<GameObject>("Prefabs/Weapons/SnitchThrowerModel").transform.Find("Muzzle").localPosition = new Vector3(0, 0, 0.1f);
        GameObject snitch = Resources.Load<GameObject>("Prefabs/Weapons/Projectiles/Snitch");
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
    }
}
