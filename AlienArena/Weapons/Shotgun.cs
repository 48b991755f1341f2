/*
 * Hitscan shotgun that fires eight rays from a small ring around the shoot position, each tilted
 * outward into a cone, damages or pushes what they hit and sends one tracer event per pellet. Only
 * the fire-authority instance raycasts and sets the 0.25 second cooldown; the local owner's
 * instance also gets recoil and a haptic pulse, and every instance plays a shot sound. DrawLine
 * events reuse one particle system that exists only while the weapon is unholstered, and Update
 * shows cooldown progress through the model's gooball fullness.
 */
using System.Collections.Generic;
using Networking;
using UnityEngine;
using VRTK;

#pragma warning disable CS0618 // due to existing uses of VRTK obsoletes

namespace Weapons
{
    [WeaponRegistration("WEAP_SHOTGUN", selectable: true, DisplayName = "Shotgun")]
    public class Shotgun : BaseWeapon
    {
        public const string ModelPrefabName = "Prefabs/Weapons/ShotgunModel";

        // Global Vars
        public const float OriginRadius = 0.025f;       // Radius offset for multi raycast origin 
        public const float ConeSpread = 2f;             // Disperation Scalar
        public const float MaxDistance = 15f;
        // For Player
        public const float PlayerForce = 18;            // Backwards Force Applied to player

        // For Enemies
        public const float Damage = 15f;                // Damage per pellet
        /// <summary>
        /// For example a pellet hitting at 10 units deals 15 minus 6, which is 9; at the 15 unit
        /// limit it still deals 6.
        /// </summary>
        public const float DamageFalloffPerUnitDistance = .6f; // linear damage falloff: .6 dmg per unit distance
        public const float ImpactForce = 15f;           // Impact Force applied to each affected enemy
        public const float ShotDelay = 0.25f;           // time between shots
        public const int NumProjectiles = 8;            // Number of ray projectiles

        // Audio
        public List<AudioClip> FireSounds;

        // Events
        public int DrawLineEvent;

        // Cache
        public float NextShootTime = -1f;
        private string ShotRendererPrefab = "Effects/ParticleSystems/Weapons/PS_ShotgunShot";
        private ParticleSystem ShotRenderer;

        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.Left)
        {
            var model = GameObject.Instantiate(Resources.Load<GameObject>(ModelPrefabName));

            var tr = model.transform;
            tr.parent = controllerTransform;

            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;

            model.GetComponentInChildren<WeaponModel>().Handedness = hand;

            return model.GetComponentInChildren<WeaponModel>();
        }
        public override bool CanFire()
        {
            return Networking.NetworkTime.timeSinceLevelLoad > NextShootTime;
        }

        public override void Fire(WeaponShootArgs args)
        {
            // Pellet inits
            if(HasFireAuthority)
            {
                var numProjectiles = NumProjectiles;
                for (int projectileNum = 0; projectileNum < numProjectiles; projectileNum++)
                {
                    float i = projectileNum; // calculate offset angle
                    // Spaces pellets evenly on a circle of radius 0.025: pellet i sits at i/8 of a
                    // full turn, so pellet 0 is at (0, 0.025) and pellet 2 at (0.025, 0), read as
                    // right and up along AimRoot.
                    Vector3 newRaycastPosOffset = new Vector3(Mathf.Sin(i / numProjectiles * Mathf.PI * 2), Mathf.Cos(i / numProjectiles * Mathf.PI * 2), 0) * OriginRadius;


                    Vector3 raycastOrigin = args.ShootPos + Model.AimRoot.right * newRaycastPosOffset.x + Model.AimRoot.up * newRaycastPosOffset.y;
                    RaycastHit hitInfo;
                    var drawArgs = new DrawLineArgs();
                    // Startpoint holds the raw ring offset rather than a world point; DrawLine
                    // adds it to the shoot position.
                    drawArgs.Startpoint = newRaycastPosOffset;
                    drawArgs.LineID = projectileNum;

                    // recalc with offset crosshair raycasting
                    Vector3 newDirection = (args.ShootDir + ConeSpread * (Model.AimRoot.right * newRaycastPosOffset.x + Model.AimRoot.up * newRaycastPosOffset.y)).normalized;
                    // Each ray is tilted outward by ConeSpread times its offset, so the sideways
                    // part is 0.05 before normalising, about 2.9 degrees off a unit-length
                    // ShootDir.
                    if (Physics.Raycast(raycastOrigin, newDirection, out hitInfo, MaxDistance))
                    {
                        Health health;
                        var other = hitInfo.transform.gameObject;
                        if ((health = other.GetComponent<Health>()) != null)
                        {
                            // The particle scale uses the unclamped damage ratio while TakeDamage
                            // gets the value clamped at zero.
                            float dmg = Damage - hitInfo.distance * DamageFalloffPerUnitDistance;

                            EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Collisions/PS_OnHit", hitInfo.point, hitInfo.normal, (dmg / Damage) * Vector3.one);
                            health.TakeDamage(Mathf.Max(0, dmg));
                        }
                        else if (hitInfo.rigidbody)
                        {
                            // Only hit objects without Health are pushed; Health targets take
                            // damage instead.
                            hitInfo.rigidbody.NetworkedAddForceAtPosition(args.ShootDir * ImpactForce, hitInfo.point, ForceMode.Impulse);
                        }
                        SoundManager.PlaySpatialSound(hitInfo.point, "Sounds/Impacts/Weapons/bullet_impact_01", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f, 0.125f, 1f, true);
                        drawArgs.Endpoint = hitInfo.point;
                    }
                    else
                    {
                        // A miss ends the tracer at full range along the tilted direction.
                        drawArgs.Endpoint = raycastOrigin + newDirection * MaxDistance;
                    }
                    // Sent once per pellet, each carrying its LineID so receivers keep the pellets
                    // apart.
                    CallEvent(DrawLineEvent, drawArgs);
                }


                // Cooldown starts only on the authority instance, the one that raycasts.
                NextShootTime = Networking.NetworkTime.timeSinceLevelLoad + ShotDelay;
            }

            if (IsLocalWeapon) // If it's mine
            {
                if (VRTK_BodyPhysics.bodyRigidbody) // just covering my as
                {
                    VRTK_BodyPhysics.bodyRigidbody.AddForce(-Model.AimRoot.forward * PlayerForce, ForceMode.Impulse); // Add backwards Force to player
                }
                WeaponControllerInputVR ivr = Controller.Input as WeaponControllerInputVR;
                if (ivr != null)
                {
                    ivr.DoHapticPulse(6);
                }
            }

            // Random.Range with int bounds excludes the upper bound, so any loaded clip can be
            // picked; the list must be non-empty, which Initialize ensures.
            AudioClip audio = FireSounds[Random.Range(0, FireSounds.Count)];
            Controller.Source.PlayOneShot(audio);
        }

        public override void Initialize()
        {
            // Load all sounds
            FireSounds = new List<AudioClip>();
            FireSounds.Add(SoundManager.LoadSound("Sounds/Weapons/Shotgun/Shot01"));
        }

        public override void InitializeSyncVars()
        {
            // Register sync vars and events
            DrawLineEvent = AllocateEventHandler(DrawLine);
        }

        public override void OnHolster(BaseWeapon next)
        {
            base.OnHolster(next);

            if (ShotRenderer)
            {
                // The tracer particle system is destroyed while holstered and rebuilt in
                // OnUnholster.
                Object.Destroy(ShotRenderer.gameObject);
            }
            ShotRenderer = null;
        }

        public override void OnUnholster(BaseWeapon previous)
        {
            base.OnUnholster(previous);

            // A fresh particle system is made on each unholster; DrawLine relies on it existing.
            var shotRenderItem = GameObject.Instantiate(Resources.Load<GameObject>(ShotRendererPrefab));
            ShotRenderer = shotRenderItem.GetComponent<ParticleSystem>();

            if (!ShotRenderer)
            {
                Debug.LogError("No shot renderer for shotgun");
            }
        }

        public override void OnDestroy()
        {
            if (ShotRenderer)
            {
                Object.Destroy(ShotRenderer.gameObject);
            }
            ShotRenderer = null;
        }

        public override void Update()
        {
            if (NetworkTime.timeSinceLevelLoad > NextShootTime)
            {
                Model.Gooball.Fullness = 1;
            }
            else
            {
                // Fullness climbs from 0 right after a shot to 1 when ready; 0.1 seconds after
                // firing, 0.15 seconds remain, giving 1 minus 0.6, which is 0.4.
                Model.Gooball.Fullness = 1 - (NextShootTime - NetworkTime.timeSinceLevelLoad) / ShotDelay;
            }
            
        }

        public override bool ShouldPlayFailSound
        {
            get
            {
                return false;
            }
        }

        private struct DrawLineArgs
        {
            public int LineID;
            public Vector3 Startpoint;
            public Vector3 Endpoint;
        }

        /// <summary>
        /// One slot per pellet, filled on the first event; LineID indexes it, so IDs must stay
        /// below NumProjectiles.
        /// </summary>
        private List<DrawLineArgs> _Args;
        private void DrawLine(object args)
        {
            if (_Args == null)
            {
                _Args = new List<DrawLineArgs>();
                for (int i = 0; i < NumProjectiles; i++)
                {
                    _Args.Add(new DrawLineArgs());
                }
            }

            var drawargs = (DrawLineArgs)args;
            int id = drawargs.LineID;
            _Args[id] = drawargs;

            // Rebuilds the start from this instance's shoot position plus the sender's ring
            // offset, so the tracer starts at the local muzzle.
            var newMuzzlePos = GetShootPos() + drawargs.Startpoint;
            var newEndpoint = drawargs.Endpoint;
            var newDirection = (newEndpoint - newMuzzlePos);

            ShotRenderer.transform.position = newMuzzlePos;
            ShotRenderer.transform.forward = newDirection;
            // Emits a single particle per event, pointed from muzzle to endpoint.
            ShotRenderer.Emit(1);
        }
    }
}
