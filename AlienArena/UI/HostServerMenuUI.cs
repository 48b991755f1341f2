/*
 * Host-game menu: it pre-fills the server name field from PlayerPrefs. On Host it saves the
 * entered name and starts the server, then either opens the connected menu or reports the failure
 * and resets to the title screen.
 */
using Networking;
using TMPro;
using UnityEngine;

public class HostServerMenuUI : BaseShitUI
{
    public TMP_InputField ServerNameInputField;

    public string SavedServerName
    {
        get => PlayerPrefs.GetString("host_name", "Arena Server");
        set
        {
            PlayerPrefs.SetString("host_name", value);
            PlayerPrefs.Save();
        }
    }

    public string ServerName => ServerNameInputField.text;

    public void Host()
    {
        // An empty name is rejected before anything is saved or started.
        if (!string.IsNullOrEmpty(ServerName))
        {
            SavedServerName = ServerName;
            NetworkManager.Instance.ServerName = ServerName;
            NetworkManager.Instance.StartServer();

            if (NetworkManager.Instance.IsServer && NetworkManager.Instance.Peer != null)
            {
                ShitUI.Instance.PushMode(ShitUI.Instance.ConnectedMenu);
            } else
            {
                ShitUI.Instance.ShowError("Failed to start server, returning to title screen");
                ShitUI.Instance.GoToBeginning();
            }
        } else
        {
            ShitUI.Instance.ShowError("Must enter a server name!");
        }
    }

    public override void OnOpened()
    {
        // Any running session is shut down on opening, so StartServer begins from a stopped
        // network manager.
        NetworkManager.Instance.Shutdown();

        ServerNameInputField.text = SavedServerName;
    }
}
