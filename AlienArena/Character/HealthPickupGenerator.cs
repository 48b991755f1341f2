using Networking;
using UnityEngine;

public class HealthPickupGenerator : NetworkedComponent {

    public string HealthPrefab = "Prefabs/Arena/Health Pickup";
    public float spawnHeight = 0.2f;
    public NetworkedComponent.SyncVar<float> Timer;
    public float respawnTime;
    public const string SetParentNetworkedRPC = "SetParentNetworked";
    private bool spawned;

    protected override void Start()
    {
        spawned = false;
        Timer = CreateReliableSyncVar(NetworkTime.timeSinceLevelLoad);
    }
    //Spawn the health pickup once at the start of the game if necessary, spawn more when the timer goes off
    private void Update()
    {
        if (NetID.Owned)
        {
            if (NetworkTime.timeSinceLevelLoad >= (float)Timer && !spawned)
            {
                SpawnHealthPickup();
            }
        }
    }

    //Makes the health pickup on the generator, parents it to the generator, and marks it spawned so only one spawns at a time
    private void SpawnHealthPickup()
    {
        GameObject go;
        Vector3 pos = this.transform.position + (this.transform.up * spawnHeight);
        if (NetworkManager.Instance != null)
        {
            go = NetworkManager.Instance.SpawnObject(HealthPrefab, pos, transform.rotation);
        }
        else
        {
            go = GameObject.Instantiate(Resources.Load<GameObject>(HealthPrefab), pos, transform.rotation);
        }
        go.transform.SetParent(this.transform);

        HealthPickup hp = go.GetComponent<HealthPickup>();

        NetworkId id;
        if (id = GetComponent<NetworkId>())
        {
            if (NetworkManager.Instance != null && NetworkManager.Instance.Peer != null)
            {
                hp.SendRPC(SetParentNetworkedRPC, id.ID, hp.transform.localPosition);
            }
        }

        spawned = true;
    }

    [ObjectRPC(SetParentNetworkedRPC)]
    void SetParentNetworked(int id, Vector3 pos, Vector3 up)
    {
        NetworkId pgID = NetworkId.GetObjectByID((NetIdType)id);
        transform.parent = pgID.transform;
        transform.localPosition = pos;
        transform.up = up;
    }

    //Resets the sync var timer to the respawn time from now, and get ready to respawn
    public void ResetTimer()
    {
        Timer.Value = NetworkTime.timeSinceLevelLoad + respawnTime;
        spawned = false;
    }
}
