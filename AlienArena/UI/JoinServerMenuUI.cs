/*
 * Server browser menu: on opening it resets the network manager to a client, fetches the master
 * server list and builds one button per server. Picking a server records its name and starts a
 * ten-second timeout. After that, only status events delivered to OnConnected move the Connecting
 * state forward. OnClosed removes the overlay, buttons, subscription and pending fetch.
 */
using Lidgren.Network;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Networking;

public class JoinServerMenuUI : BaseShitUI
{
    List<GameObject> ServerButtons = new List<GameObject>();
    public GameObject LoadingUI;
    public GameObject BaseServerUI;
    public Transform ServerListRoot;

    private Coroutine RefreshCoroutine;

    public ConnectState Connecting;

    /// <summary>
    /// OnConnected compares states with &gt;, so None must stay the first and lowest value; every
    /// later value counts as an attempt in progress.
    /// </summary>
    public enum ConnectState
    {
        None,
        RequestedConnection,
        Connecting,
        Connected,
    }

    private void OnConnected(NetConnectionStatus status)
    {
        switch(status)
        {
            case NetConnectionStatus.Connected:
                ShitUI.Instance.HideConnectingOverlay();
                Connecting = ConnectState.Connected;
                ShitUI.Instance.PushMode(ShitUI.Instance.ConnectedMenu);
                break;

            case NetConnectionStatus.InitiatedConnect:
                Connecting = ConnectState.Connecting;
                ShitUI.Instance.ShowConnectingOverlay();
                break;

            case NetConnectionStatus.Disconnected:
                ShitUI.Instance.HideConnectingOverlay();
                // Only a drop during a requested or active connection is reported; a disconnect
                // while idle just resets the state. Making JoinServer current closes and reopens
                // this menu, which re-runs OnOpened and refreshes the list.
                if (Connecting > ConnectState.None)
                {
                    ShitUI.Instance.ShowError("Failed to connect to server, refreshing server list...");
                    ShitUI.Instance.SetCurrentMode(ShitUI.Instance.JoinServer);
                }
                Connecting = ConnectState.None;
                break;
        }
    }

    private IEnumerator _timeoutCoroutine()
    {
        float timeoutTime = Time.realtimeSinceStartup + 10f;
        // realtimeSinceStartup ignores timeScale. The loop ends early once a status event moves
        // the state off RequestedConnection; for example, a Connecting event at 3 s ends it with
        // time left, so the error below is skipped.
        while (Connecting == ConnectState.RequestedConnection && Time.realtimeSinceStartup < timeoutTime)
        {
            yield return null;
        }

        if (Time.realtimeSinceStartup >= timeoutTime)
        {
            NetworkManager.Instance.Shutdown();
            ShitUI.Instance.ShowError("Did not receive timely response from master server, refreshing server list...  If this warning persists, try directly connecting by IP if you are on LAN or a VPN.");
            ShitUI.Instance.SetCurrentMode(ShitUI.Instance.JoinServer);
        }
    }

    private void OnMasterServerConnectPressed(ServerListItem item)
    {
        NetworkManager.Instance.ServerName = item.Data.Name;

        // Set before the timeout starts, because the coroutine keeps waiting only while the state
        // is RequestedConnection.
        Connecting = ConnectState.RequestedConnection;
        ShitUI.Instance.ShowConnectingOverlay();
        StartCoroutine(_timeoutCoroutine());
    }

    public override void OnOpened()
    {
        Connecting = ConnectState.None;
        NetworkManager.Instance.OnLocalConnectionStatusChanged += OnConnected;

        if (NetworkManager.Instance.Peer != null)
        {
            NetworkManager.Instance.Shutdown();
        }

        NetworkManager.Instance.InitializeClient();

        Refresh();
    }

    public override void OnClosed()
    {
        ShitUI.Instance.HideConnectingOverlay();

        ClearButtons();

        if (NetworkManager.Instance)
        {
            NetworkManager.Instance.OnLocalConnectionStatusChanged -= OnConnected;

            if (RefreshCoroutine != null)
            {
                NetworkManager.Instance.StopCoroutine(RefreshCoroutine);
            }
        }
    }

    public void ClearButtons()
    {
        foreach (var button in ServerButtons)
        {
            GameObject.Destroy(button);
        }

        ServerButtons.Clear();
    }

    public void Refresh()
    {
        ClearButtons();

        if (LoadingUI)
        {
            LoadingUI.SetActive(true);
        }

        // StopCoroutine is called on NetworkManager.Instance, and Unity stops a coroutine only
        // through the behaviour that started it, so this must match where GetServerList runs its
        // coroutine.
        if (RefreshCoroutine != null)
        {
            NetworkManager.Instance.StopCoroutine(RefreshCoroutine);
        }

        RefreshCoroutine = MasterServer.GetServerList((list) =>
        {
            foreach (var server in list)
            {
                // Each button is tracked so that ClearButtons can destroy it on the next refresh
                // or on close.
                GameObject serverButton = GameObject.Instantiate(BaseServerUI, ServerListRoot);
                ServerButtons.Add(serverButton);

                var item = serverButton.GetComponentNoAlloc<ServerListItem>();

                item.Data = server;
                item.OnConnectPressed += OnMasterServerConnectPressed;
            }

            if (LoadingUI)
            {
                LoadingUI.gameObject.SetActive(false);
            }

            // Cleared on completion so that a later Refresh or OnClosed does not try to stop a
            // finished coroutine.
            RefreshCoroutine = null;
        });
    }
}
