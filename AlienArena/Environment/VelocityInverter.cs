/*
 * Keeps a rigidbody, or the local player's headset, inside a sphere around Center by reflecting
 * and pulling back its velocity on each physics tick. OnEnable hooks OnTick to PhysicsController's
 * tick event, waiting in a coroutine if the controller doesn't exist yet, and OnDisable unhooks
 * it. While outside the sphere, grapple forces are switched off and a throttled bounce sound and
 * particle effect play; coming back inside switches them on again. With WaitToEnable set, nothing
 * is pushed until the tracked point first gets inside, which also fires DoOnEnabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Networking;
using UnityEngine;
using UnityEngine.PostProcessing;
using Valve_VR_Samples;
using VRTK;
using Weapons;
using Random = UnityEngine.Random;

public class VelocityInverter : MonoBehaviour
{
	public bool IgnoreSounds;
	public event Action DoOnEnabled;
	[Tooltip("If true, doesn't start working until you enter the allowed area.")]
	public bool WaitToEnable = false;
	private bool _Enabled = true;
	public bool IsEnabled {get { return _Enabled; }}
	
	[Tooltip("If true, looks one tick ahead using current velocity.")]
	public bool LookAhead = true;
	[Tooltip("Center of volume outside of which velocity will invert to keep the player inside.")]
	public Vector3 Center = Vector3.zero;
	[Tooltip("Width of volume outside of which velocity will invert to keep the player inside. Diameter in the case of a sphere.")]
	public float Width = 2;

	[Tooltip("Proportion of normal velocity lost on exiting the defined volume. Setting to 1 is not recommended.")]
    [Range(0.0f, 1.0f)]
	public float EnergyLoss;
	
	public Rigidbody _Rigidbody;
	private float nextSoundPlay;
	private bool _Player;
	private Transform _Head;

	public enum InversionMode
	{
		Sphere, None
	}

	public InversionMode Mode;

	/// <summary>
	/// Polls once per frame until PhysicsController exists, for components enabled before it.
	/// </summary>
	private IEnumerator RegisterPhysicsWhenExist()
	{
		while (PhysicsController.Instance == null)
		{
			yield return null;
		}
		PhysicsController.Instance.OnPhysicsTick += OnTick;
	}
	
	private void OnEnable()
	{
		if (WaitToEnable)
		{
			_Enabled = false;
		}
		if(PhysicsController.Instance != null)
			PhysicsController.Instance.OnPhysicsTick += OnTick;
		else
		{
			StartCoroutine(RegisterPhysicsWhenExist());
		}
	}

	private void OnDisable()
	{
		if (PhysicsController.Instance != null)
		{
			PhysicsController.Instance.OnPhysicsTick -= OnTick;
		}
	}
	
	/// <summary>
	/// Does nothing until a local character renderer exists. The rigidbody is resolved once: this
	/// object's own, else the player's body rigidbody, in which case the headset position is
	/// tracked instead of the body.
	/// </summary>
	private void OnTick()
	{
		if (GameRules.Instance.LocalCharacterRenderer == null)
			return;
		
	    if (_Rigidbody == null)
		{
			_Rigidbody = GetComponent<Rigidbody>();
			if (_Rigidbody == null)
			{
				_Player = true;
				_Rigidbody = VRTK_BodyPhysics.bodyRigidbody;
				_Head = VRTK_DeviceFinder.HeadsetTransform();
			}

			if (_Rigidbody == null)
			    return;
		}


		switch (Mode)
		{
			case InversionMode.Sphere:
				var pos = _Player && _Head ? _Head.position : _Rigidbody.transform.position;
				// With LookAhead the test uses where the point will be after one timestep, so the
				// bounce starts before it crosses the boundary.
				Vector3 delta = LookAhead ? (pos + _Rigidbody.velocity * PhysicsController.Instance.Timestep) - Center : pos - Center;
				
				float mag = delta.magnitude;
				// Width is a diameter: with Width 2 the radius is 1, and a distance of 1.3 pulls
				// velocity back by 0.3 along the normal each tick.
				if (mag > Width / 2)
				{
					if (_Enabled)
					{

						if (!Grapple.DisableForces) Grapple.DisableForces = true;
						
						Vector3 normal = delta.normalized;
						// Only an outward component is reflected: with dot 4 and EnergyLoss 0.2
						// the velocity loses 7.2 along the normal, leaving 3.2 inward.
						var dot = Vector3.Dot(_Rigidbody.velocity, normal);
						//Fire once to invert velocity
						if (dot > 0)
							_Rigidbody.velocity -= (2 - EnergyLoss) * dot * normal;

						//Keep applying force until back inside
						_Rigidbody.velocity -= (mag - Width / 2) * normal;

						if (Time.timeSinceLevelLoad > nextSoundPlay)
						{
							var clip = SoundManager.LoadSound("Sounds/Impacts/Shield/ShieldBounce");
							if (this.GetComponentInParentNoAlloc<NetworkId>())
							{
								var sound = SoundManager.PlaySpatialSound(_Rigidbody.position,
																		  clip,
																		  group: SoundManager.GetMixerGroup("Master/Physics"),
																		  volume: 0.8f,
																		  pitch: Random.Range(0.8f, 1.2f),
																		  networked: true);
							}
							else
							{
								var sound = SoundManager.PlaySpatialSound(_Rigidbody.position,
																		  clip,
																		  group: SoundManager.GetMixerGroup("Master/Physics"),
																		  volume: 0.8f,
																		  pitch: Random.Range(0.8f, 1.2f),
																		  networked: false);
							}
							EffectSpawner.SpawnParticleNetworked(
							  "Effects/ParticleSystems/Collisions/PS_ArenaShieldCollision",
							  Vector3.ClampMagnitude(delta * 10, 31), _Rigidbody.velocity.normalized);
							// Limits the sound and effect to once per eighth of the clip's length.
							nextSoundPlay = Time.timeSinceLevelLoad + clip.length / 8;
						}
					}
				}
				else
				{
					if (_Enabled)
					{
						Grapple.DisableForces = false;
					}
					else
					{
						_Enabled = true;
						if (DoOnEnabled != null)
							DoOnEnabled.Invoke();
					}
				}
				break;
			case InversionMode.None:
				break;
		}

	}
}
