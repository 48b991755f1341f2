/*
 * Spawns the local player's rig and character renderer at a host or client spawn point, whether
 * offline or networked, and runs the in-game VR menu and forfeit handling. Start treats a scene
 * without a live connection as offline, creates a network controller and spawns locally. A server
 * spawns itself and then broadcasts _spawnModel, which starts the same spawn coroutine on
 * receiving peers; on a client that coroutine takes the client spawn point. Forfeit events from
 * both input objects kill the local character once. A quick press and release of the menu button
 * opens the VR menu, and a later release closes it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRTK;
using Networking;
using Valve.VR.InteractionSystem;
using UnityEngine.SceneManagement;

#pragma warning disable

//This script is in charge of spawning in the player.
public class GameRules : SingletonBehaviour<GameRules>
{
    /// <summary>
    /// Latches on the first forfeit so that later forfeit events do nothing.
    /// </summary>
    bool forfeited;
    /// <summary>
    /// Time.time of the last menu button press, read by OnMenuButtonReleased to measure how long
    /// the button was held.
    /// </summary>
    float startTime;

    public Transform HostSpawn;
    public Transform ClientSpawn;

    /// <summary>
    /// Looked up lazily and cached. The check uses Unity's object truth test, so a destroyed
    /// tracker counts as missing and is searched for again.
    /// </summary>
    public VRTK_CollisionTracker Manager
    {
        get
        {
            if (!_manager)
            {
                _manager = FindObjectOfType<VRTK_CollisionTracker>();
            }
            return _manager;
        }
    }

    VRTK_CollisionTracker _manager;

    public GameObject LocalCharacterRenderer
    {
        get
        {
            return _LocalCharacterRenderer;
        }
    }

    GameObject _LocalCharacterRenderer;

    public event System.Action OnLocalPlayerSpawned;

    /// <summary>
    /// Waits for the collision tracker, picks a spawn pose, waits for the headset, moves the rig
    /// and creates the character renderer, then raises OnLocalPlayerSpawned.
    /// </summary>
    IEnumerator SpawnWhenManagerExists()
    {
        while(!Manager)
        {
            yield return null;
        }

        Vector3 spawnpos = HostSpawn.position;
        Quaternion spawnrot = HostSpawn.rotation;

        // An offline session keeps the host spawn even when a NetworkManager exists, because
        // wasNull overrides IsClient.
        if (NetworkManager.Instance != null && !wasNull && NetworkManager.Instance.IsClient)
        {
            spawnpos = ClientSpawn.position;
            spawnrot = ClientSpawn.rotation;
        }

        yield return null;

        Transform head = VRTK_DeviceFinder.HeadsetTransform();
        Transform player = VRTK_DeviceFinder.PlayAreaTransform();
        
        float startWaitTime = Time.time;

        // Polls for up to about one second. If either transform is still missing, spawning goes
        // ahead without the headset offset.
        while((head == null || player == null) && Time.time - startWaitTime < 1)
        {
            yield return null;
            head = VRTK_DeviceFinder.HeadsetTransform();
            player = VRTK_DeviceFinder.PlayAreaTransform();
        }

        // Hides the VR menu and parents it to the headset; if the head was never found, the menu
        // ends up at the scene root.
        AIVR.transform.parent = head;
        AIVR.SetActive(false);

        if (head && player)
        {
            // Moves the spawn so the headset, not the play-area origin, lands on the spawn point:
            // a spawn at (0,0,0) with the head at (1,1.7,0) and the play area at (0,0,0) gives
            // (-1,-1.7,0).
            spawnpos -= head.position - player.position;
        }

        // Offline path: a plain Instantiate from Resources, with no network spawn.
        if (NetworkManager.Instance == null || wasNull)
        {
            Manager.transform.position = spawnpos;
            Manager.transform.rotation = spawnrot;
            _LocalCharacterRenderer = Instantiate(Resources.Load<GameObject>("Prefabs/CharacterRenderer"), spawnpos, spawnrot);
        }
        else if (NetworkManager.Instance.IsClient)
        {
            Manager.transform.position = spawnpos;
            Manager.transform.rotation = spawnrot;
            _LocalCharacterRenderer = NetworkManager.Instance.SpawnObject("Prefabs/CharacterRenderer", spawnpos, spawnrot);
        }
        else
        {
            Manager.transform.position = spawnpos;
            Manager.transform.rotation = spawnrot;

            _LocalCharacterRenderer = NetworkManager.Instance.SpawnObject("Prefabs/CharacterRenderer", spawnpos, spawnrot);
            // The server spawns its own renderer first, then tells peers to run _spawnModel.
            NetworkManager.Instance.BroadcastStaticRPC("_spawnModel");
        }

        if (OnLocalPlayerSpawned != null)
        {
            OnLocalPlayerSpawned();
        }
    }

    /// <summary>
    /// Static RPC entry point. It starts the spawn coroutine on the singleton instance.
    /// </summary>
    [StaticRPC("_spawnModel")]
    static void _spawnModel()
    {
        Instance.StartCoroutine(Instance.SpawnWhenManagerExists());
    }

    /// <summary>
    /// Kills the local character through its Health component; if no renderer has spawned yet, only
    /// a message is logged.
    /// </summary>
    void OnFF()
    {
        if (forfeited == true)
            return;

        forfeited = true;
        Debug.Log("FF Called");
        if (LocalCharacterRenderer)
        {
            Debug.Log("FF'ing");
            Instance.LocalCharacterRenderer.GetComponent<Health>().Killable.Kill();
        }
        else
        {
            Debug.Log("No Local Character?");
        }
    }
    
    void Start()
    {
        // Having no manager, no peer or zero connections all count as offline.
        if (NetworkManager.Instance == null || NetworkManager.Instance.Peer == null || NetworkManager.Instance.Peer.ConnectionsCount == 0)
        {
            wasNull = true;
            Debug.Log("Creating network controller from arena scene");
            NetworkController.Create();
            StartCoroutine(SpawnWhenManagerExists());
        }
        else if (NetworkManager.Instance.IsServer)
        {
            StartCoroutine(SpawnWhenManagerExists());
        }
    }

  	/// <summary>
  	/// True when the scene started without a live connection; it makes the spawn coroutine take the
  	/// offline branch.
  	/// </summary>
  	private bool wasNull;
    
    /// <summary>
    /// AIKBM and AIVR must be assigned with their input components present. OnDisable removes these
    /// same handlers.
    /// </summary>
    void OnEnable()
    {
        AIKBM.GetComponent<ArenaInputKBM>().OnForfeit += OnFF;
        AIVR.GetComponent<ArenaInputVR>().OnForfeit += OnFF;
        Debug.Log("Adding OnForfeit Event");
    }
    
    public GameObject AIKBM;
    public GameObject AIVR;

    /// <summary>
    /// Longest press, in seconds, that still opens the menu on release.
    /// </summary>
    public float bufferTime = 0.5f;
    /// <summary>
    /// Menu position in headset-local space, one unit in front of the headset.
    /// </summary>
    public Vector3 SettingsPosition = new Vector3(0, 0, 1);

    public GameObject LeftController;
    public GameObject RightController;

    public void OnMenuButtonPressed()
    {
        startTime = Time.time;
    }

    /// <summary>
    /// If the menu is open, any release closes it. Otherwise it opens only for a short press: with
    /// bufferTime 0.5, a press at 3.0 and a release at 3.4 opens it, while a release at 3.6 does
    /// nothing.
    /// </summary>
    public void OnMenuButtonReleased()
    {
        if (AIVR.activeSelf == true)
        {
            Resume();
        }
        else
        {
            float Releasetime = Time.time;

            if ((Releasetime - startTime) > bufferTime)
                return;

            AIVR.transform.parent = VRTK_DeviceFinder.HeadsetTransform();
            
            AIVR.transform.localPosition = SettingsPosition;
            // Turns the menu 180 degrees about the headset's up axis.
            AIVR.transform.localRotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            
            // Enables pointers on both controllers so the menu can be used. Resume turns the same
            // six components off again.
            LeftController.GetComponent<VRTK_UIPointer>().enabled = true;
            LeftController.GetComponent<VRTK_StraightPointerRenderer>().enabled = true;
            LeftController.GetComponent<VRTK_Pointer>().enabled = true;
            RightController.GetComponent<VRTK_UIPointer>().enabled = true;
            RightController.GetComponent<VRTK_StraightPointerRenderer>().enabled = true;
            RightController.GetComponent<VRTK_Pointer>().enabled = true;
            AIVR.SetActive(true);
        }
    }
    
    public void Resume()
    {
        LeftController.GetComponent<VRTK_UIPointer>().enabled = false;
        LeftController.GetComponent<VRTK_StraightPointerRenderer>().enabled = false;
        LeftController.GetComponent<VRTK_Pointer>().enabled = false;
        RightController.GetComponent<VRTK_UIPointer>().enabled = false;
        RightController.GetComponent<VRTK_StraightPointerRenderer>().enabled = false;
        RightController.GetComponent<VRTK_Pointer>().enabled = false;
        AIVR.SetActive(false);
    }
    
    void OnDisable()
    {
        AIKBM.GetComponent<ArenaInputKBM>().OnForfeit -= OnFF;
        AIVR.GetComponent<ArenaInputVR>().OnForfeit -= OnFF;
        Debug.Log("Removing OnForfeit Event");
    }
}
