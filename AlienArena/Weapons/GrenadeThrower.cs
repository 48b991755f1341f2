/*
 * Implements a hold-and-release grenade weapon: pressing fire primes it, which opens the model's
 * animator, shows the in-hand grenade and starts a held sound, and releasing fire throws a grenade
 * and unprimes it. The throw takes one of three paths: a networked spawn when this is a server or
 * a manager that is not a client, a remote event carrying position and velocity when this is a
 * pure client, or a plain instantiate when no NetworkManager exists. NextShootTime, in network
 * time, gates CanFire and drives the ready feedback and the emission colour fade in Update.
 * SpawnWeaponModel must run before priming because it caches the in-hand grenade object.
 */
using System.Collections;
using System.Collections.Generic;
using Networking;
using UnityEngine;
using VRTK;

namespace Weapons
{
    [WeaponRegistration("WEAP_GRENADE", selectable: true, DisplayName = "Gravity Grenade")]
    public class GrenadeThrower : BaseWeapon
    {
        public const string ModelPrefabName = "Prefabs/Weapons/GrenadeThrowerModel";
        /// <summary>
        /// Handle returned by AllocateEventHandler in InitializeSyncVars; a pure client passes it
        /// to CallEventRemote so that CreateProjectile does the spawning on the receiving side.
        /// </summary>
        public int CreateProjectileEvent;

        // Variables
        public const float ShotDelay = 3f;
        /// <summary>
        /// Network time after which CanFire allows another throw; -1 lets the first throw through
        /// at once. It is set only when ReleaseFire actually throws.
        /// </summary>
        public float NextShootTime = -1f;
        /// <summary>
        /// Impulse scale for keyboard-and-mouse throws, which use the aim direction instead of
        /// tracked hand velocity.
        /// </summary>
        public const float KBMForce = 6f;
        public string grenadePrefab = "Prefabs/Weapons/Projectiles/GravityGrenade";

        // Info
        private bool _PrimedVar = false;
        
        /// <summary>
        /// Assigning this runs the matching side effect every time, even if the value is unchanged,
        /// so callers check the current value before writing, as Fire and ReleaseFire do.
        /// </summary>
        private bool _Primed
        {
            get { return _PrimedVar; }
            set
            {
                _PrimedVar = value;
                if (_PrimedVar)
                    OnPrimed();
                else
                    OnUnprimed();
            }
        }

        private Animator _AnimatorInstance = null;
        /// <summary>
        /// Fetched lazily because Model is read on first use; the Unity bool check also fetches
        /// again if the cached component has been destroyed.
        /// </summary>
        private Animator _Animator
        {
            get
            {
                if (!_AnimatorInstance)
                    _AnimatorInstance = Model.GetComponent<Animator>();
                return _AnimatorInstance;
            }
        }
        private GameObject _GrenadeInHand = null;
        private AudioSource _PrimedSoundSource = null; // locally played grenade sound
       
               
        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.Left)
        {
            var model = GameObject.Instantiate(Resources.Load<GameObject>(ModelPrefabName));

            var tr = model.transform;
            tr.parent = controllerTransform;

            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;

            // The muzzle's first child becomes the in-hand grenade used by OnPrimed and
            // OnUnprimed, so the model prefab must keep it in that position.
            var wepmodel = model.GetComponentInChildren<WeaponModel>();
            wepmodel.Handedness = hand;

            // Get grenade child of muzzle for growing grenade
            _GrenadeInHand = wepmodel.Muzzle.GetChild(0).gameObject;

            return wepmodel;
        }

        public override bool CanFire()
        {
            // Strictly greater than, so a throw at time t keeps CanFire false until just after t
            // plus 3 seconds.
            return Networking.NetworkTime.timeSinceLevelLoad > NextShootTime;
        }
        
        public override void Fire(WeaponShootArgs args)
        {
            // Repeated Fire calls while the trigger is held do nothing; only the first one primes,
            // so the held sound and grow effect start once.
            if (!_Primed)
            {
                _Primed = true;
            }
        }

        /// <summary>
        /// Scales the in-hand grenade from zero to full size over 0.6 seconds; for example 0.3
        /// seconds in, progress is 0.5 and the scale is half. Clamping makes the last frame land
        /// exactly on 1, which ends the loop.
        /// </summary>
        IEnumerator GrowGrenade()
        {
            float startTime = Time.time;
            float duration = .6f;
            float progress = 0;
            while (progress < 1f)
            {
                progress = Mathf.Clamp01((Time.time - startTime) / duration);
                _GrenadeInHand.transform.localScale = Vector3.one * progress;
                yield return null;
            }
        }
        
        void OnPrimed()
        {
            _Animator.SetBool("Open", true);
            _GrenadeInHand.SetActive(true);
            _GrenadeInHand.GetComponent<GrenadeInHand>().GrowGrenade();
            // play sound locally only
            _PrimedSoundSource = SoundManager.PlaySpatialSound(Model.Muzzle.transform.position, "Sounds/Weapons/GravityGrenade/gravgrenadeheld", group: SoundManager.GetMixerGroup("Master/WeaponSounds"));
        }
        void OnUnprimed()
        {
            _Animator.SetBool("Open", false);
            _GrenadeInHand.SetActive(false);
            _PrimedSoundSource.Stop();
        }

        /// <summary>
        /// Turns tracked controller velocity into a world throw velocity: the controller velocity
        /// is scaled by 1.8, transformed by the body rigidbody's transform, and the body's own
        /// velocity is added so throws while moving carry the player's momentum. For example a hand
        /// moving at 5 while the body stands still gives a throw of about 9.
        /// </summary>
        Vector3 ComputeThrowVelocity()
        {
            var hand = VRTK_ControllerReference.GetControllerReference(Controller.HandTransform.gameObject);
            var velocity = VRTK_DeviceFinder.GetControllerVelocity(hand);

            // Fix throw velocity (removes velocity affected by rotation)
            float throwModifier = 1.8f;
            velocity = VRTK_BodyPhysics.bodyRigidbody.transform.TransformVector(throwModifier * velocity) + VRTK_BodyPhysics.bodyRigidbody.velocity;

            return velocity;
        }
        
        public override void ReleaseFire(WeaponShootArgs args)
        {
            // Only the instance with fire authority spawns anything, and only when primed; a
            // release without fire authority still reaches the unprime step below.
            if (HasFireAuthority && _Primed)
            {
                GameObject grenadeObject = null;

                if (NetworkManager.Instance != null)
                {
                    // A server, or a manager that is not a client, spawns directly; a pure client
                    // instead sends the throw data through CreateProjectileEvent.
                    if (NetworkManager.Instance.IsServer || !NetworkManager.Instance.IsClient)
                    {
                        grenadeObject = NetworkManager.Instance.SpawnObject(grenadePrefab, Model.Muzzle.transform.position, Quaternion.LookRotation(args.ShootDir));
                        if (ArenaInputKBM.IsKBM)
                        {
                            // Keyboard throw: a fixed impulse of 6 along the aim direction plus
                            // the player's velocity, applied with the networked variant of
                            // AddForce.
                            grenadeObject.GetComponent<Rigidbody>().NetworkedAddForce(args.ShootDir * KBMForce + VRTK_BodyPhysics.bodyRigidbody.velocity, ForceMode.Impulse);
                        }
                        else
                        {
                            grenadeObject.GetComponent<Rigidbody>().NetworkedAddForce(ComputeThrowVelocity(), ForceMode.Impulse);
                        }
                            
                    }
                    else
                    {
                        // Position and velocity are worked out here on the client, because
                        // CreateProjectile only replays them.
                        CreateProjectileArgs createEventArgs;
                        createEventArgs.position = Model.Muzzle.transform.position;
                        createEventArgs.weaponArgs = args;
                        if (ArenaInputKBM.IsKBM)
                        {
                            createEventArgs.velocity = args.ShootDir * KBMForce + VRTK_BodyPhysics.bodyRigidbody.velocity;
                        }
                        else
                        {
                            createEventArgs.velocity = ComputeThrowVelocity();
                        }
                         
                        
                        CallEventRemote(CreateProjectileEvent, createEventArgs);
                    }
                }
                else
                {
                    // Path for when no NetworkManager exists: the same velocity rules, applied
                    // with a plain Rigidbody impulse.
                    grenadeObject = GameObject.Instantiate(Resources.Load<GameObject>(grenadePrefab), Model.Muzzle.transform.position, Quaternion.LookRotation(args.ShootDir));
                    
                    var throwVelocity = ArenaInputKBM.IsKBM ? args.ShootDir * KBMForce + VRTK_BodyPhysics.bodyRigidbody.velocity : ComputeThrowVelocity();

                    grenadeObject.GetComponent<Rigidbody>().AddForce(throwVelocity, ForceMode.Impulse);
                }

                SoundManager.PlaySpatialSound(Model.Muzzle.transform.position, "Sounds/Weapons/GravityGrenade/gravgrenadethrow", group: SoundManager.GetMixerGroup("Master/WeaponSounds"), networked: true);

                // The cooldown starts only after a real throw; a throw at 10.0 seconds keeps
                // CanFire false until after 13.0 seconds.
                NextShootTime = Networking.NetworkTime.timeSinceLevelLoad + ShotDelay;
            }

            // Any release while primed unprimes, which hides the in-hand grenade and stops the
            // held sound whether or not a grenade was thrown.
            if (_Primed)
                _Primed = false;
        }

        // Color Stuff
        private Renderer _ModelRendererInstance = null;
        private Renderer _ModelRenderer
        {
            get
            {
                if(!_ModelRendererInstance)
                    _ModelRendererInstance = Model.GetComponentInChildren<Renderer>();
                return _ModelRendererInstance;
            }
        }
        Color _EmissionColor;

        public override void Initialize()
        {
            // Captures the starting emission colour as the ready colour that Update fades from;
            // reading material gives this renderer its own material instance, so the fade affects
            // only this model.
            _EmissionColor = _ModelRenderer.material.GetColor("_EmissionColor");
        }

        /// <summary>
        /// Records that a cooldown was seen, so the ready pulse and sound in Update happen once per
        /// cooldown instead of every frame.
        /// </summary>
        bool _ShotDelayActive = false;
        
        public override void Update()
        {

            if (_Primed)
            {
                var ivr = Controller.Input as WeaponControllerInputVR;
                if (ivr != null)
                {
                    // Pulses every frame while the grenade is held.
                    ivr.DoHapticPulse(2f);
                }
            }
            else
            {
                // Fires once on the frame the cooldown ends after having been seen running.
                if(_ShotDelayActive && Networking.NetworkTime.timeSinceLevelLoad > NextShootTime)
                {
                    _ShotDelayActive = false;
                    var ivr = Controller.Input as WeaponControllerInputVR;
                    if (ivr != null)
                    {
                        ivr.DoHapticPulse(1f);
                    }
                    Controller.PlayReadySound();
                }

                // Checked after the ready branch, so the flag set here is first acted on in a
                // later frame.
                if(Networking.NetworkTime.timeSinceLevelLoad < NextShootTime)
                {
                    _ShotDelayActive = true;
                }
            }

            // Fraction of the cooldown still left: 1 just after a throw, 0 once ready. With 1.5 of
            // 3 seconds left it is 0.5, so the emission sits halfway to black; negative remaining
            // time clamps to 0 and gives the original colour.
            var cooldownFraction = Mathf.Clamp01((NextShootTime - NetworkTime.timeSinceLevelLoad) / ShotDelay);
            // Uses the cached field directly, so _ModelRenderer must have been read beforehand, as
            // Initialize does.
            _ModelRendererInstance.material.SetColor("_EmissionColor", Color.Lerp(_EmissionColor, Color.black, cooldownFraction));
        }

        public override void InitializeSyncVars()
        {
            CreateProjectileEvent = AllocateEventHandler(CreateProjectile);
        }

        struct CreateProjectileArgs
        {
            public Vector3 position;
            public WeaponShootArgs weaponArgs;
            public Vector3 velocity;
        }
        
        /// <summary>
        /// Runs on the receiving side of CreateProjectileEvent and spawns the grenade using the
        /// sender's precomputed position and velocity; with no NetworkManager it does nothing.
        /// </summary>
        public void CreateProjectile(object eventArg)
        {
            var args = (CreateProjectileArgs)eventArg;

            if (NetworkManager.Instance != null)
            {
                var grenadeObject = NetworkManager.Instance.SpawnObject(grenadePrefab, args.position, Quaternion.LookRotation(args.weaponArgs.ShootDir));

                grenadeObject.GetComponent<Rigidbody>().NetworkedAddForce(args.velocity, ForceMode.Impulse);
            }
        }
        
    }
}
