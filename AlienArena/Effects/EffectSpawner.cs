using System;
using UnityEngine;

using Random = System.Random;

using Networking;

/// <summary>
/// Handles networked and local spawning of effects
/// </summary>
public static class EffectSpawner
{
    /// <summary>
    /// RPC to call after sucees
    /// </summary>
    private const string SpawnParticleRPCName = "____sRPCSpawnParticle";

    #region network

    /// <summary>
    /// Spawns a particle effect locally, then calls out to all connected people to spawn in their version
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="rot"></param>
    /// <param name="scale"></param>
    public static void SpawnParticleNetworked(string path, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        spawnParticleRPC(path, pos, rot, scale);

        NetworkManager.Instance.BroadcastStaticRPC(SpawnParticleRPCName, path, pos, rot, scale);
    }

    /// <summary>
    /// Networks a particle using the identity rotation and one scale
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    public static void SpawnParticleNetworked(string path, Vector3 pos)
    {
        SpawnParticleNetworked(path, pos, Quaternion.identity, Vector3.one);
    }

    /// <summary>
    /// Networks a particle using the input rotation and a default scale of one
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="rot"></param>
    public static void SpawnParticleNetworked(string path, Vector3 pos, Quaternion rot)
    {
        SpawnParticleNetworked(path, pos, rot, Vector3.one);
    }

    /// <summary>
    /// Networks a particle where the input vector is the direction of the spawned particle and a default scale of one
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="forward"></param>
    public static void SpawnParticleNetworked(string path, Vector3 pos, Vector3 forward)
    {
        SpawnParticleNetworked(path, pos, forward.sqrMagnitude < float.Epsilon ? Quaternion.identity : Quaternion.LookRotation(forward), Vector3.one);
    }

    /// <summary>
    /// Spawns a particle where the input vector is the direction and uses the input scale
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="forward"></param>
    /// <param name="scale"></param>
    public static void SpawnParticleNetworked(string path, Vector3 pos, Vector3 forward, Vector3 scale)
    {
        SpawnParticleNetworked(path, pos, Quaternion.LookRotation(forward), scale);
    }

    #endregion

    #region local

    /// <summary>
    /// Spawns a particle effect on the users machine only
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="rot"></param>
    /// <param name="scale"></param>
    public static void SpawnParticleLocal(string path, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        spawnParticleRPC(path, pos, rot, scale);
    }

    #endregion

    /// <summary>
    /// RPC that actually spawns the particle
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pos"></param>
    /// <param name="rot"></param>
    /// <param name="scale"></param>
    [StaticRPC(SpawnParticleRPCName)]
    private static void spawnParticleRPC(string path, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogError("Received particle spawn with no path");
            return;
        }

        GameObject prefab = Resources.Load<GameObject>(path);
        if (prefab == null)
        {
            Debug.LogError("Received particle spawn for unknown resource " + path);
            return;
        }

        GameObject go = GameObject.Instantiate(prefab, pos, rot);
        Transform trans = go.transform;
        trans.position = pos;
        trans.rotation = rot;
        trans.localScale = scale;

        bool found = false;
        float totalTime = 0;
        foreach (ParticleSystem sys in go.GetComponentsInChildren<ParticleSystem>())
        {
            var main = sys.main;
            main.loop = false;
            switch (main.startLifetime.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    totalTime = Mathf.Max(totalTime, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
                    found = true;
                    break;

                case ParticleSystemCurveMode.Curve:

                    break;
            }
        }

        totalTime = found ? totalTime : 5.0f;

        GameObject.Destroy(go, totalTime);
    }
}
