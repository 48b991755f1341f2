/*
 * A debug IMGUI window, toggled with Left Alt+P and remembered in PlayerPrefs, for connecting to
 * or hosting a server, listing local or master-server peers, tuning simulated latency, packet loss
 * and UPnP, and resetting the session. The last typed address is kept in PlayerPrefs. A static
 * flag records whether a connect attempt is pending. OnEnable creates a network controller if none
 * exists and subscribes to discovery and connection-status events, which fill ServerList and clear
 * the pending flag. While no connection exists the window shows the connect panel; otherwise it
 * shows the client or server panel.
 */
using Networking;
using System.Net;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

#pragma warning disable

public class DebugConnectToIP : SingletonBehaviour<DebugConnectToIP>
{
    /// <summary>
    /// Set when a connect attempt starts, so the connect panel stays hidden while a client has no
    /// connections yet. It is cleared on Disconnected and in OnEnable.
    /// </summary>
    static bool connecting = false;

    /// <summary>
    /// Stored as 1 or 0 and defaults to hidden. The setter writes and saves only when the value
    /// actually changes.
    /// </summary>
    public static bool Visible   {
        get
        {
            return PlayerPrefs.GetInt("visible_bool", 0) == 1;
        }

        set
        {
            if(value != Visible)
            {
                PlayerPrefs.SetInt("visible_bool", value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }

    /// <summary>
    /// Persisted address text. Because OnGUI assigns this every frame, the setter saves and raises
    /// ConnectStringChanged only when the text really differs.
    /// </summary>
    public static string ConnectString
    {
        get
        {
            return PlayerPrefs.GetString("last_input_ip");
        }

        set
        {
            if(value != ConnectString)
            {
                PlayerPrefs.SetString("last_input_ip", value);
                PlayerPrefs.Save();
                if (ConnectStringChanged != null) ConnectStringChanged(ConnectString);
            }
        }
    }

    public static event Action<string> ConnectStringChanged;

    private GUIContent latencySimLabel = new GUIContent("Simulated Latency");
    private GUIContent packetLossLabel = new GUIContent("Simulated Packet Loss");

    /// <summary>
    /// Each of these NetworkManager-backed properties reads as false or 0 without an instance, and
    /// writes are then ignored.
    /// </summary>
    public bool EnableLatencySim
    {
        get
        {
            return NetworkManager.Instance != null && NetworkManager.Instance.EnablePacketLossAndSimulatedLatency;
        }

        set
        {
            if (NetworkManager.Instance)
                NetworkManager.Instance.EnablePacketLossAndSimulatedLatency = value;
        }
    }

    public bool EnableUPnP
    {
        get
        {
            return NetworkManager.Instance != null && NetworkManager.Instance.EnableUPnP;
        }

        set
        {
            if (NetworkManager.Instance)
                NetworkManager.Instance.EnableUPnP = value;
        }
    }

    public float SimulatedLatency
    {
        get
        {
            return NetworkManager.Instance ? NetworkManager.Instance.SimulatedLatency : 0f;
        }

        set
        {
            if (NetworkManager.Instance)
                NetworkManager.Instance.SimulatedLatency = value;
        }
    }

    public float SimulatedPacketLoss
    {
        get
        {
            return NetworkManager.Instance ? NetworkManager.Instance.SimulatedPacketLoss : 0f;
        }

        set
        {
            if (NetworkManager.Instance)
                NetworkManager.Instance.SimulatedPacketLoss = value;
        }
    }
    
    private bool setState;
    private bool stats;

    /// <summary>
    /// setState makes the shortcut toggle once per press: holding Alt+P flips Visible once, and the
    /// keys must be released before it can flip again.
    /// </summary>
    void Update()
    {
        if(Input.GetKey(KeyCode.LeftAlt) && Input.GetKey(KeyCode.P))
        {
            if(!setState)
            {
                Visible = !Visible;
                Debug.Log(Visible ? "Enabling debug window" : "Disabling debug window");
                setState = true;
            }
        }
        else
        {
            setState = false;
        }
    }

    Vector2 scroll;
    void OnGUI()
    {
        if(!Visible)
        {
            return;
        }

        // The window is a fixed 500 by 200 area at the top-left of the screen.
        Rect rect = new Rect(0, 0, 500, 200);
        GUI.Box(rect, GUIContent.none);
        GUILayout.BeginArea(rect);

        if(NetworkManager.Instance != null)
        {
            // Shows the connect panel when no peer exists, or when a client has zero connections
            // and no attempt is pending.
            if (NetworkManager.Instance.Peer == null || ((NetworkManager.Instance.IsClient) && NetworkManager.Instance.Peer.ConnectionsCount == 0 && !connecting))
            {
                DrawConnect();
            }
            
            else if (NetworkManager.Instance.IsClient)
            {
                DrawClient();
            }
            else
            {
                DrawServer();
            }
        }

        if (GUILayout.Button("Force Reset"))
        {
            PressForceReset();
        }

        // The button label shows the current mode, read from CharacterSettings.
        if (GUILayout.Button("Toggle Rotational Constraint Mode: " + ((CharacterSettings.ArenaRigidbodyConstraints == RigidbodyConstraints.None) ? "Unconstrained" : "Constrained")))
        {
            CharacterSettings.ToggleArenaRigidbodyConstraintModes(false);
        }

        if (GUILayout.Button("Apply Rigidbody Constraints"))
        {
            CharacterSettings.ApplyConstraintsToCharacterControllerRigidbody();
        }

        GUILayout.EndArea();
    }



    void DrawShared()
    {
        stats = GUILayout.Toggle(stats, "Net Stats");
        if(stats)
        {
            GUILayout.Label("Net Stats:");

            GUILayout.Label("Physics timeSinceLevelLoad: " + PhysicsController.timeSinceLevelLoad);
            GUILayout.Label("Unity timeSinceLevelLoad: " + Time.timeSinceLevelLoad);
            GUILayout.Label("Local timeSinceLevelLoad: " + NetworkTime.localTimeSinceLevelLoad);
            GUILayout.Label("Server timeSinceLevelLoad: " + NetworkTime.timeSinceLevelLoad);
        }

        // For each owned active client, offers a button that flips its weapon between Shotgun and
        // None. The label says "Debug Set Ready" while the weapon is anything other than Shotgun.
        if (PodConnectionListener.Instance)
        {
            foreach (var i in PodClientState.ActiveClients)
            {
                if (i.NetID.Owned)
                {
                    bool ready = i.WeaponName.Value != "Shotgun";
                    if(GUILayout.Button(ready ? "Debug Set Ready" : "Debug Unset Ready"))
                    {
                        if (ready) i.SetWeapon("Shotgun", "Prefabs/Equipment/Shotgun", "Prefabs/Equipment/ShotgunRenderer");
                        else i.SetWeapon("None", null, null);
                    }
                }
            }
        }

        if (GUILayout.Button("Shutdown"))
        {
            NetworkManager.Instance.Shutdown();
        }
    }

    void DrawClient()
    {
        DrawShared();
    }

    void DrawServer()
    {
        DrawShared();
        
        if (GUILayout.Button("Force Singleplayer"))
        {
            // Loads the arena scene through the NetworkManager's own level loading rather than
            // SceneManager.
            NetworkManager.Instance.LoadLevel("Content/Scenes/ArenaScene", LoadSceneMode.Single);
        }
    }

    /// <summary>
    /// Tears down the network controller before loading the main menu.
    /// </summary>
    public static void PressForceReset()
    {
        NetworkController.Destroy();

        SceneManager.LoadScene(ReturnToMainMenuOnDisconnect.MainMenuScene);
    }

    public static void PressConnect()
    {
        if (!NetworkManager.Instance)
        {
            NetworkController.Create();
        }

        //Determine if the entry is an IP with a port or just an IP.
        string ip;
        int port = NetworkManager.DefaultPort;
        if (ConnectString.Contains(":"))
        {
            string[] split = ConnectString.Split(':');
            ip = split[0].Trim();
            try
            {
                port = int.Parse(split[1].Trim());
            }
            catch (System.Exception)
            {
                Debug.LogError("Invalid port");
            }
        }
        else
        {
            ip = ConnectString.Trim();
        }

        // A running server is shut down before this peer becomes a client.
        if(NetworkManager.Instance.IsServer)
        {
            NetworkManager.Instance.Shutdown();
        }

        if (!NetworkManager.Instance.IsClient)
        {
            NetworkManager.Instance.InitializeClient();
        }

        NetworkManager.Instance.ConnectToServer(ip, port);
        connecting = true;
    }

    public static void PressCreateServer()
    {
        // The server is named after whatever is in the text field.
        NetworkManager.Instance.ServerName = ConnectString;
        NetworkManager.Instance.StartServer(NetworkManager.DefaultPort);
    }

    void DrawConnect()
    {
        // TextField returns the edited text each frame; the property setter stores it only on
        // change.
        ConnectString = GUILayout.TextField(ConnectString);

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Connect"))
        {
            PressConnect();
        }

        if (GUILayout.Button("Create Server"))
        {
            PressCreateServer();
        }
        GUILayout.EndHorizontal();

        EnableLatencySim = GUILayout.Toggle(EnableLatencySim, "Enable Latency Simulation");
        if ((EnableLatencySim))
        {
            SimulatedLatency = GUILayoutExt.FloatField(latencySimLabel, SimulatedLatency);
            SimulatedPacketLoss = GUILayoutExt.FloatField(packetLossLabel, SimulatedPacketLoss);
        }

        EnableUPnP = GUILayout.Toggle(EnableUPnP, "Enable UPnP for Server");

        GUILayout.BeginHorizontal();

        // Both discovery buttons clear the list and make sure a client exists. Local replies
        // arrive through ServerDiscovered.
        if (GUILayout.Button("Discover Local Peers"))
        {
            ServerList.Clear();
            if (!NetworkManager.Instance.IsClient)
            {
                NetworkManager.Instance.InitializeClient();
            }
            NetworkManager.Instance.QueryLocalServers();
        }

        if (GUILayout.Button("Discover Remote Peers"))
        {
            ServerList.Clear();
            if (!NetworkManager.Instance.IsClient)
            {
                NetworkManager.Instance.InitializeClient();
            }
            // Results arrive in this callback. Each entry is keyed by its endpoint and marked
            // remote; IPAddress.Parse throws on an address it cannot read.
            MasterServer.GetServerList(list =>
            {
                foreach (var server in list)
                {
                    var endpoint = new IPEndPoint(IPAddress.Parse(server.Address), server.Port);
                    ServerList[endpoint] = new NetworkManager.DiscoveredServer
                    {
                        ServerName = server.Name,
                        Endpoint = endpoint,
                        IsRemote = true
                    };
                }
            });
        }

        GUILayout.EndHorizontal();

        scroll = GUILayout.BeginScrollView(scroll);

        // Each listed server is a button. A remote one connects by a master-server request, a
        // local one connects directly.
        foreach (var i in ServerList)
        {
            if (GUILayout.Button(i.Value.ServerName))
            {
                if (!NetworkManager.Instance.IsClient)
                {
                    NetworkManager.Instance.InitializeClient();
                }

                if (i.Value.IsRemote)
                {
                    Debug.Log("Requesting connect");
                    MasterServer.RequestConnect(i.Value.Endpoint);
                }
                else
                {
                    NetworkManager.Instance.ConnectToServer(i.Value.Endpoint);
                }

                connecting = true;
            }
        }

        GUILayout.EndScrollView();
    }
    

    /// <summary>
    /// Keyed by endpoint, so a server found again replaces its old entry instead of being added
    /// twice.
    /// </summary>
    Dictionary<IPEndPoint, NetworkManager.DiscoveredServer> ServerList = new Dictionary<IPEndPoint, NetworkManager.DiscoveredServer>();
        
    /// <summary>
    /// Clears any stale pending connect and makes sure a NetworkManager exists before subscribing
    /// to it.
    /// </summary>
    void OnEnable()
    {
        connecting = false;
        if (!NetworkManager.Instance)
        {
            NetworkController.Create();
        }
        NetworkManager.Instance.OnServerDiscovered += ServerDiscovered;
        NetworkManager.Instance.OnLocalConnectionStatusChanged += LocalConnectionStatusChanged;
    }

    /// <summary>
    /// Unsubscribes only if the NetworkManager still exists.
    /// </summary>
    void OnDisable()
    {
        if (NetworkManager.Instance)
        {
            NetworkManager.Instance.OnServerDiscovered -= ServerDiscovered;
            NetworkManager.Instance.OnLocalConnectionStatusChanged -= LocalConnectionStatusChanged;
        }
    }

    /// <summary>
    /// Only a Disconnected status clears the pending flag, which brings back the connect panel.
    /// </summary>
    void LocalConnectionStatusChanged(Lidgren.Network.NetConnectionStatus status)
    {
        if (status == Lidgren.Network.NetConnectionStatus.Disconnected)
        {
            connecting = false;
        }
    }

    void ServerDiscovered(NetworkManager.DiscoveredServer server)
    {
        ServerList[server.Endpoint] = server;
    }
}
