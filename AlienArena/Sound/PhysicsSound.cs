/*
 * Plays impact sounds and particle effects when two objects that both carry PhysicsSound collide.
 * Each pair is handled once, by the side with the lower instance ID, and networked objects not
 * owned locally skip it. The material pair is ordered so lookups work in either direction. The
 * clip, volume and effect are chosen from the impulse's squared magnitude and the combined
 * rigidbody mass. A cooldown per partner and per clip, half the clip's length, limits repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Networking;
using UnityEngine;
using UnityEngine.Audio;

public class PhysicsSound : MonoBehaviour
{
	public enum MaterialType
	{
		Character,
		Rock,
		Weapon
	}

	private bool _checkedForNetID;
	private NetworkId _netid;
	public NetworkId NetID
	{
		get
		{
			// The lookup runs once, so a missing NetworkId is also cached. The parent is checked
			// when the object itself has none.
			if (!_checkedForNetID)
			{
				_checkedForNetID = true;
				_netid = GetComponent<NetworkId>();

				if (!_netid && transform.parent)
				{
					_netid = transform.parent.GetComponent<NetworkId>();
				}
			}

			return _netid;
		}
	}

	/// <summary>
	/// Keyed by the other object's instance ID, then by clip, holding the earliest time that clip
	/// may play again for that partner.
	/// </summary>
	Dictionary<int, Dictionary<AudioClip, float>> _nextTimes = new Dictionary<int, Dictionary<AudioClip, float>>();
	public MaterialType Material;

	public static string GetMaterialIntersectionParticleEffect(MaterialType one, MaterialType two, float totalMass, float impulseSqrMagnitude)
	{
		// Ordering the pair means (Rock, Character) and (Character, Rock) reach the same case.
		MaterialType min = (MaterialType)Mathf.Min((int)one, (int)two);
		MaterialType max = (MaterialType)Mathf.Max((int)one, (int)two);
		
		string ret = null;
		
		switch (min)
		{
			case MaterialType.Character:
				switch (max)
				{
					case MaterialType.Character:
						break;
					case MaterialType.Rock:
						break;
					case MaterialType.Weapon:
						break;
				}
				break;
			case MaterialType.Rock:
				float actualMass = (impulseSqrMagnitude / 10 * totalMass / 2000);
				
				switch (max)
				{
					case MaterialType.Rock:
						// A squared-magnitude threshold of 0.0625 corresponds to an impulse
						// magnitude of 0.25.
						if (impulseSqrMagnitude > 0.0625f)
						{
							return "Effects/ParticleSystems/Collisions/PS_RockCollision";
						}
						break;
					case MaterialType.Weapon:
							
						break;
				}
				break;
			case MaterialType.Weapon:
				switch (max)
				{
					case MaterialType.Weapon:
						
						break;
				}
				break;
		}

		return ret;
	}

	public static AudioClip GetMaterialIntersectionSound(MaterialType one, MaterialType two, float totalMass, float impulseSqrMagnitude, ref float volume)
	{
		MaterialType min = (MaterialType)Mathf.Min((int)one, (int)two);
		MaterialType max = (MaterialType)Mathf.Max((int)one, (int)two);
		
		string ret = null;
		
		switch (min)
		{
			case MaterialType.Character:
				switch (max)
				{
					case MaterialType.Character:
						break;
					case MaterialType.Rock:
						// For example, an impulse with squared magnitude 125 gives sqrt(25) = 5,
						// then 5 / 5 = volume 1. The volume is clamped to 0–2.
						volume = Mathf.Clamp(Mathf.Sqrt(impulseSqrMagnitude / 5f) / 5.0f, 0f, 2f);
						return SoundManager.LoadSound("Sounds/Impacts/Human/Hit01");
					case MaterialType.Weapon:
						
						break;
				}
				break;
			case MaterialType.Rock:
				// This mixes impulse and mass to pick a clip tier. For example, squared impulse 20
				// and mass 50 give 2 × 50 / 2000 = 0.05. That is under 0.2, so the light clip
				// plays with volume sqrt(20) ≈ 4.47, clamped to 2.
				float actualMass = (impulseSqrMagnitude / 10 * totalMass / 2000);

				switch (max)
				{
					case MaterialType.Rock:
						if (actualMass < 0.2f)
						{
							volume = Mathf.Clamp(Mathf.Sqrt(impulseSqrMagnitude), 0.05f, 2f);
							return SoundManager.LoadSound("Sounds/Impacts/Rocks/RockOnRock/RockOnRockL");
						}
						else if (actualMass < 0.5f)
						{
							volume = Mathf.Clamp(Mathf.Sqrt(impulseSqrMagnitude / 2), 0.05f, 2f);
							return SoundManager.LoadSound("Sounds/Impacts/Rocks/RockOnRock/RockOnRockMH");
						}
						else
						{
							volume = Mathf.Clamp(Mathf.Sqrt(impulseSqrMagnitude / 5f) / 5.0f, 0f, 2f);
							return SoundManager.LoadSound("Sounds/Impacts/Rocks/RockOnRock/RockOnRockVH");
						}
					case MaterialType.Weapon:
						
						break;
				}
				break;
			case MaterialType.Weapon:
				switch (max)
				{
					case MaterialType.Weapon:
						
						break;
				}
				break;
		}

		// Cases that do not return early leave ret null, so they produce no clip.
		return ret != null ? SoundManager.LoadSound(ret) : null;
	}

	private float GetNextSoundTime(AudioClip clip, int otherInstance)
	{
		if (!_nextTimes.ContainsKey(otherInstance))
		{
			_nextTimes[otherInstance] = new Dictionary<AudioClip, float>();
		}
		if (!_nextTimes[otherInstance].ContainsKey(clip))
		{
			_nextTimes[otherInstance][clip] = 0f;
		}

		return _nextTimes[otherInstance][clip];
	}

	private bool CanSoundPlay(AudioClip clip, int otherInstance)
	{
		// An unseen clip has next time 0, so it plays at once. After playing, it is blocked for
		// half its length, for example 0.6 s for a 1.2 s clip.
		if (GetNextSoundTime(clip, otherInstance) < Time.timeSinceLevelLoad)
		{
			_nextTimes[otherInstance][clip] = Time.timeSinceLevelLoad + (clip.length / 2);
			return true;
		}
		return false;
	}

	Rigidbody _rig;

	public Rigidbody Rig
	{
		get
		{
			if (!_rig)
			{
				// Searches this object and its children, then the parent. A missing Rigidbody is
				// not cached, so the search repeats on each access.
				_rig = GetComponentInChildren<Rigidbody>();

				if (!_rig && transform.parent)
				{
					_rig = transform.parent.GetComponent<Rigidbody>();
				}
			}
			return _rig;
		}
	}
	
	void OnCollisionEnter(Collision collision)
    {
		// An object with no NetworkId is treated as local and always handles its collisions.
		if (NetID && !NetID.Owned)
		{
			return;
		}

		Vector3 impulseForce = collision.impulse;

		PhysicsSound otherSound = collision.collider.GetComponentNoAlloc<PhysicsSound>();

		// Only the lower instance ID proceeds, so a pair makes one sound instead of two. Colliders
		// without PhysicsSound produce nothing.
		if (otherSound && (GetInstanceID() < otherSound.GetInstanceID()))
		{
			float volumeFloat = 1f;
			
			AudioClip sound;
			
			float totalMass = 0f;
			if (Rig)
				totalMass += Rig.mass;
			if (otherSound.Rig)
				totalMass += otherSound.Rig.mass;

			Vector3 avgPos = Vector3.zero;
			Vector3 avgNorm = Vector3.zero;
			for (int i = 0; i < collision.contacts.Length; i++)
			{
				avgPos += collision.contacts[i].point;
				avgNorm += collision.contacts[i].normal;
			}
			avgPos /= collision.contacts.Length;

			// The lookup may overwrite volumeFloat, which otherwise stays at 1.
			if (sound = GetMaterialIntersectionSound(Material, otherSound.Material, totalMass, impulseForce.sqrMagnitude, ref volumeFloat))
			{
				if (sound && CanSoundPlay(sound, otherSound.GetInstanceID()))
				{
					var source = SoundManager.PlaySpatialSound(avgPos, sound, null, SoundManager.GetMixerGroup("Master/Physics/Rocks"),  0.95f, volumeFloat, UnityEngine.Random.Range(0.8f, 1.2f), true);
				}
			}
			
			string particle = GetMaterialIntersectionParticleEffect(Material, otherSound.Material, totalMass, impulseForce.sqrMagnitude);

			if (particle != null)
			{
				// The effect is spawned through the networked spawner and oriented along the
				// summed contact normals.
				EffectSpawner.SpawnParticleNetworked(particle, avgPos, avgNorm.normalized);
			}

		}
    }
}
