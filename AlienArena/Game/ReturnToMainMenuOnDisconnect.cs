/*
 * Returns to the main-menu scene when a network connection drops. While enabled, it listens to
 * NetworkManager's client and local connection-status events. Either event reporting Disconnected
 * destroys the NetworkController and then loads the scene named in SceneList.
 */
using Lidgren.Network;
using Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ReturnToMainMenuOnDisconnect : MonoBehaviour
{
	/// <summary>
	/// Reads and writes the shared SceneList value, so setting it here changes the target for every
	/// user of SceneList.
	/// </summary>
	public static string MainMenuScene
	{
		get
		{
			return SceneList.MainMenuScene;
		}

		set
		{
			SceneList.MainMenuScene = value;
		}
	}

	void ToMenu()
	{
		NetworkController.Destroy();
		SceneManager.LoadScene(MainMenuScene);
	}
	
	void OnClientStatusChanged(NetConnection conn)
	{
		if (conn.Status == NetConnectionStatus.Disconnected)
		{
			ToMenu();
		}
	}
	
	void LocalStatusChanged(NetConnectionStatus status)
	{
		if (status == NetConnectionStatus.Disconnected)
		{
			ToMenu();
		}
	}
	
	void OnEnable()
	{
		NetworkManager.Instance.OnClientConnectionStatusChanged += OnClientStatusChanged;
		NetworkManager.Instance.OnLocalConnectionStatusChanged += LocalStatusChanged;
	}

	void OnDisable()
	{
		// Guarded because the manager may already be gone during teardown. OnEnable has no such
		// check and needs NetworkManager.Instance to exist.
		if (NetworkManager.Instance)
		{
			NetworkManager.Instance.OnClientConnectionStatusChanged -= OnClientStatusChanged;
			NetworkManager.Instance.OnLocalConnectionStatusChanged -= LocalStatusChanged;
		}
	}

}
