/*
 * Post-match screen: it shows victory or defeat text and tracks a local and a remote ready flag.
 * It sends the local flag to peers through a static RPC and moves to the connected menu once both
 * flags are set. Any disconnect, or an empty connection list, resets the network manager and
 * restores the previous mode.
 */
using Networking;
using Lidgren.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PlayerController;

public class WinUI : BaseShitUI
{
    public TextMeshProUGUI Text;
    public Button RematchButton;
    public TextMeshProUGUI StatusText;

    private bool _wReady;
    private bool winReady
    {
        get => _wReady;
        set
        {
            if (_wReady != value)
            {
                _wReady = value;
            }
        }
    }
    
    /// <summary>
    /// The same id tags the receiving handler and the broadcast in SetReady, so the two must stay
    /// equal.
    /// </summary>
    const string SetRemoteReadyWRPCId = "_wRemotePlayerReady";
    private bool rReady;

    public string WinText = "<color=yellow>You were victorious!</color>";
    public string LoseText = "<color=red>You were defeated!</color>";

    private void OnWLocalStateChanged(NetConnectionStatus status)
    {
        // The status value is not checked; any local status change while this menu is open is
        // treated as a disconnect.
        NetworkManager.Instance.Reset();
        ShitUI.Instance.ShowError("Disconnected from server");
        ShitUI.Instance.RestoreMode();
    }

    private void OnWRemoteStateChanged(NetConnection remoteConnection)
    {
        ClientDisconnected(remoteConnection);
    }

    [StaticRPC(SetRemoteReadyWRPCId)]
    static void _receiveRemoteReady(bool ready)
    {
        // The remote ready flag is applied only while the win menu is the current mode; otherwise
        // it is dropped.
        if (ShitUI.Instance && ShitUI.Instance.IsCurrentMode(ShitUI.Instance.WinMenu))
        {
            ShitUI.Instance.WinMenu.rReady = ready;
            ShitUI.Instance.WinMenu.OnReadyStateChanged();
        }
    }

    public override void OnOpened()
    {
        // DidWin is read before both static flags are cleared below. The ready flags reset on
        // every open so an earlier rematch state never carries over.
        if (PodVictoryText.DidWin)
        {
            Text.text = WinText;
        } else
        {
            Text.text = LoseText;
        }

        NetworkManager.Instance.OnLocalConnectionStatusChanged += OnWLocalStateChanged;
        NetworkManager.Instance.OnClientConnectionStatusChanged += OnWRemoteStateChanged;

        winReady = false;
        rReady = false;
        OnReadyStateChanged();

        PodVictoryText.DidWin = false;
        PodVictoryText.ExitingGame = false;
    }

    public override void OnClosed()
    {
        base.OnClosed();

        if (NetworkManager.Instance)
        {
            NetworkManager.Instance.OnLocalConnectionStatusChanged -= OnWLocalStateChanged;
            NetworkManager.Instance.OnClientConnectionStatusChanged -= OnWRemoteStateChanged;
        }
    }

    public void ClientDisconnected(Lidgren.Network.NetConnection remote)
    {
        NetworkManager.Instance.Reset();
        ShitUI.Instance.ShowError("Disconnected from server");
        ShitUI.Instance.RestoreMode();
    }

    private void OnReadyStateChanged()
    {
        // With no connections left there is no opponent to wait for, so the menu leaves before
        // updating any labels.
        if(NetworkManager.Instance.Peer.ConnectionsCount == 0)
        {
            NetworkManager.Instance.Reset();
            ShitUI.Instance.RestoreMode();
            return;
        }
        
        // The button shows the action the next click takes: Cancel while ready.
        if (winReady)
        {
            RematchButton.GetComponentInChildren<TextMeshProUGUI>().text = "Cancel";
        } else
        {
            RematchButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ready";
        }

        // Uses SetCurrentMode, not PushMode, so the win menu is not kept on the stack. For
        // example, local false with remote true shows "1/2 Ready (Waiting on you)".
        if (winReady && rReady)
        {
            ShitUI.Instance.SetCurrentMode(ShitUI.Instance.ConnectedMenu);
        } else if (!winReady)
        {
            Debug.Log("Local client not ready");
            StatusText.text = rReady ? "1/2 Ready (Waiting on you)" : "0/2 Ready";
        } else if (!rReady)
        {
            Debug.Log("Remote not ready");
            StatusText.text = winReady ? "1/2 Ready (Waiting on opponent)" : "0/2 Ready";
        }
    }

    public void SetReady(bool value)
    {
        winReady = value;
        NetworkManager.Instance.BroadcastStaticRPC(SetRemoteReadyWRPCId, value);
        OnReadyStateChanged();
    }

    public void Rematch()
    {
        SetReady(!winReady);
    }
}
