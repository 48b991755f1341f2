/*
 * Places plant prefabs on rocks in passes. Each pass walks the rock list and picks rocks by
 * chance. On each picked rock it spawns prefabs at randomly chosen ValidPlantsToSpawn anchors,
 * through NetworkManager when one exists. Picked rocks are removed from the caller's list, and
 * passes repeat until the minimum is met or the maximum is reached. When both rock and plant carry
 * a NetworkId, peers get an RPC that reparents the plant under the rock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Networking;

public class PlantSpawner : SingletonBehaviour<PlantSpawner>
{
    /// <summary>
    /// RPC to call after success
    /// </summary>
    private const string SetPlantRockParentRPC = "____SetPlantRockParent";

    #region public

    /// <summary>
    /// MinSpawn and MaxSpawn are compared with numPlants in SpawnPlants, which counts rocks given
    /// plants, not individual prefabs.
    /// </summary>
    [Tooltip("Minimum number of health spawners")]
    public int MinSpawn;
    [Tooltip("Likelihood of spawning on a given rock")]
    public float SpawnRate = 0.1f;
    [Tooltip("Maximum number of health spawners, less than 0 = no maximum")]
    public int MaxSpawn = -1;

    /// <summary>
    /// Bounds for how many anchors get a plant on one rock; SpawnPlants also caps the upper bound
    /// at the number of anchors the rock has.
    /// </summary>
    public int MaxSpawnPerRock = 2;
    public int MinSpawnPerRock = 1;

    #endregion


    public void SpawnPlants(List<GameObject> rocks)
    {
        int numPlants = 0;

        // The minimum is capped by the rock count at the start, e.g. MinSpawn 5 with 3 rocks gives
        // 3.
        float minPlants = Mathf.Min(MinSpawn, rocks.Count);

        // A zero or negative rate returns before any pass, which also keeps 1/SpawnRate below
        // finite.
        if (SpawnRate <= 0)
        {
            return;
        }

        do
        {
            List<GameObject> usedRocks = new List<GameObject>();
            int miss = 0;

            foreach (GameObject rock in rocks)
            {
                // A negative MaxSpawn disables this cap.
                if (numPlants >= MaxSpawn && MaxSpawn >= 0)
                {
                    break;
                }

                // Pity rule: after enough consecutive misses a rock is chosen anyway. With
                // SpawnRate 0.1 the threshold is 1/0.1 = 10, so after ten misses the next rock is
                // forced.
                if (UnityEngine.Random.Range(0.0f, 1.0f) < SpawnRate || miss >= (1.0f / SpawnRate))
                {
                    ValidPlantsToSpawn[] objectsOnRock = rock.GetComponentsInChildren<ValidPlantsToSpawn>();

                    numPlants++;
                    miss = 0;

                    // Integer Range excludes its max, hence the +1: MinSpawnPerRock 1,
                    // MaxSpawnPerRock 2 and 5 anchors give Range(1, 3), so 1 or 2.
                    int num = UnityEngine.Random.Range(MinSpawnPerRock, Mathf.Min(MaxSpawnPerRock, objectsOnRock.Length) + 1);

                    // Keeps anchors already used on this rock so each gets at most one plant; the
                    // retry loop draws until an unused index comes up.
                    HashSet<int> used_indices = new HashSet<int>();

                    for (int i = 0; i < num; i++)
                    {
                        // A rock with no anchors still counts toward numPlants but gets no prefab.
                        if (objectsOnRock.Length == 0) break;
                        int rand = UnityEngine.Random.Range(0, objectsOnRock.Length);
                        while (used_indices.Contains(rand))
                            rand = UnityEngine.Random.Range(0, objectsOnRock.Length);
                        used_indices.Add(rand);

                        ValidPlantsToSpawn valid = objectsOnRock[rand];

                        string plantToSpawn = valid.ValidPlants[UnityEngine.Random.Range(0, valid.ValidPlants.Count)];

                        GameObject plant = null;
                        // With a NetworkManager the object is spawned through it. Otherwise the
                        // prefab is loaded from Resources under the anchor and its NetworkId is
                        // removed, so it stays local.
                        if (NetworkManager.Instance != null)
                            plant = NetworkManager.Instance.SpawnObject(plantToSpawn, valid.transform.position, valid.transform.rotation, rock.transform.localScale);
                        else
                        {
                            plant = GameObject.Instantiate(Resources.Load<GameObject>(plantToSpawn), valid.transform);
                            GameObject.Destroy(plant.GetComponent<NetworkId>());
                        }

                        // Both branches end parented to the anchor, so the plant follows the rock
                        // on this machine.
                        plant.transform.SetParent(valid.transform);

                        // Peers are told by id to parent the plant under the rock itself, only
                        // when both carry a NetworkId and a peer exists.
                        if (rock.GetComponent<NetworkId>())
                        {
                            if (plant.GetComponent<NetworkId>())
                            {
                                if(NetworkManager.Instance != null && NetworkManager.Instance.Peer != null)
                                {
                                    NetworkManager.Instance.BroadcastStaticRPC(SetPlantRockParentRPC, plant.GetComponent<NetworkId>(), rock.GetComponent<NetworkId>());
                                }
                            }
                        }
                    }
                    usedRocks.Add(rock);
                }
                else
                {
                    miss++;
                }
            }
            // Rocks that got plants leave the caller's list, so later passes only try the rest.
            rocks.RemoveAll(x => usedRocks.Contains(x));
        }
        while (numPlants < minPlants && (numPlants < MaxSpawn || MaxSpawn < 0));
    }

    /// <summary>
    /// Gets a random spawn location on the given rock
    /// </summary>
    /// <param name="rock"></param>
    /// <returns></returns>
    private RaycastHit getSpawnLocation(GameObject rock)
    {
        // Casts rays from random points 100 units out toward the rock's position until one hits
        // the first child collider, and returns that hit.
        Collider col = rock.GetComponentInChildren<Collider>();

        RaycastHit hitInfo;
        Ray r;
        do
        {
            Vector3 forward = UnityEngine.Random.onUnitSphere;
            r = new Ray(rock.transform.position + forward * 100.0f, -forward);
        }
        while (!col.Raycast(r, out hitInfo, 200.0f));

        return hitInfo;
    }

    /// <summary>
    /// Picks a random candidate transform, casts along its negative up axis onto the rock's
    /// collider, and removes that candidate so it is not picked again.
    /// </summary>
    private RaycastHit getSpawnLocation(GameObject rock, List<Transform> possibleLocations)
    {
        Collider col = rock.GetComponentInChildren<Collider>();

        int index = UnityEngine.Random.Range(0, possibleLocations.Count);
        Transform trans = possibleLocations[index];

        RaycastHit hitInfo;
        Ray r = new Ray(trans.position, -trans.up);

        col.Raycast(r, out hitInfo, 200.0f);

        possibleLocations.RemoveAt(index);

        return hitInfo;
    }

    /// <summary>
    /// Runs on peers: it looks up both objects by id and reparents the plant under the rock; an
    /// unknown id logs an error and changes nothing.
    /// </summary>
    [StaticRPC(SetPlantRockParentRPC)]
    private static void SetPlantRockParent(int plantId, int rockId)
    {
        NetworkId rock = NetworkId.GetObjectByID((NetIdType)rockId);
        NetworkId plant = NetworkId.GetObjectByID((NetIdType)plantId);

        if (!rock || !plant)
        {
            Debug.LogError("Received plant parent for invalid id " + plantId + " / " + rockId);
            return;
        }

        plant.transform.SetParent(rock.transform);
    }
}
