using UnityEngine;
using TMPro;
using Networking;

public class ServerListItem : MonoBehaviour
{
    Networking.MasterServer.ActiveServerToSend _data;
    public Networking.MasterServer.ActiveServerToSend Data
    {
        get
        {
            return _data;
        }
        set
        {
            // Setting Data always marks the entry as a master-server one. A direct server needs
            // IsMasterServer set false after Data.
            _data = value;
            Text.text = Data.Name;
            IsMasterServer = true;
        }
    }

    public TextMeshProUGUI Text;
    public event System.Action<ServerListItem> OnConnectPressed;
    public bool IsMasterServer
    {
        get;
        internal set;
    }

    //if the button for this server listing is pressed, call this to connect
	public void Connect()
	{
        //Close any NetworkedManager instance so the new one can start. Now.
        if(NetworkManager.Instance.Peer != null && !NetworkManager.Instance.IsClient)
        {
            // A running peer that isn't a client is shut down before the new connection starts.
            NetworkManager.Instance.Shutdown();
        }
        if (IsMasterServer)
            MasterServer.RequestConnect(Data.Address, Data.Port);
        else
        {
            NetworkManager.Instance.InitializeClient();
            NetworkManager.Instance.ConnectToServer(Data.Address, Data.Port, null);
        }

        // Raised after the connect request, whichever path was taken.
        if (OnConnectPressed != null)
            OnConnectPressed(this);
	}
}
