/*
 * Join-by-address screen. Opening it restores the last address and restarts the network manager as
 * a client. Connect hands the typed address to DebugConnectToIP. OnConnected reacts to status
 * changes: it pushes the lobby on success, shows the connecting overlay while connecting, and on a
 * disconnect during an attempt shows an error and reopens this screen.
 */
using System;
using Lidgren.Network;
using Networking;
using TMPro;
using UnityEngine;

public class DirectConnectMenuUI : BaseShitUI {
    public TMP_InputField ServerText;

    [NonSerialized]
    public ConnectState Connecting;

    public string SavedServerName {
        get {
            return PlayerPrefs.GetString("connect_name", string.Empty);
        }
        set {
            PlayerPrefs.SetString("connect_name", value);
            PlayerPrefs.Save();
        }
    }

    private void OnConnected(NetConnectionStatus status) {
        switch (status) {
            case NetConnectionStatus.Connected:
                this.Connecting = ConnectState.Connected;
                SingletonBehaviour<ShitUI>.Instance.PushMode(SingletonBehaviour<ShitUI>.Instance.ConnectedMenu);
                SingletonBehaviour<ShitUI>.Instance.HideConnectingOverlay();
                break;
            case NetConnectionStatus.InitiatedConnect:
                this.Connecting = ConnectState.Connecting;
                SingletonBehaviour<ShitUI>.Instance.ShowConnectingOverlay();
                break;
            case NetConnectionStatus.Disconnected:
                SingletonBehaviour<ShitUI>.Instance.HideConnectingOverlay();
                // Relies on the enum order, where None is lowest: an error is shown only if an
                // attempt had started.
                if (this.Connecting > ConnectState.None) {
                    SingletonBehaviour<ShitUI>.Instance.ShowError("Failed to connect to server");
                    SingletonBehaviour<ShitUI>.Instance.PushMode(SingletonBehaviour<ShitUI>.Instance.DirectConnect);
                }
                // Reset so a later disconnect without a new attempt does not show the error again.
                this.Connecting = ConnectState.None;
                break;
        }
    }

    public override void OnOpened() {
        this.ServerText.text = this.SavedServerName;
        this.Connecting = ConnectState.None;
        NetworkManager.Instance.OnLocalConnectionStatusChanged += this.OnConnected;

        // Any existing peer is shut down first, so a fresh client is initialised each time the
        // screen opens.
        if (NetworkManager.Instance.Peer != null) {
            NetworkManager.Instance.Shutdown();
        }

        NetworkManager.Instance.InitializeClient();
    }

    public override void OnClosed() {
        // The typed address is saved on close and shown again on the next open.
        this.SavedServerName = this.ServerText.text;
        SingletonBehaviour<ShitUI>.Instance.HideConnectingOverlay();
        NetworkManager.Instance.OnLocalConnectionStatusChanged -= this.OnConnected;
    }

    public void Connect() {
        DebugConnectToIP.ConnectString = this.ServerText.text;
        NetworkManager.Instance.ServerName = this.ServerText.text;
        DebugConnectToIP.PressConnect();
    }

    public enum ConnectState {
        None,
        RequestedConnection,
        Connecting,
        Connected
    }
}
