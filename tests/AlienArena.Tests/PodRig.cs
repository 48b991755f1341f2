using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VRTK;
using Weapons;
using Xunit;

/// <summary>A VR scene for these tests: the network root and its clock, the camera rig (play area with the body's
/// rigidbody and collider, headset, controllers with their VRTK script aliases), VRTK's script objects, and the log.
/// Dispose clears the scene and the statics the tests touch, and fails on a logged exception.</summary>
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
        PlayArea = new GameObject("[CameraRig]");
        VRTK_BodyPhysics.bodyRigidbody = Body = PlayArea.AddComponent<Rigidbody>();
        Body.useGravity = false;
        Head = Child(PlayArea, "Camera (eye)", new Vector3(0, 1.6f, 0));
        Head.AddComponent<Camera>().tag = "MainCamera";
        Head.AddComponent<VRTK_TrackedHeadset>();
        GameObject colliders = Child(PlayArea, "BodyColliders", new Vector3(0, 0.8f, 0));
        BodyCollider = colliders.AddComponent<CapsuleCollider>();
        BodyCollider.radius = 0.2f;
        BodyCollider.height = 1.6f;
        ScriptPlayArea = Child(new GameObject("[VRTK_Scripts]"), "PlayArea", Vector3.zero);
        ScriptPlayArea.AddComponent<VRTK_BodyPhysics>().bodyColliderContainer = colliders;
        ScriptPlayArea.AddComponent<VRTK_PlayerClimb>();
        var setup = new GameObject("SDKSetup").AddComponent<VRTK_SDKSetup>();
        var sdk = setup.gameObject.AddComponent<VRTK_SDKManager>();
        setup.actualBoundaries = PlayArea;
        setup.actualHeadset = Head;
        LeftGrab = Hand(setup.actualLeftController = Child(PlayArea, "Controller (left)", new Vector3(-0.3f, 1.2f, 0.3f)), out sdk.scriptAliasLeftController);
        RightGrab = Hand(setup.actualRightController = Child(PlayArea, "Controller (right)", new Vector3(0.3f, 1.2f, 0.3f)), out sdk.scriptAliasRightController);
        sdk.loadedSetup = setup;
    }

    static VRTK_InteractGrab Hand(GameObject actual, out GameObject alias)
    {
        alias = Child(actual, "Controller", Vector3.zero);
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

    /// <summary>Adds a behaviour to an inactive object, lets the test set it up, then activates the object.</summary>
    public static T Add<T>(GameObject go, Action<T> set) where T : Component
    {
        go.SetActive(false);
        T c = go.AddComponent<T>();
        set(c);
        go.SetActive(true);
        return c;
    }

    /// <summary>The arena's rules object with its spawns and input objects; spawned: it has spawned the local player's character, started.</summary>
    public GameRules Rules(Vector3 hostSpawn, bool spawned = false)
    {
        var go = new GameObject("GameRules");
        GameRules rules = Add<GameRules>(go, r =>
        {
            r.HostSpawn = Child(go, "HostSpawn", hostSpawn).transform;
            r.ClientSpawn = Child(go, "ClientSpawn", -hostSpawn).transform;
            r.AIKBM = KeyboardInput(go);
            r.AIVR = Child(go, "AIVR", Vector3.zero);
            r.AIVR.SetActive(false);
            r.AIVR.AddComponent<ArenaInputVR>();
        });
        if (spawned)
        {
            PlayArea.AddComponent<VRTK_CollisionTracker>(); // what GameRules waits for before it spawns the character
            foreach (VRTK_InteractGrab hand in new[] { LeftGrab, RightGrab }) // the controllers' weapon input, for the character's hands
            {
                hand.gameObject.AddComponent<VRTK_ControllerHighlighter>();
                hand.gameObject.AddComponent<ControlPromptManager>().ControllerTooltips = hand.gameObject.AddComponent<VRTK_ControllerTooltips>();
                hand.gameObject.AddComponent<WeaponControllerInputVR>();
            }
            Assert.True(Play.Until(() => rules.LocalCharacterRenderer, 3));
            Play.Frames(1);
        }
        return rules;
    }

    /// <summary>The keyboard-and-mouse input object, inactive: activating it turns keyboard-and-mouse play on.</summary>
    public GameObject KeyboardInput(GameObject parent)
    {
        GameObject go = Child(parent, "AIKBM", Vector3.zero);
        go.SetActive(false);
        var kbm = go.AddComponent<ArenaInputKBM>();
        kbm.neck = Head.transform;
        kbm.pauseMenu = Child(go, "Pause", Vector3.zero);
        kbm.pauseMenu.SetActive(false);
        return go;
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
        FieldInfo f = null;
        for (Type t = source as Type ?? source.GetType(); f == null; t = t.BaseType)
            f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        ((Delegate)f.GetValue(source is Type ? null : source))?.DynamicInvoke(args);
    }

    /// <summary>The last pooled sound source that played the clip.</summary>
    public static AudioSource Sound(string clip)
    {
        return GameObject.Find("[SoundPool] Root").GetComponentsInChildren<AudioSource>(true).Last(s => s.clip && s.clip.name == clip);
    }

    public static void Near(Vector3 expected, Vector3 actual, float within = 1e-4f) { Assert.True(Vector3.Distance(expected, actual) <= within, expected + " != " + actual); }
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
