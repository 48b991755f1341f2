using Networking;
using UnityEngine;

public class GravityGrenade : NetworkedComponent
{
	public NetworkedComponent.SyncVar<float> Timer;

	public float radius;
	public float pullStrength;

	// Scale of the implosion particle effect
	public float radiusScaleMultiplier;

	// How long the implosion lasts
	const float implosion_time = 4f;
	bool detonating = false;
	float endTime;

	private const string GravGrenadeDetonateRPC = "GravGrenadeDetonate";

	protected override void InitializeSyncVars()
	{
		base.InitializeSyncVars();
		// Absolute level time of the fuse, 2 seconds after creation, synced reliably so every peer
		// uses the same value.
		Timer = CreateReliableSyncVar<float>(NetworkTime.timeSinceLevelLoad + 2f);
	}

	protected override void Start()
	{
		base.Start();
		Debug.Log("Gravity Grenade Created");
	}

	void Update()
	{
		// Clients detonate baseLerpRate later than Timer; non-clients detonate exactly at Timer.
		if (NetworkTime.timeSinceLevelLoad >= Timer + (NetworkManager.Instance.IsClient ? TransformSyncManager.Instance.baseLerpRate : 0f))
		{
			if (!detonating)
			{
				Detonate();
			}
			else if (NetID.Owned && NetworkTime.timeSinceLevelLoad > endTime)
			{
				Destroy(gameObject);
			}
		}
	}

	void Detonate()
	{
		PhysicsController.Instance.OnPhysicsTick += PhysicsTick;

		// Play the particle system and gravity sound
		EffectSpawner.SpawnParticleLocal("Effects/ParticleSystems/Weapons/PS_GravityGrenade", transform.position, Quaternion.identity, radiusScaleMultiplier * Vector3.one);
		SoundManager.PlaySpatialSound(transform.position, "Sounds/Weapons/GravityGrenade/Explosion", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f, 1f, 1f, false);

		// Play the 'shatter' sound for the owner only, so there's 1 sound and not 2
		if (NetID.Owned)
		{
			SoundManager.PlaySpatialSound(transform.position, "Sounds/Weapons/Sniper/shardexplode01", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f);
		}

		// Keeps Update from calling Detonate again, so the tick is subscribed only once.
		detonating = true;
		endTime = NetworkTime.timeSinceLevelLoad + implosion_time;
		// Freeze the grenade in place
		Rigidbody rb = GetComponentInChildren<Rigidbody>();
		if (rb)
		{
			rb.isKinematic = true;
		}
		Collider col = GetComponentInChildren<Collider>();
		if (col)
		{
			col.enabled = false;
		}

		// Hide all the renderers on the grenade and the nade's child objects
		Renderer[] rends = GetComponentsInChildren<Renderer>();
		foreach(Renderer r in rends)
		{
			r.enabled = false;
		}
	}

	void PhysicsTick()
	{
		// Unsubscribes if the tick still fires after the object is gone.
		if (!transform)
		{
			Debug.Log("REMOVING TICK FROM GRAV GRENADE");
			PhysicsController.Instance.OnPhysicsTick -= PhysicsTick;
			return;
		}
		
		if (detonating)
		{
			// Calculate force ramp based on our current time
			float implosion_start_time = endTime - implosion_time;		// When we detonated
			float delay_prefatory_decay = implosion_start_time + 0.896f; // Delay the force until the effect has played a moment
			// Force ramps up from 0, starting 0.896s after detonation, over implosion_time. The
			// grenade is destroyed at endTime, so the ramp peaks near (4 - 0.896) / 4 ≈ 0.78 and
			// never reaches 1.
			float decayPower = Mathf.Clamp01((NetworkTime.timeSinceLevelLoad - delay_prefatory_decay) / implosion_time);
			float effectPower = decayPower * PhysicsController.Instance.Timestep;//roughly calculates how much power should be scaled across 1 physics update
			Vector3 effectPos = transform.position;
			Collider[] affectedColliders = Physics.OverlapSphere(transform.position, radius);
			foreach (Collider i in affectedColliders)
			{
				// Only hit rigidbodies that are owned by us or not networked
				NetworkId netID = i.GetComponent<NetworkId>();
				if (!netID)
				{
					netID = i.GetComponentInParent<NetworkId>();
				}
				// Bodies owned by another peer are skipped; unnetworked bodies are pulled locally
				// on every peer.
				if (netID && !netID.Owned)
				{
					continue;
				}

				Rigidbody irb;
				if (i.GetComponent<Rigidbody>())
				{
					irb = i.GetComponent<Rigidbody>();
				}
				else if (i.GetComponentInParent<Rigidbody>())
				{
					irb = i.GetComponentInParent<Rigidbody>();
				}
				else
				{
					irb = null;
				}

				if (irb && !irb.isKinematic)
				{
					Vector3 affectedRBPos = irb.transform.position;
					Vector3 rel = effectPos - affectedRBPos;
					float rel_dist = rel.magnitude;
					Vector3 dir = rel / rel_dist;
					// Quadratic falloff: full strength at the centre, 0.25 at half the radius, and
					// 0 at the edge or beyond.
					float scaled_dist = Mathf.Max(0f, 1f - (rel_dist / radius));
					scaled_dist *= scaled_dist;
					// Scaling by mass gives every body the same acceleration whatever its mass.
					irb.NetworkedAddForce(dir * pullStrength * irb.mass * effectPower * scaled_dist);
				}
			}
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		PhysicsController.Instance.OnPhysicsTick -= PhysicsTick;
	}
}
