/*
 * Gives level-relative times taken from the hidden timing component. A connected client that has
 * finished setup reads the server's level time, converted through its connection, and every other
 * case reads local time.
 */
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.SceneManagement;
using Networking;
using Networking._TimingInternal;

namespace Networking
{
  public static class NetworkTime
  {
    public static double localTimeSinceLevelLoadD
    {
      get
      {
        // Frame start time minus level load time, so 100.0 and 40.0 give 60.0.
        return NetworkTimeControllerComponent._frameStartTime - NetworkTimeControllerComponent._levelLoadTime;
      }
    }

    public static float localTimeSinceLevelLoad
    {
      get
      {
        return (float)localTimeSinceLevelLoadD;
      }
    }

    public static float timeSinceLevelLoad
    {
      get
      {
        if (NetworkManager.Instance.IsServer // obviously
          || NetworkManager.Instance.Peer == null // not connected, levels match
          || !NetworkManager.Instance.PhysicsInit) // not ready to sync yet
        {
          return localTimeSinceLevelLoad;
        }
        else
        {
          return GetRemoteTimeSinceLevelLoad(((Lidgren.Network.NetClient)NetworkManager.Instance.Peer).ServerConnection);
        }
      }
    }

    public static double GetRemoteTimeSinceLevelLoadD(Lidgren.Network.NetConnection connection)
    {
      if (connection != null)
      {
        // Converts the server's level load time to the local clock before subtracting it. A null
        // connection falls back to local time.
        double lt = connection.GetLocalTime(NetworkTimeControllerComponent._remoteLevelLoadTime);
        return NetworkTimeControllerComponent._frameStartTime - lt;
      }
      else
      {
        return localTimeSinceLevelLoadD;
      }
    }

    public static float GetRemoteTimeSinceLevelLoad(Lidgren.Network.NetConnection connection)
    {
      return (float)(GetRemoteTimeSinceLevelLoadD(connection));
    }

    [RuntimeInitializeOnLoadMethod]
    static void SetupTimeManager()
    {
      var go = new GameObject("Timing Manager");
      go.AddComponent<NetworkTimeControllerComponent>();
      MonoBehaviour.DontDestroyOnLoad(go);
      go.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable | HideFlags.DontSave;
    }
  }
}
