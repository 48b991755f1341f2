/*
 * Weapon that throws a single Snitch and recalls it, with a cooldown after each catch. Fire while
 * inHand spawns the projectile (through NetworkManager when one exists), points it back at this
 * thrower and marks the hand empty; Fire while it is out calls GoBackward instead. When the Snitch
 * reaches the muzzle it calls ReturnToHand, which refills the hand, sets NextShootTime 1.5 s ahead
 * and starts the colour recharge. Update then gives one haptic pulse and the ready sound once that
 * time passes, and weapon switching stays blocked while the snitch is out.
 */
using Networking;
using UnityEngine;
using UnityEngine.Audio;
using VRTK;

namespace Weapons
{
    [WeaponRegistration("WEAP_SNITCH", true, DisplayName = "Boomerang")]
    public class SnitchThrower : BaseWeapon
    {
        public const string ModelPrefabName = "Prefabs/Weapons/SnitchThrowerModel";

        public float throwSpeed = 0;
        public string snitchPrefab = "Prefabs/Weapons/Projectiles/Snitch";

        public float PlayerForce = 36.0f;
        public float ImpactForce = 80.0f;

        public bool inHand = true;

        public Snitch snitch;
        /// <summary>
        /// Starts at -1 so the first throw is allowed right from level load.
        /// </summary>
        public float NextShootTime = -1;

        private VRTK_ControllerEvents _ControllerEvents;
        public const float ShotDelay = 1.5f;
        #region Color Shifting

        private SnitchThrowerColorChanger _ColorChangerInstance;

        /// <summary>
        /// Lazily found on the model and re-fetched if the cached one is destroyed; it needs Model
        /// to exist.
        /// </summary>
        private SnitchThrowerColorChanger _ColorChanger => _ColorChangerInstance ? _ColorChangerInstance : (_ColorChangerInstance = Model.GetComponentInChildren<SnitchThrowerColorChanger>());

        #endregion

        /// <summary>
        /// Parents the model at the controller's origin with no offset; the WeaponModel may sit on
        /// a child, so it is found with GetComponentInChildren.
        /// </summary>
        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.None)
        {
            var model = Object.Instantiate(Resources.Load<GameObject>(ModelPrefabName));

            var modelTransform = model.transform;
            modelTransform.parent = controllerTransform;
            modelTransform.localPosition = Vector3.zero;
            modelTransform.localRotation = Quaternion.identity;

            var result = model.GetComponentInChildren<WeaponModel>();
            result.Handedness = hand;
            return result;
        }

        private bool _ShotDelayActive = false;

        public override bool CanFire()
        {
            // Two ways to fire: throw when in hand and past the cooldown, or recall when the
            // Snitch is out and still exists. E.g. caught at 10.0 s gives NextShootTime 11.5, so a
            // throw at 11.2 is refused.
            return ((inHand && NetworkTime.timeSinceLevelLoad > NextShootTime) || (!inHand && snitch!=null));
        }

        public override void Fire(WeaponShootArgs args)
        {
            if (HasFireAuthority)
            {
                if (inHand)
                {
                    // Aim is set before spawning so the muzzle's direction matches the shot.
                    Model.AimRoot.forward = args.ShootDir;
                    _ColorChanger.UnchargeSnitch();

                    EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Weapons/PS_SnitchCannon_Shot", GetMuzzlePos(), -GetShootDir());


                    WeaponControllerInputVR vrInput = Controller.Input as WeaponControllerInputVR;
                    if (vrInput != null)
                        vrInput.DoHapticPulse(4f);

                    SoundManager.PlaySpatialSound(args.ShootPos, "Sounds/Weapons/Snitch/Launch", null, SoundManager.GetMixerGroup(MixerGroups.Master.WeaponSounds.Path), .8f, 1, 1, true);

                    GameObject go;
                    if (NetworkManager.Instance != null)
                        go = NetworkManager.Instance.SpawnObject(snitchPrefab, Model.Muzzle.transform.position, Quaternion.LookRotation(args.ShootDir));
                    else
                        go = Object.Instantiate(Resources.Load<GameObject>(snitchPrefab), Model.Muzzle.transform.position, Quaternion.LookRotation(args.ShootDir));

                    if (VRTK_BodyPhysics.bodyRigidbody.GetComponent<Collider>())
                    {
                        // Keeps the new projectile from colliding with the player's own body.
                        Physics.IgnoreCollision(go.GetComponent<Collider>(), VRTK_BodyPhysics.bodyRigidbody.GetComponent<Collider>());
                    }
                    snitch = go.GetComponent<Snitch>();

                    if (snitch)
                    {
                        snitch.thrower = this;
                    }

                    // The hand is marked empty even if the spawned object has no Snitch, in which
                    // case CanFire stays false until a catch resets it.
                    inHand = false;
                }
                else
                {
                    if (snitch)
                    {
                        snitch.GoBackward();
                    }
                }
            }
        }

        public void ReturnToHand()
        {
            if (HasFireAuthority)
            {
                // Only the fire-authority side resets, clearing snitch just before the Snitch
                // destroys itself.
                inHand = true;
                snitch = null;
                NextShootTime = NetworkTime.timeSinceLevelLoad + ShotDelay;
                WeaponControllerInputVR vrInput = Controller.Input as WeaponControllerInputVR;
                if (vrInput != null)
                    vrInput.DoHapticPulse(2f);

                _ColorChanger.ChargeSnitch(ShotDelay);
            }
        }

        public override void Update()
        {
            // _ShotDelayActive is raised while the cooldown runs and lowered on the first Update
            // after it ends, so the ready pulse and sound play once per cooldown; checking before
            // raising keeps that frame from re-raising it.
            if (_ShotDelayActive && NetworkTime.timeSinceLevelLoad > NextShootTime)
            {
                _ShotDelayActive = false;
                WeaponControllerInputVR vrInput = Controller.Input as WeaponControllerInputVR;
                if (vrInput != null)
                    vrInput.DoHapticPulse(1f);

                Controller.PlayReadySound();
            }

            if (NetworkTime.timeSinceLevelLoad < NextShootTime)
            {
                _ShotDelayActive = true;
            }
        }

        /// <summary>
        /// Switching is refused while the snitch is out, so the weapon can't be swapped away
        /// mid-flight.
        /// </summary>
        public override bool AllowWeaponSwitch()
        {
            return inHand;
        }
    }
}
