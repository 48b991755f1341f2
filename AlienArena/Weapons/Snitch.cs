/*
 * Moves the thrown boomerang projectile once per physics tick, steering it along the thrower's
 * current aim, turning it back at a set range, and exploding it on the first hit that counts.
 * OnEnable attaches MoveOnPhysicsTick to PhysicsController.OnPhysicsTick; the step runs only while
 * NetID.Owned and thrower are set, and reads the muzzle and aim from the SnitchThrower that
 * spawned it. Each tick sphere-casts the coming step, and CollideCall damages each GameObject in
 * ExplosionRadius that has a Health on itself or a child. After an explosion or a catch,
 * ReturnToHand hands control back to the thrower and destroys the projectile. The player body's
 * movement since the previous tick is added to each step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Networking;
using Weapons;
using System;
using VRTK;

/// <summary>
/// thrower must be assigned by the spawner; until then MoveOnPhysicsTick returns at once and the
/// snitch does not move.
/// </summary>
public class Snitch : NetworkedComponent
{
    public Transform Spine;
    public SnitchThrower thrower;
    /// <summary>
    /// speed and returnSpeedMultiplier are rates multiplied by PhysicsController.Instance.Timestep
    /// each tick; turnSpeed caps the sideways steering term; expandedCollisionVolume scales the
    /// mesh's x extent into the sphere-cast radius.
    /// </summary>
    public float speed = 4f, returnSpeedMultiplier = 2f, turnSpeed = 2f, damage = 20f, expandedCollisionVolume = 1.5f;

    private bool goingForward;
    private bool activated;
    /// <summary>
    /// On the first owned tick the snitch snaps to the muzzle position and rotation, ignoring
    /// wherever it was spawned.
    /// </summary>
    private bool isFirstTick;
    /// <summary>
    /// Non-null once shrinking has begun, so ShrinkSpine starts at most once per flight.
    /// </summary>
    private Coroutine shrinkRoutine;
    public float ExplosionRadius = 8;
    /// <summary>
    /// GameObjects already damaged on the current leg; GoBackward replaces it, so the return leg
    /// can damage the same targets again.
    /// </summary>
    private List<GameObject> alreadyHitList;

    /// <summary>
    /// Both are distances from the muzzle: going out, past reverseThreshold (10) the snitch turns
    /// back; coming back, within returnThreshold (0.2) it is caught.
    /// </summary>
    public float returnThreshold = .2f;
    public float reverseThreshold = 10;

    /// <summary>
    /// Compared by exact GameObject name in CollideCall; hits on these names, or on any name
    /// containing "[VRTK]", don't count.
    /// </summary>
    public HashSet<String> colliderIgnoreList = new HashSet<string> {
        "hand collider",
        "TouchCollider",
        "Camera(eye)"
    };

    /// <summary>
    /// Inverted with ~ in the sphere cast, so the layers set here are the ones excluded.
    /// </summary>
    public LayerMask layerIgnoreList;

    private Vector3 oldBodyPosition;

    private MeshFilter _MeshFilterInstance;
    /// <summary>
    /// Lazily caches the first MeshFilter in children; the Unity null check re-runs the lookup
    /// whenever the cached value is null or destroyed.
    /// </summary>
    private MeshFilter _MeshFilter => _MeshFilterInstance ? _MeshFilterInstance : (_MeshFilterInstance = GetComponentInChildren<MeshFilter>());

    /// <summary>
    /// Reused buffer for SphereCastNonAlloc; any hits past 16 in one step are not reported.
    /// </summary>
    private RaycastHit[] sphereCastHits = new RaycastHit[16];

    protected override void Start()
    {
        activated = true;
        goingForward = true;
        // Taken here so the first tick's body delta counts only movement after spawn.
        oldBodyPosition = VRTK.VRTK_BodyPhysics.bodyRigidbody.transform.position;
        alreadyHitList = new List<GameObject>();
        isFirstTick = true;
        StartCoroutine(GrowSpine());
    }

    /// <summary>
    /// Scales Spine linearly from 0 to 1 over 0.9 s of Time.time, e.g. 0.45 s in gives 0.5; the
    /// clamp makes the last frame land exactly on 1.
    /// </summary>
    private IEnumerator GrowSpine()
    {
        float startTime = Time.time;
        float duration = .9f;
        float progress = 0;
        while (progress < 1)
        {
            progress = Mathf.Clamp01((Time.time - startTime) / duration);
            Spine.localScale = Vector3.one * progress;
            yield return null;
        }
    }

    /// <summary>
    /// Counterpart of GrowSpine over 0.6 s, scaling from 1 to 0 while the snitch is still flying
    /// back.
    /// </summary>
    private IEnumerator ShrinkSpine()
    {
        float startTime = Time.time;
        float duration = .6f;
        float progress = 0;
        while (progress < 1)
        {
            progress = Mathf.Clamp01((Time.time - startTime) / duration);
            Spine.localScale = Vector3.one * (1 - progress);
            yield return null;
        }
    }

    private void MoveOnPhysicsTick()
    {
        if (thrower == null || !NetID.Owned)
            return;

        if (isFirstTick)
        {
            transform.position = thrower.Model.Muzzle.position;
            transform.rotation = thrower.Model.Muzzle.rotation;
            isFirstTick = false;
        }
        // Measured from the muzzle as it is now, so turning back and catching follow the hand
        // rather than the launch point.
        float dist = Vector3.Distance(thrower.Model.Muzzle.position, transform.position);
        if (goingForward && dist > reverseThreshold)
        {
            GoBackward();
        }
        else if (!goingForward && dist < returnThreshold)
        {
            ReturnToHand();
            // A catch ends the tick before any movement or collision check.
            return;
        }

        Vector3 bodyPositionChange = new Vector3(0,0,0);
        // Body movement since the last tick, added to the step below so the flight path stays
        // relative to the moving player.
        bodyPositionChange = VRTK.VRTK_BodyPhysics.bodyRigidbody.transform.position - oldBodyPosition;
        oldBodyPosition = VRTK.VRTK_BodyPhysics.bodyRigidbody.transform.position;
        
        if (activated)
        {
            // Point on the current aim line at the snitch's own range; steering toward it lets the
            // player bend the flight by re-aiming.
            Vector3 target = thrower.Model.Muzzle.position + thrower.Model.AimRoot.forward * dist;
            // Projecting onto the plane whose normal is the muzzle-to-snitch direction keeps only
            // the sideways correction, so steering does not change range.
            Vector3 velocity = Vector3.ProjectOnPlane(target-transform.position, transform.position-thrower.Model.Muzzle.position);
            Vector3 move;

            if (goingForward)
            {
                // The sideways term grows with the square of the offset and is capped at
                // turnSpeed: off by 1 gives about 1, off by 2 gives about 4, clamped to 2. The
                // outward push of speed follows the AimRoot-to-snitch direction.
                move = Vector3.ClampMagnitude(velocity * Vector3.Distance(target, transform.position), turnSpeed) + (transform.position - thrower.Model.AimRoot.position).normalized * speed;
            }
            else
            {
                var diff = thrower.Model.AimRoot.position - transform.position;
                // 64 is 8 squared: within 8 units of AimRoot on the return leg the spine begins
                // shrinking.
                if (diff.sqrMagnitude < 64 && shrinkRoutine == null)
                {
                    shrinkRoutine = StartCoroutine(ShrinkSpine());
                }
                // Return push is speed * returnSpeedMultiplier, 4 * 2 = 8 with the defaults, aimed
                // at AimRoot.
                move = Vector3.ClampMagnitude(velocity * Vector3.Distance(target, transform.position), turnSpeed) + diff.normalized * speed * returnSpeedMultiplier;
            }

            // Turns the rate into this tick's displacement, then adds the body delta.
            move = move * (PhysicsController.Instance.Timestep + float.Epsilon) + bodyPositionChange;

            if (_MeshFilter)
            {
                var mesh = _MeshFilter.sharedMesh;
                var moveMag = move.magnitude;
                // Radius is the mesh's x half-size times expandedCollisionVolume, e.g. 0.1 * 1.5 =
                // 0.15, and the cast covers exactly this tick's step.
                var count = Physics.SphereCastNonAlloc(transform.position, mesh.bounds.extents.x * expandedCollisionVolume, move / moveMag, sphereCastHits, moveMag, ~ (int)layerIgnoreList);
                if (count > 0)
                {
                    // NonAlloc results are not ordered, so the filled part is sorted nearest
                    // first; the first hit CollideCall accepts stops the loop.
                    Array.Sort(sphereCastHits, 0, count, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
                    for (int i = 0; i < count; i++)
                    {
                        if (CollideCall(sphereCastHits[i], mesh, moveMag))
                        {
                            break;
                        }
                    }
                }
            }


            // The step still applies after an explosion because Destroy takes effect only at the
            // end of the frame; the rotation then faces the direction of travel.
            transform.position += move;
            transform.rotation = Quaternion.LookRotation(move.normalized);
        }
    }

    /// <summary>
    /// Returns true only when the hit counted and the snitch exploded, telling the caller to stop
    /// checking further hits.
    /// </summary>
    private bool CollideCall(RaycastHit hit, Mesh mesh, float movement)
    {
        if (NetID.Owned)
        {
            var pos = transform.position;
            // If the hit point lies within two steps of the snitch, the blast is centred on it;
            // otherwise on the snitch's current position.
            if (Vector3.Distance(pos, hit.point) < movement * 2)
            {
                pos = hit.point;
            }

            GameObject hitObject = hit.collider.gameObject;
            // The hit counts only if GameRules exists and the collider is not the local character
            // renderer, a listed name or a VRTK object.
            if (GameRules.Instance != null && hitObject != GameRules.Instance.LocalCharacterRenderer && !colliderIgnoreList.Contains(hitObject.name) && !hitObject.name.Contains("[VRTK]"))
            {
                Debug.Log("Snitch hit " + hitObject.name);

                // Every collider within ExplosionRadius of the blast centre is checked, not just
                // the one that was struck.
                Collider[] cols = Physics.OverlapSphere(pos, ExplosionRadius);

                foreach (Collider col in cols)
                {
                    Health targetHealth;
                    if ((targetHealth = col.GetComponentInChildren<Health>()) != null && !alreadyHitList.Contains(col.gameObject))
                    {
                        targetHealth.TakeDamage(damage);
                        // One hit particle per damaged target, placed at the blast centre rather
                        // than at the target.
                        EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Collisions/PS_OnHit", pos, hit.normal);

                        alreadyHitList.Add(col.gameObject);
                    }
                }
                
                EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Weapons/PS_SnitchExplosion", pos, hit.normal);
                SoundManager.PlaySpatialSound(pos, "Sounds/Weapons/Sniper/shardexplode01", null, SoundManager.GetMixerGroup(MixerGroups.Master.WeaponSounds.Path), .8f, 1, 1, true);

                ReturnToHand();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resumes the outward leg; unlike GoBackward it neither clears alreadyHitList nor detaches
    /// from a parent.
    /// </summary>
    public void GoForward()
    {
        Debug.Log("Forward");
        GetComponent<AudioSource>().enabled = true;
        activated = true;
        goingForward = true;
    }

    /// <summary>
    /// Reached from the range check and from SnitchThrower.Fire while the snitch is out. It
    /// detaches from any parent and clears alreadyHitList only on the first switch, so repeated
    /// calls on the return leg change nothing further.
    /// </summary>
    public void GoBackward()
    {
        Debug.Log("Backward");
        GetComponent<AudioSource>().enabled = true;
        activated = true;
        transform.parent = null;
        if (goingForward)
        {
            goingForward = false;
            alreadyHitList = new List<GameObject>();
        }
    }

    /// <summary>
    /// Notifies the thrower first, then detaches the particle systems so their trails outlive the
    /// destroyed projectile.
    /// </summary>
    private void ReturnToHand()
    {
        Debug.Log("Returning to hand");
        GetComponent<AudioSource>().enabled = true;
        thrower.ReturnToHand();
        HandleParticleSystemCleanUp();
        Destroy(gameObject);
    }

    /// <summary>
    /// Moves each child ParticleSystem under a new ps_snitch object and stops emission so live
    /// particles fade out; the holder is destroyed after 3 s.
    /// </summary>
    private void HandleParticleSystemCleanUp()
    {
        var particleParent = new GameObject("ps_snitch");
        var particleSystems = GetComponentsInChildren<ParticleSystem>();
        foreach(var system in particleSystems)
        {
            system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            system.transform.SetParent(particleParent.transform, true);
        }
        Destroy(particleParent, 3.0f);
    }

    /// <summary>
    /// The tick handler follows enable state, so it is removed when the snitch is disabled or
    /// destroyed.
    /// </summary>
    protected override void OnEnable()
    {
        if (PhysicsController.Instance != null)
            PhysicsController.Instance.OnPhysicsTick += MoveOnPhysicsTick;
    }

    protected override void OnDisable()
    {
        if (PhysicsController.Instance != null)
            PhysicsController.Instance.OnPhysicsTick -= MoveOnPhysicsTick;
    }
}
