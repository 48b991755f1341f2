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
/// The arena as the weapon tests build it (scenes are not written): the network root, GameRules with its spawn point and
/// its keyboard and VR input rigs, the VR rig (play area with the body rigidbody and the collision tracker GameRules waits
/// for, tracked headset, two controllers with their VRTK components, prompts and weapon input); GameRules spawns the local
/// character from its prefab. With wire, a peer of its own (a client of this server, or with client the server this
/// process joins) reads what this process sends and hands it to copies here as the other player's program would.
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

    /// <summary>left and right: the weapon in each hand's bottom loadout slot (PlayerPrefs, as the lobby sets it).</summary>
    public WeaponArena(bool kbm = false, bool wire = false, string left = null, string right = null, bool client = false)
    {
        Play.Start();
        Engine.Reset();
        WeaponController.LocalWeapons.Clear();
        typeof(ArenaInputKBM).GetField("onKBMEnabled", All).SetValue(null, null);
        typeof(Weapons.Grapple).GetField("_DisableCount", All).SetValue(null, 0);
        typeof(Weapons.Grapple).GetField("_DisableForces", All).SetValue(null, false);
        foreach (string slot in new[] { "tlslots", "blslots", "trslots", "brslots" }) PlayerPrefs.DeleteKey(slot);
        Loadout.ClearWeapons();
        if (left != null) ConnectedMenuUI.BottomLeftSlot = left;
        if (right != null) ConnectedMenuUI.BottomRightSlot = right;
        NetworkController.Create();
        NetworkTimeControllerComponent._frameStartTime = NetTime.Now;
        NetworkTimeControllerComponent.SetupLocal(0);
        Debug.LogWritten += Logged;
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

        PlayArea = new GameObject("PlayArea", typeof(VRTK_CollisionTracker));
        Body = PlayArea.AddComponent<Rigidbody>();
        Body.useGravity = false;
        VRTK_BodyPhysics.bodyRigidbody = Body;
        Head = Child(PlayArea, "Headset", new Vector3(0, 1.6f, 0));
        Head.AddComponent<VRTK_TrackedHeadset>();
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
        Rules.HostSpawn = Rules.ClientSpawn = Child(rules, "Spawn", Head.transform.position).transform;
        rules.SetActive(true);
        // A client spawns when the server's _spawnModel arrives
        if (client) typeof(GameRules).GetMethod("_spawnModel", All).Invoke(null, null);
        Assert.True(Play.Until(() => Rules.LocalCharacterRenderer, 3));
        Character = Rules.LocalCharacterRenderer;
        Left = Character.transform.Find("LeftHand").GetComponent<WeaponController>();
        Right = Character.transform.Find("RightHand").GetComponent<WeaponController>();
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
        go.SetActive(true);
        return component;
    }

    /// <summary>The other player's character on this peer, from its prefab as the client data handler spawns it: its ids
    /// (the root's, the camera object's, then each hand's) from id on.</summary>
    public static GameObject OtherCharacter(int id)
    {
        GameObject copy = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/CharacterRenderer"));
        foreach (NetworkId netId in copy.GetComponentsInChildren<NetworkId>())
        {
            netId.ID = id++;
            netId.ClientInit();
        }
        return copy;
    }

    /// <summary>The other player's copy of a left hand on this peer (its character's, with the id id + 2).</summary>
    public static WeaponController Copy(int id) { return OtherCharacter(id).transform.Find("LeftHand").GetComponent<WeaponController>(); }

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
        NetOutgoingMessage newest = null;
        NetConnection sender = null;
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
                case NetworkPacketType.TransformBatch:
                    // Back as the other peer's program would send its own: the copies' ids, the same positions and rotations (packed as
                    // TransformSyncManager packs them)
                    NetOutgoingMessage batch = tap.CreateMessage();
                    batch.Write((byte)NetworkPacketType.TransformBatch);
                    batch.Write(m.ReadSingle());
                    batch.Write(m.ReadSingle());
                    batch.Write(m.ReadByte());
                    batch.Write(m.ReadBoolean());
                    int tick = m.ReadInt32();
                    batch.Write(tick);
                    m.ReadInt32(); // the tick's transform count: the copies' batch below is the whole of its tick
                    var moved = new List<(int, byte, Vector3, Quaternion)>();
                    for (int i = m.ReadInt32(); i > 0; i--)
                    {
                        id = m.ReadNetworkIdValue();
                        var entry = (id, m.ReadByte(), m.ReadCompressedVector(-200, 200, 22), m.ReadCompressedQuaternion());
                        if (ids.TryGetValue(id, out entry.id)) moved.Add(entry);
                    }
                    batch.Write(moved.Count);
                    batch.Write(moved.Count);
                    foreach (var (copyId, flags, position, rotation) in moved)
                    {
                        batch.Write(copyId);
                        batch.Write(flags);
                        batch.WriteCompressedVector(position, -200, 200, 22);
                        batch.WriteCompressedQuaternion(rotation);
                    }
                    if (moved.Count > 0) (newest, sender) = (batch, m.SenderConnection);
                    // and acknowledged, as the other peer's transform sync does
                    NetOutgoingMessage ack = tap.CreateMessage();
                    ack.Write((byte)NetworkPacketType.SnapshotAck);
                    ack.Write(tick);
                    tap.SendMessage(ack, m.SenderConnection, NetDeliveryMethod.ReliableSequenced, (int)NetChannel.Transform);
                    break;
                case NetworkPacketType.NetworkedComponentState:
                    string state = m.ReadBoolean() ? "_reliableData" : "_unreliableData";
                    id = m.ReadNetworkIdValue();
                    if (copies.TryGetValue((id, m.ReadType()), out copy))
                        ((NetworkedComponent.NetComponentSerializerState)typeof(NetworkedComponent).GetField(state, All).GetValue(copy)).ReadMessage(m);
                    break;
            }
        }
        // Of the transform batches that waited (frames run without pumping), the newest goes back, as an unreliable channel that fell behind would keep
        if (newest != null) tap.SendMessage(newest, sender, NetDeliveryMethod.Unreliable, (int)NetChannel.Transform);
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
