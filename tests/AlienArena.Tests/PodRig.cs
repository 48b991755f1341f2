using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Networking._TimingInternal;
using UnityEngine;
using VRTK;
using Weapons;
using Xunit;

/// <summary>What a VR scene holds for these tests: the network root and its clock, the camera rig (play area carrying
/// the body's rigidbody and body collider, headset, two controllers each with its VRTK script alias), VRTK's script
/// objects, and the log. Disposing clears the scene and the statics the tests touch.</summary>
sealed class PodRig : IDisposable
{
    public readonly GameObject PlayArea, Head, ScriptPlayArea;
    public readonly VRTK_InteractGrab LeftGrab, RightGrab;
    public readonly Rigidbody Body;
    public readonly CapsuleCollider BodyCollider;
    public readonly List<string> Log = new List<string>();

    public PodRig(bool reset = true)
    {
        Play.Start();
        if (reset) Engine.Reset();
        Debug.LogWritten += Write;
        NetworkController.Create();
        new GameObject("Clock").AddComponent<NetworkTimeControllerComponent>();
        NetworkTimeControllerComponent.SetupLocal(0);
        PlayArea = new GameObject("[CameraRig]");
        Body = PlayArea.AddComponent<Rigidbody>();
        Body.useGravity = false;
        VRTK_BodyPhysics.bodyRigidbody = Body;
        Head = Child(PlayArea, "Camera (eye)", new Vector3(0, 1.6f, 0));
        Head.AddComponent<Camera>().tag = "MainCamera";
        Head.AddComponent<VRTK_TrackedHeadset>();
        GameObject container = Child(PlayArea, "BodyColliderContainer", new Vector3(0, 0.8f, 0));
        BodyCollider = container.AddComponent<CapsuleCollider>();
        BodyCollider.radius = 0.2f;
        BodyCollider.height = 1.6f;
        var scripts = new GameObject("[VRTK_Scripts]");
        ScriptPlayArea = Child(scripts, "PlayArea", Vector3.zero);
        ScriptPlayArea.AddComponent<VRTK_BodyPhysics>().bodyColliderContainer = container;
        ScriptPlayArea.AddComponent<VRTK_PlayerClimb>();
        var setup = new GameObject("SDKSetup").AddComponent<VRTK_SDKSetup>();
        var sdk = setup.gameObject.AddComponent<VRTK_SDKManager>();
        setup.actualBoundaries = PlayArea;
        setup.actualHeadset = Head;
        LeftGrab = Hand(setup, sdk, true);
        RightGrab = Hand(setup, sdk, false);
        sdk.loadedSetup = setup;
    }

    VRTK_InteractGrab Hand(VRTK_SDKSetup setup, VRTK_SDKManager sdk, bool left)
    {
        GameObject actual = Child(PlayArea, left ? "Controller (left)" : "Controller (right)", new Vector3(left ? -0.3f : 0.3f, 1.2f, 0.3f));
        GameObject alias = Child(actual, left ? "LeftController" : "RightController", Vector3.zero);
        if (left) { setup.actualLeftController = actual; sdk.scriptAliasLeftController = alias; }
        else { setup.actualRightController = actual; sdk.scriptAliasRightController = alias; }
        alias.AddComponent<VRTK_InteractTouch>();
        var grab = alias.AddComponent<VRTK_InteractGrab>();
        grab.controllerEvents = alias.AddComponent<VRTK_ControllerEvents>();
        return grab;
    }

    public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>The arena's rules object (spawns, the KBM and VR input objects, inactive); with a character the local
    /// player counts as spawned.</summary>
    public GameRules Rules(Vector3 hostSpawn, bool spawned = false)
    {
        var go = new GameObject("GameRules");
        go.SetActive(false);
        var rules = go.AddComponent<GameRules>();
        rules.HostSpawn = Child(go, "HostSpawn", hostSpawn).transform;
        rules.ClientSpawn = Child(go, "ClientSpawn", -hostSpawn).transform;
        rules.AIKBM = KeyboardInput(go);
        rules.AIVR = Child(go, "AIVR", Vector3.zero);
        rules.AIVR.SetActive(false);
        rules.AIVR.AddComponent<ArenaInputVR>();
        go.SetActive(true);
        if (spawned) typeof(GameRules).GetField("_LocalCharacterRenderer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rules, new GameObject("CharacterRenderer"));
        return rules;
    }

    /// <summary>The keyboard-and-mouse input object, inactive: activating it turns keyboard-and-mouse play on.</summary>
    public GameObject KeyboardInput(GameObject parent)
    {
        GameObject aikbm = Child(parent, "AIKBM", Vector3.zero);
        aikbm.SetActive(false);
        var kbm = aikbm.AddComponent<ArenaInputKBM>();
        kbm.neck = Head.transform;
        kbm.pauseMenu = Child(aikbm, "Pause", Vector3.zero);
        kbm.pauseMenu.SetActive(false);
        return aikbm;
    }

    public static GameObject Rock(Vector3 position, float radius)
    {
        var rock = new GameObject("Rock");
        rock.transform.position = position;
        rock.AddComponent<SphereCollider>().radius = radius;
        rock.AddComponent<Grappleable>();
        rock.AddComponent<VRTK_InteractableObject>();
        rock.AddComponent<Rigidbody>().useGravity = false;
        return rock;
    }

    public static void Grab(VRTK_InteractGrab hand, GameObject target)
    {
        hand.GetComponent<VRTK_InteractTouch>().ForceTouch(target);
        hand.AttemptGrab();
    }

    /// <summary>Raises an event the way its source (a device, VRTK, the engine) would.</summary>
    public static void Raise(object source, string name, params object[] args)
    {
        Type t = source as Type ?? source.GetType();
        FieldInfo f = null;
        for (; f == null && t != null; t = t.BaseType)
            f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        ((Delegate)f.GetValue(source is Type ? null : source))?.DynamicInvoke(args);
    }

    /// <summary>The last pooled sound source that played the clip.</summary>
    public static AudioSource Sound(string clip)
    {
        GameObject pool = GameObject.Find("[SoundPool] Root");
        return pool ? pool.GetComponentsInChildren<AudioSource>(true).LastOrDefault(s => s.clip && s.clip.name == clip) : null;
    }

    public bool Said(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }
    public bool Ticked(int ticks) { int end = PhysicsController.Instance.Tick + ticks; return Play.Until(() => PhysicsController.Instance.Tick >= end); }

    void Write(string text, LogType type) { lock (Log) Log.Add(type == LogType.Log ? text : type + ": " + text); }

    public void Dispose()
    {
        TutorialSystem.KillTutorial();
        Debug.LogWritten -= Write;
        VRTK_BodyPhysics.bodyRigidbody = null;
        VRTK_ControllerHaptics.pulses.Clear();
        TwoHandClimbGrabAction.TwoHandGrabbing = false;
        Grapple.DisableForces = false;
        typeof(ArenaInputKBM).GetField("onKBMEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Engine.Reset();
        lock (Log) Assert.DoesNotContain(Log, l => l.StartsWith("Exception"));
    }
}
