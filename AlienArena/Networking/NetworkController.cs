/*
 * Keeps a single NetworkController across scene loads: Create adopts one already in the scene, or
 * instantiates the Resources prefab with DontDestroyOnLoad, and stores it in Instance.
 */
using Lidgren.Network;
using Networking;
using UnityEngine;

/// <summary>
/// Instantiables this gameobject
/// </summary>
public class NetworkController : MonoBehaviour
{
    public const string NetworkControllerPrefab = "Networking/NetworkController";

    public static NetworkController Instance { get; internal set; }
    public static bool Create()
    {
        if (Instance == null)
        {
            Instance = FindObjectOfType<NetworkController>();

            // Adopting an existing scene instance returns false; only a freshly spawned prefab
            // returns true.
            if (Instance != null) return false;

            GameObject obj = Instantiate(Resources.Load<GameObject>(NetworkControllerPrefab));
            DontDestroyOnLoad(obj);

            Instance = obj.GetComponent<NetworkController>();

            Debug.Log("Created " + obj, obj);

            return true;
        }
        return false;
    }

    public static void Destroy()
    {
        if (Instance)
        {
            Destroy(Instance.gameObject);
        }
    }

}
