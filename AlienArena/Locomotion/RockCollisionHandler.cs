/*
 * Before each physics tick, sweeps the player's body capsule along its velocity for one timestep
 * and, on hitting a Grappleable object, resolves the contact by hand. The body is moved to the
 * contact, then given a bounce impulse along the hit normal and a friction impulse along the
 * surface, with equal and opposite impulses sent to any hit rigidbody. A rock impact sound plays
 * and OnRockCollision is raised with the hit object. Subscription waits until both
 * PhysicsController and the body collider exist, since PreTick uses both.
 */
using System;
using System.Collections;
using Networking;
using UnityEngine;
using Valve_VR_Samples;
using VRTK;

public class RockCollisionHandler : MonoBehaviour
{
	private VRTK_BodyPhysics _BodyPhysicsInstance;
	private CapsuleCollider _BodyColliderInstance;
	public event Action<GameObject> OnRockCollision;
	
	[Tooltip("Amount of kinetic energy conserved along the normal.")]
	[Range(0.0f, 1.0f)]
	public float CollisionElasticity = 0.05f;
	[Tooltip("Amount of kinetic energy lost along the tangent.")]
	[Range(0.0f, 1.0f)]
	public float Friction = 0.5f;

	private Rigidbody _Body => VRTK_BodyPhysics.bodyRigidbody;

	private VRTK_BodyPhysics _BodyPhysics
	{
		get
		{
			if (!_BodyPhysicsInstance)
			{
				_BodyPhysicsInstance = GetComponent<VRTK_BodyPhysics>();
			}
			return _BodyPhysicsInstance;
		}
	}
	
	private CapsuleCollider _BodyCollider
	{
		get
		{
			if (!_BodyColliderInstance)
			{
				var bodyColliderContainer = _BodyPhysics.GetBodyColliderContainer();
				if (bodyColliderContainer)
					_BodyColliderInstance = bodyColliderContainer.GetComponentInChildren<CapsuleCollider>();
			}
			return _BodyColliderInstance;
		}
	}
	
	private IEnumerator WaitForPhysicsThenSubscribe()
	{
		while (!PhysicsController.Instance)
		{
			yield return null;
		}

		while (!_BodyCollider)
		{
			yield return null;
		}

		PhysicsController.Instance.PrePhysicsTick += PreTick;
	}

	private void OnEnable()
	{
		StartCoroutine(WaitForPhysicsThenSubscribe());
	}

	private void OnDisable()
	{
		if (PhysicsController.Instance)
		{
			PhysicsController.Instance.PrePhysicsTick -= PreTick;
		}
	}

	private void PreTick()
	{
		RaycastHit hit;
	    
		var bounds = _BodyCollider.bounds;

		var direction = _Body.velocity.normalized;

		// Offset of the capsule's end-sphere centres: a height of 2 and radius of 0.3 put them 0.7
		// above and below the bounds centre.
		var extraHeight = _BodyCollider.height / 2 - _BodyCollider.radius;
			
		var point1 = bounds.center - extraHeight * _BodyCollider.transform.up;
		var point2 = bounds.center + extraHeight * _BodyCollider.transform.up;
		var remainingDistance = _Body.velocity.magnitude * (PhysicsController.Instance.Timestep + float.Epsilon);
			
		if (Physics.CapsuleCast(
			point1,
			point2,
			_BodyCollider.radius,
			direction,
			out hit, remainingDistance
		))
		{
			if (!hit.collider || !hit.collider.GetComponent<Grappleable>())
				return;

			_Body.transform.position += direction * hit.distance;
			
			// Velocity is taken relative to a moving hit body, so the impulse matches the closing
			// speed.
			var velocity = hit.rigidbody
				? _Body.velocity - hit.rigidbody.velocity
				: _Body.velocity;
			
			var parallel = Vector3.Project(velocity, hit.normal);
			// Reverses the normal component and adds CollisionElasticity of it: a speed of 5 into
			// the surface with elasticity 0.05 leaves 0.25 away from it.
			var deltaParallel = (1 + CollisionElasticity) * -parallel;
			var forceParallel = _Body.mass * deltaParallel;

			_Body.AddForceAtPosition(forceParallel, hit.point, ForceMode.Impulse);
			
			if (hit.rigidbody)
			{
				hit.rigidbody.NetworkedAddForceAtPosition(-forceParallel, hit.point, ForceMode.Impulse);
			}

			Vector3 perp = Vector3.ProjectOnPlane(velocity, hit.normal);

			if (perp.sqrMagnitude > float.Epsilon)
			{
				var perpMagnitude = perp.magnitude;
				deltaParallel = Friction * parallel.magnitude * -(perp / perpMagnitude);
				// Friction removes up to Friction times the normal speed from sliding, capped at
				// the sliding speed so it can stop but not reverse it: normal speed 5 and Friction
				// 0.5 give 2.5, cut to 1 if sliding at 1.
				if (deltaParallel.magnitude > perpMagnitude)
					deltaParallel = -perp;
				forceParallel = _Body.mass * deltaParallel;

				_Body.AddForceAtPosition(forceParallel, hit.point, ForceMode.Impulse);
					
				if (hit.rigidbody)
				{
					hit.rigidbody.NetworkedAddForceAtPosition(-forceParallel, hit.point, ForceMode.Impulse);
				}
			}

			var velocityWeight = 1.0f;
			// forceParallel holds the friction impulse if friction ran, otherwise the normal
			// impulse, and its squared size scales the sound.
			var clip = PhysicsSound.GetMaterialIntersectionSound(
				PhysicsSound.MaterialType.Character,
				PhysicsSound.MaterialType.Rock,
				1000.0f,
				forceParallel.sqrMagnitude / 1000,
				ref velocityWeight);
			SoundManager.PlaySpatialSound(
				hit.point, clip, null, SoundManager.GetMixerGroup("Master/Physics/Rocks"), 0.8f, velocityWeight);
			
			if (OnRockCollision != null)
				OnRockCollision(hit.collider.gameObject);
		}
	}
}
