/*
 * Lobby screen shown once a host and challenger are connected. It tracks local and remote ready
 * flags, sends the local flag to the peer through a static RPC, and has the server load the arena
 * once both sides are ready. It also edits four persisted weapon slots, two per controller, and
 * shows a stats panel with a hologram for the chosen weapon. OnOpened subscribes to the network
 * manager's connection events and OnClosed removes them, so the handlers run only while this
 * screen is open.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Networking;
using Lidgren.Network;

public class ConnectedMenuUI : BaseShitUI {
    public TextMeshProUGUI TitleText;
    public TextMeshProUGUI StatusText;

    public TextMeshProUGUI LeftTopText;
    public TextMeshProUGUI LeftBottomText;
    public TextMeshProUGUI RightTopText;
    public TextMeshProUGUI RightBottomText;

    public Button ReadyButton;

    public GameObject LoadoutGroup;
    public TextMeshProUGUI LoadoutTitleText;
    public TextMeshProUGUI WeaponDetailsText;
    public TextMeshProUGUI WeaponTitlesText;
    public Button ConfirmButton;
    public LoadoutWeaponSelect LoadoutSelect;

    public List<GameObject> HologramList;

    /// <summary>
    /// Each slot is stored under its own PlayerPrefs key and saved immediately on set. Left and
    /// right both default to shotgun on top and sniper on the bottom.
    /// </summary>
    public static string TopLeftSlot {
        get {
            return PlayerPrefs.GetString("tlslots", "WEAP_SHOTGUN");
        }
        set {
            PlayerPrefs.SetString("tlslots", value);
            PlayerPrefs.Save();
        }
    }

    public static string BottomLeftSlot {
        get {
            return PlayerPrefs.GetString("blslots", "WEAP_SNIPER");
        }
        set {
            PlayerPrefs.SetString("blslots", value);
            PlayerPrefs.Save();
        }
    }
    public static string TopRightSlot {
        get {
            return PlayerPrefs.GetString("trslots", "WEAP_SHOTGUN");
        }
        set {
            PlayerPrefs.SetString("trslots", value);
            PlayerPrefs.Save();
        }
    }

    public static string BottomRightSlot {
        get {
            return PlayerPrefs.GetString("brslots", "WEAP_SNIPER");
        }
        set {
            PlayerPrefs.SetString("brslots", value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Cached slot ids for the controller side currently shown in the loadout panel.
    /// </summary>
    private string topSlot;
    private string bottomSlot;

    /// <summary>
    /// Shared by the sender in SetReady and the [StaticRPC] receiver, so both must use this same
    /// id.
    /// </summary>
    private const string SetRemoteReadyRPCId = "_remotePlayerReady";

    private bool _lready = false;
    /// <summary>
    /// Buttons this class switched off, so the next refresh re-enables exactly those and no others.
    /// </summary>
    private List<Button> disabled = new List<Button>();

    /// <summary>
    /// Only a local disconnect matters here. A client then resets the manager, returns to the
    /// previous screen and shows an error.
    /// </summary>
    void OnLocalStateChanged(NetConnectionStatus status) {
        if (status != NetConnectionStatus.Disconnected) return;

        if (NetworkManager.Instance.IsClient) {
            NetworkManager.Instance.Reset();
            SingletonBehaviour<ShitUI>.Instance.RestoreMode();
            SingletonBehaviour<ShitUI>.Instance.ShowError("Disconnected from server");
        }
    }

    /// <summary>
    /// The same status event means different things by role: on the server a connect or disconnect
    /// is the challenger, while on a client a disconnect means the server is gone.
    /// </summary>
    void OnRemoteStateChanged(NetConnection remoteConnection) {
        switch (remoteConnection.Status) {
            case NetConnectionStatus.Connected:
                if (NetworkManager.Instance.IsServer) {
                    // client connected.
                    this.ClientConnected(remoteConnection);
                }
                break;
            case NetConnectionStatus.Disconnected:
                if (NetworkManager.Instance.IsClient) {
                    // server disconnected.
                    NetworkManager.Instance.Reset();
                    SingletonBehaviour<ShitUI>.Instance.RestoreMode();
                }
                else {
                    // client disconnected.
                    this.ClientDisconnected(remoteConnection);
                }
                break;
        }
    }

    /// <summary>
    /// A new challenger always starts not ready.
    /// </summary>
    public void ClientConnected(NetConnection remote) {
        SoundManager.PlayOnce("Sounds/UI/Connected");
        this.remoteReady = false;
        this.OnReadyStateChanged();
    }

    /// <summary>
    /// Both flags are cleared, so a later challenger does not meet a stale ready state.
    /// </summary>
    public void ClientDisconnected(NetConnection remote) {
        SoundManager.PlayOnce("Sounds/UI/ButtonFail");
        this.localReady = false;
        this.remoteReady = false;
        this.OnReadyStateChanged();
    }

    public static event Action<bool> LocalPlayerReadyStateChanged;

    /// <summary>
    /// Rebuilds the button, status text and panel state from the two flags and the connection
    /// count. It can run many times in a row because it first undoes its own button locking.
    /// </summary>
    private void OnReadyStateChanged() {
        foreach (var b in disabled) {
            b.interactable = true;
        }
        disabled.Clear();


        // With no peers nobody can be ready, so the local flag is forced off and the ready button
        // is disabled.
        if (NetworkManager.Instance.Peer.ConnectionsCount == 0) {
            this.localReady = false;
            this.ReadyButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ready";
            this.ReadyButton.interactable = false;
            this.StatusText.text = "Awaiting challenger...";
            return;
        }

        if (this.localReady) {
            this.ReadyButton.GetComponentInChildren<TextMeshProUGUI>().text = "Waiting...";
            this.ReadyButton.interactable = false;
            this.LoadoutGroup.SetActive(false);
        }
        else {
            this.ReadyButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ready";
            this.ReadyButton.interactable = true;
        }

        // Only the server starts the arena load, and only when both flags are true.
        if (this.localReady && this.remoteReady && NetworkManager.Instance.IsServer) {
            NetworkManager.Instance.LoadLevel("Content/Scenes/ArenaScene", UnityEngine.SceneManagement.LoadSceneMode.Single);
        }
        else if (!this.localReady) {
            Debug.Log("Local client not ready");
            this.StatusText.text = this.remoteReady ? "Waiting on you..." : "Waiting on opponent...";
        }
        else if (!this.remoteReady) {
            // While waiting on the opponent, every interactable weapon button, including inactive
            // ones, is disabled and remembered for re-enabling.
            foreach (var b in this.GetComponentsInChildren<LoadoutWeaponButton>(true)) {
                var btn = b.GetComponentInChildren<Button>();
                if (btn.interactable) {
                    btn.interactable = false;
                    disabled.Add(b.GetComponentInChildren<Button>());
                }
            }
            Debug.Log("Remote not ready");
            this.StatusText.text = "Waiting on opponent...";
        }
    }


    /// <summary>
    /// Raises LocalPlayerReadyStateChanged only on a real change; setting false when already false
    /// raises nothing.
    /// </summary>
    private bool localReady {
        get {
            return this._lready;
        }
        set {
            if (this._lready != value) {
                this._lready = value;
                if (LocalPlayerReadyStateChanged != null) LocalPlayerReadyStateChanged(value);
            }
        }
    }

    private bool remoteReady;


    /// <summary>
    /// Runs on the receiving side. The value is applied only if the UI exists and the lobby is the
    /// current screen; otherwise it is dropped.
    /// </summary>
    [StaticRPC(SetRemoteReadyRPCId)]
    static void _receiveRemoteReady(bool ready) {
        if (SingletonBehaviour<ShitUI>.Instance && SingletonBehaviour<ShitUI>.Instance.IsCurrentMode(SingletonBehaviour<ShitUI>.Instance.ConnectedMenu)) {
            SingletonBehaviour<ShitUI>.Instance.ConnectedMenu.remoteReady = ready;
            SingletonBehaviour<ShitUI>.Instance.ConnectedMenu.OnReadyStateChanged();
        }
    }

    /// <summary>
    /// Order matters: the local flag is set first so the refresh after the broadcast sees the new
    /// value.
    /// </summary>
    public void SetReady(bool value) {
        this.localReady = value;
        NetworkManager.Instance.BroadcastStaticRPC(SetRemoteReadyRPCId, value);
        this.OnReadyStateChanged();
    }

    /// <summary>
    /// Clears the loadout id lists and both flags before subscribing, then fills the slot texts and
    /// refreshes the ready state.
    /// </summary>
    public override void OnOpened() {
        if (SingletonBehaviour<RotateOnReady>.Instance) {
            SingletonBehaviour<RotateOnReady>.Instance.Open();
        }
        // UpdateWeaponSelections below refills these lists from the stored slots.
        Loadout.LeftWeaponIDs.Clear();
        Loadout.RightWeaponIDs.Clear();

        this.localReady = false;
        this.remoteReady = false;
        NetworkManager.Instance.OnLocalConnectionStatusChanged += this.OnLocalStateChanged;
        NetworkManager.Instance.OnClientConnectionStatusChanged += this.OnRemoteStateChanged;

        if (NetworkManager.Instance.IsServer) {
            this.TitleText.text = "[Hosting] " + NetworkManager.Instance.ServerName;
        }
        else {
            this.TitleText.text = "[Challenging] " + NetworkManager.Instance.ServerName;
        }

        this.UpdateWeaponSelections();

        this.OnReadyStateChanged();
    }

    public override void OnClosed() {
        if (SingletonBehaviour<RotateOnReady>.Instance) {
            SingletonBehaviour<RotateOnReady>.Instance.Close();
        }

        if (NetworkManager.Instance) {
            NetworkManager.Instance.OnLocalConnectionStatusChanged -= this.OnLocalStateChanged;
            NetworkManager.Instance.OnClientConnectionStatusChanged -= this.OnRemoteStateChanged;
        }
    }

    /// <summary>
    /// Both Loadout lists are ordered bottom slot then top slot. Any exception while setting the
    /// four display names is logged, and texts after the failing one stay unchanged.
    /// </summary>
    public void UpdateWeaponSelections() {
        Loadout.SetLeftWeapons(new[] {BottomLeftSlot, TopLeftSlot});
        Loadout.SetRightWeapons(new[] {BottomRightSlot, TopRightSlot});

        var ltr = WeaponRegistration.GetRegistration(TopLeftSlot);
        var lbr = WeaponRegistration.GetRegistration(BottomLeftSlot);

        var rtr = WeaponRegistration.GetRegistration(TopRightSlot);
        var rbr = WeaponRegistration.GetRegistration(BottomRightSlot);

        try {
            this.LeftTopText.text = ltr.DisplayName;
            this.LeftBottomText.text = lbr.DisplayName;
            this.RightTopText.text = rtr.DisplayName;
            this.RightBottomText.text = rbr.DisplayName;
        }
        catch (Exception e) {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// Changing the loadout cancels ready. The panel shifts 300 units toward the chosen
    /// controller's side and turns 63 degrees toward the player.
    /// </summary>
    public void OpenLoadoutGroup(bool left, bool top) {
        if (this.localReady) {
            this.SetReady(false);
        }

        this.LoadoutGroup.SetActive(true);
        var groupRect = LoadoutGroup.GetComponent<RectTransform>();
        if (left) {
            groupRect.offsetMin = new Vector2(-300, 0);
            groupRect.offsetMax = new Vector2(-300, 0);
            groupRect.localEulerAngles = new Vector3(groupRect.localEulerAngles.x, -63, groupRect.localEulerAngles.z);
        }
        else {
            groupRect.offsetMin = new Vector2(300, 0);
            groupRect.offsetMax = new Vector2(300, 0);
            groupRect.localEulerAngles = new Vector3(groupRect.localEulerAngles.x, 63, groupRect.localEulerAngles.z);
        }
        this.LoadoutTitleText.text = (left ? "Left Controller / " : "Right Controller / ") + (top ? "Top Button" : "Bottom Button");
        UpdateLoadoutGroup(left, top);
    }

    /// <summary>
    /// Hides every hologram, then shows the one for the selected id. HologramList must be ordered
    /// shotgun, sniper, snitch, grenade. An unknown id is only logged, which leaves all holograms
    /// hidden and the texts as before.
    /// </summary>
    private void UpdateLoadoutGroup(bool left, bool top) {
        topSlot = left ? TopLeftSlot : TopRightSlot;
        bottomSlot = left ? BottomLeftSlot : BottomRightSlot;

        foreach (GameObject Hologram in HologramList) {
            Hologram.SetActive(false);
        }
        string selectedSlot = top ? topSlot : bottomSlot;
        switch (selectedSlot) {
            case "WEAP_SHOTGUN":
                HologramList[0].SetActive(true);
                WeaponDetailsText.text = "" +
                                         "Shotgun\n" +
                                         "Short\n" +
                                         "High\n" +
                                         "Medium";
                WeaponTitlesText.text = "" +
                                        "Weapon:\n" +
                                        "Range:\n" +
                                        "Damage:\n" +
                                        "Fire Rate:";
                break;
            case "WEAP_SNIPER":
                HologramList[1].SetActive(true);
                WeaponDetailsText.text = "" +
                                         "Shard Sniper\n" +
                                         "High\n" +
                                         "High\n" +
                                         "Very Low";
                WeaponTitlesText.text = "" +
                                        "Weapon:\n" +
                                        "Range:\n" +
                                        "Damage:\n" +
                                        "Fire Rate:";
                break;
            case "WEAP_SNITCH":
                HologramList[2].SetActive(true);
                WeaponDetailsText.text = "" +
                                         "Boomerang\n" +
                                         "Explodes On Contact\n" +
                                         "High\n" +
                                         "Medium\n" +
                                         "Low";
                // The extra blank title line lines up with the two-line description above.
                WeaponTitlesText.text = "" +
                                        "Weapon:\n" +
                                        "\n" +
                                        "Range:\n" +
                                        "Damage:\n" +
                                        "Fire Rate:";
                break;
            case "WEAP_GRENADE":
                HologramList[3].SetActive(true);
                WeaponDetailsText.text = "" +
                                         "Gravity Grenade\n" +
                                         "Medium\n" +
                                         "Suck objects in";
                WeaponTitlesText.text = "" +
                                        "Equipment:\n" +
                                        "Range:\n" +
                                        "Action:";
                break;
            default:
                Debug.Log("Weapon name: " + selectedSlot);
                break;
        }
    }

    /// <summary>
    /// Choosing the weapon already in the other slot of the same hand swaps them. For example, with
    /// top shotgun and bottom sniper, choosing sniper for the top leaves top sniper and bottom
    /// shotgun. The same pattern repeats for the other three slots.
    /// </summary>
    public void SetupTopLeft() {
        this.OpenLoadoutGroup(true, true);

        this.LoadoutSelect.Show(TopLeftSlot, new List<string>(), (id) => {
            if (id == BottomLeftSlot) {
                BottomLeftSlot = TopLeftSlot;
            }
            TopLeftSlot = id;
            UpdateWeaponSelections();
            UpdateLoadoutGroup(true, true);
        });
    }

    public void SetupBottomLeft() {
        this.OpenLoadoutGroup(true, false);

        this.LoadoutSelect.Show(BottomLeftSlot, new List<string>(), (id) => {
            if (id == TopLeftSlot) {
                TopLeftSlot = BottomLeftSlot;
            }
            BottomLeftSlot = id;
            UpdateWeaponSelections();
            UpdateLoadoutGroup(true, false);
        });
    }

    public void SetupTR() {
        this.OpenLoadoutGroup(false, true);

        this.LoadoutSelect.Show(TopRightSlot, new List<string>(), (id) => {
            if (id == BottomRightSlot) {
                BottomRightSlot = TopRightSlot;
            }
            TopRightSlot = id;
            UpdateWeaponSelections();
            UpdateLoadoutGroup(false, true);
        });
    }

    public void SetupBR() {
        this.OpenLoadoutGroup(false, false);

        this.LoadoutSelect.Show(BottomRightSlot, new List<string>(), (id) => {
            if (id == TopRightSlot) {
                TopRightSlot = BottomRightSlot;
            }
            BottomRightSlot = id;
            UpdateWeaponSelections();
            UpdateLoadoutGroup(false, false);
        });
    }

    private void Confirm() {
        this.LoadoutGroup.SetActive(false);
    }

    /// <summary>
    /// Wires the confirm button and starts with the loadout panel hidden.
    /// </summary>
    private void Awake() {
        this.ConfirmButton.onClick.AddListener(() => {
            this.Confirm();
        });

        this.LoadoutGroup.SetActive(false);
    }
}
