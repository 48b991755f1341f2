/*
 * Networked shard that explodes about one second after it is created: the owner checks the synced
 * Timer each frame and calls Detonate, which broadcasts an explosion effect, plays a networked
 * sound, damages each Health found within two units and destroys the shard. SetParentAndDamage
 * lets a remote call attach the shard to an object found by network ID and set its damage. The
 * crack sound on creation plays through an AudioSource that is created on first use.
 */
using Networking;
using System.Collections.Generic;
using UnityEngine;

public class Shard : NetworkedComponent
{
    public const string SetParentAndDamageRPC = "SetParentAndDamage";
    public SyncVar<float> Timer;
    public float Damage;

    protected override void InitializeSyncVars()
    {
        base.InitializeSyncVars();
        // The deadline is fixed once, one second after sync vars are created, and being reliable
        // lets every copy agree on it; only the owner acts on it in Update.
        Timer = CreateReliableSyncVar(NetworkTime.timeSinceLevelLoad + 1f);
    }

    protected override void Start()
    {
        base.Start();
        Debug.Log("Shard Created");

        EmitSound("Sounds/Impacts/Weapons/ice_crack");
    }

    private void Update()
    {
        // Only the owner detonates by timer, so damage is dealt once rather than once per copy.
        if(NetID.Owned && NetworkTime.timeSinceLevelLoad >= Timer)
        {
            Detonate();
        }
    }

    private const string ShardDetonateSound = "____shardDetonateSound";

    [StaticRPC(ShardDetonateSound)]
    static void shardDetonateSound(Vector3 pos)
    {
        var soundObject = new GameObject("_shardDetonateSound");
        soundObject.transform.position = pos;
        // spawn particle system for shard explosion
        var effect = Instantiate(Resources.Load<GameObject>("Effects/ParticleSystems/Weapons/PS_SniperExplosion"));
        effect.transform.position = soundObject.transform.position;
        Destroy(effect, 3.0f);
        Destroy(soundObject, 5.0f);
    }

    private void Detonate()
    {
        if (NetworkManager.Instance)
        {
            NetworkManager.Instance.BroadcastStaticRPC(ShardDetonateSound, transform.position);
            // The broadcast is followed by a direct call so the effect also shows on this
            // instance.
            shardDetonateSound(transform.position);
        }

        SoundManager.PlaySpatialSound(transform.position, "Sounds/Weapons/Sniper/shardexplode01", group: SoundManager.GetMixerGroup("Master/WeaponSounds"), networked: true);

        Debug.Log("Detonated");

        if (NetID.Owned)
        {
            // Several colliders can share one GameObject; the list keeps that object from taking
            // damage twice in one blast.
            var hitObjects = new List<GameObject>();
            foreach(var coll in Physics.OverlapSphere(transform.position, 2f))
            {
                // get health
                Health health;
                if((health = coll.GetComponentInChildren<Health>()) && !hitObjects.Contains(coll.gameObject))
                {
                    health.TakeDamage(Damage);
                    EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Collisions/PS_OnHit", transform.position, transform.forward);
                    hitObjects.Add(coll.gameObject);
                }
            }
        }

        // Every copy destroys itself here, but only the owner dealt damage above.
        Destroy(gameObject);
    }

    [ObjectRPC(SetParentAndDamageRPC)]
    void SetParentAndDamage(int id, Vector3 pos, float damage)
    {
        var otherID = NetworkId.GetObjectByID((NetIdType)id);
        // Reparents the shard to the object found by ID so that pos is read in that object's local
        // space.
        transform.parent = otherID.transform;
        transform.localPosition = pos;
        Damage = damage;
    }

    private AudioSource _source;
    /// <summary>
    /// Created on first use when the object has none, set to spatialise with a mostly 3D blend of
    /// 0.8.
    /// </summary>
    public AudioSource Source
    {
        get
        {
            if (!_source)
            {
                _source = GetComponent<AudioSource>();
                if (!_source)
                {
                    _source = gameObject.AddComponent<AudioSource>();
                    _source.spatialize = true;
                    _source.spatialBlend = 0.8f;
                }
            }
            return _source;
        }
    }

    void EmitSound(string sound)
    {
        Source.PlayOneShot(SoundManager.LoadSound(sound));
    }
}
