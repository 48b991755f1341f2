/*
 * Hitscan sniper with a 2 second cooldown: the fire-authority instance raycasts along the shoot
 * direction, plants a Shard at the hit point through OnHit and sends a DrawLine event saying where
 * the laser ends. When the hit has a NetworkId on it or an ancestor, the end point is sent in that
 * object's local space so receivers rebuild it relative to the object; otherwise a world point is
 * sent. The laser is a LineRenderer created on unholster, destroyed on holster and thinned to
 * nothing over one second by a coroutine run on Controller. Update drives gooball fullness and a
 * one-time ready pulse and sound when the cooldown ends.
 */
using UnityEngine;
using VRTK;
using Networking;
using System.Collections;

namespace Weapons
{
    [WeaponRegistration("WEAP_SNIPER", selectable: true, DisplayName = "Sniper")]
    public class Sniper : BaseWeapon
    {
        public const string ModelPrefabName = "Prefabs/Weapons/SniperModel";

        // Variables
        public const float ShotDelay = 2f; // time between shots
        public float NextShootTime = -1f;
        public const float Damage = 30f;
        /// <summary>
        /// Recoil impulse pushed onto the player's body opposite the aim.
        /// </summary>
        public float PlayerForce = 36;
        /// <summary>
        /// Impulse given to a hit rigidbody at the shard's position.
        /// </summary>
        public float ImpactForce = 80;
        public string ShardPrefab = "Prefabs/Weapons/Projectiles/Shard";

        // Class Variables
        public Color LaserColor = new Color(0.3f, 0.3f, 0.3f);

        // Cache;
        private LineRenderer _lineRenderer;
        /// <summary>
        /// Handle of the running fade coroutine, kept so a new shot or holstering can stop it.
        /// </summary>
        private Coroutine activeDisable;
        Material _mat;

        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.Left)
        {
            var model = GameObject.Instantiate(Resources.Load<GameObject>(ModelPrefabName));

            var tr = model.transform;
            tr.parent = controllerTransform;

            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;

            var wepmodel = model.GetComponentInChildren<WeaponModel>();
            wepmodel.Handedness = hand;

            return wepmodel;
        }

        public override bool CanFire()
        {
            return Networking.NetworkTime.timeSinceLevelLoad > NextShootTime;
        }

        public override void Fire(WeaponShootArgs args)
        {
            if (IsLocalWeapon)
            {
                WeaponControllerInputVR ivr = Controller.Input as WeaponControllerInputVR;
                if (ivr != null)
                {
                    ivr.DoHapticPulse(9);
                }
                if (VRTK_BodyPhysics.bodyRigidbody) // just covering my as
                {
                    VRTK_BodyPhysics.bodyRigidbody.AddForce(-Model.AimRoot.forward * PlayerForce, ForceMode.Impulse); // Add backwards Force to player
                }

            }
            Debug.DrawRay(Model.AimRoot.position, Model.AimRoot.forward * 20, Color.white, 20f);

            if (HasFireAuthority)
            {
                DrawLineArgs laserArgs = new DrawLineArgs();
                RaycastHit hitInfo;
                // No distance limit is passed here; a miss draws the laser 1000 units out.
                if (Physics.Raycast(args.ShootPos, args.ShootDir, out hitInfo))
                {
                    OnHit(hitInfo, args);
                    NetworkId netId;
                    // The hit point is converted into the found object's local space so the laser
                    // end follows that object on every receiver.
                    if ((netId = hitInfo.transform.GetComponentInParent<NetworkId>()))
                    {
                        laserArgs.isLocalized = true;
                        laserArgs.endPos = netId.transform.InverseTransformPoint(hitInfo.point);
                        laserArgs.endID = netId.ID.Value;
                    }
                    else
                    {
                        laserArgs.isLocalized = false;
                        laserArgs.endPos = hitInfo.point;
                    }
                }
                else
                {
                    laserArgs.isLocalized = false;
                    laserArgs.endPos = args.ShootPos + args.ShootDir * 1000;
                }

                CallEvent(DrawLineEvent, laserArgs);

                // Only the authority instance starts the cooldown, after the raycast.
                NextShootTime = Networking.NetworkTime.timeSinceLevelLoad + ShotDelay;
            }
            // The sound's networked flag follows fire authority.
            SoundManager.PlaySpatialSound(Model.Muzzle.transform.position, "Sounds/Weapons/Sniper/shot01", group: SoundManager.GetMixerGroup("Master/WeaponSounds"), networked: HasFireAuthority);
        }

        /// <summary>
        /// Spawns a shard at the hit point, parents it to the hit transform, pushes any hit
        /// rigidbody and gives the shard its damage; the shard faces ShootDir when networked and
        /// AimRoot.forward otherwise.
        /// </summary>
        public void OnHit(RaycastHit hitInfo, WeaponShootArgs args)
        {
            GameObject target = hitInfo.transform.gameObject;

            GameObject shardObject;
            if (NetworkManager.Instance != null)
            {
                shardObject = NetworkManager.Instance.SpawnObject(ShardPrefab, hitInfo.point, Quaternion.LookRotation(args.ShootDir));

            }
            else
            {
                // Spawn Shard
                shardObject = GameObject.Instantiate(Resources.Load<GameObject>(ShardPrefab), hitInfo.point, Quaternion.LookRotation(Model.AimRoot.forward));
            }
            // Parenting happens before the RPC below so that localPosition is already relative to
            // the target.
            shardObject.transform.SetParent(target.transform);
            
            if (hitInfo.rigidbody)
            {
                hitInfo.rigidbody.NetworkedAddForceAtPosition(args.ShootDir * ImpactForce, shardObject.transform.position, ForceMode.Impulse);
            }

            var shard = shardObject.GetComponent<Shard>();
            shard.Damage = Damage;
            if(hitInfo.collider)
            {
                NetworkId objID;
                // Only when the collider itself carries a NetworkId and a network peer exists is
                // the parent and damage repeated to other copies through the shard's RPC.
                if((objID = hitInfo.collider.GetComponent<NetworkId>()) && NetworkManager.Instance != null && NetworkManager.Instance.Peer != null)
                    shard.SendRPC(Shard.SetParentAndDamageRPC, objID.ID, shard.transform.localPosition, Damage);
            }
        }

        public int DrawLineEvent;
        public override void InitializeSyncVars()
        {
            DrawLineEvent = AllocateEventHandler(DrawLine);
        }

        public override void OnHolster(BaseWeapon next)
        {
            base.OnHolster(next);

            if (activeDisable != null)
            {
                // Controller is checked before stopping the fade coroutine that runs on it.
                if (Controller) Controller.StopCoroutine(activeDisable);
                activeDisable = null;
            }
            if (_lineRenderer)
            {
                Object.Destroy(_lineRenderer.gameObject);
            }
        }

        public override void OnUnholster(BaseWeapon previous)
        {
            base.OnUnholster(previous);

            // A new empty line renderer is made on each unholster; it stays invisible until a shot
            // sets two points.
            GameObject lineRendererObject = new GameObject("Sniper Line Renderer");
            _lineRenderer = lineRendererObject.AddComponent<LineRenderer>();
            _lineRenderer.sharedMaterial = LineMaterial;
            _lineRenderer.positionCount = 0;
        }

        private struct DrawLineArgs
        {
            public Vector3 endPos;
            public int endID;
            public bool isLocalized;
        }
        
        /// <summary>
        /// Tracks the previous frame's readiness so the ready pulse and sound play only on the
        /// frame the cooldown ends.
        /// </summary>
        private bool WasReady = true;
        public override void Update()
        {
            if (Networking.NetworkTime.timeSinceLevelLoad > NextShootTime)
            {
                if (!WasReady)
                {
                    WeaponControllerInputVR ivr = Controller.Input as WeaponControllerInputVR;
                    if (ivr != null)
                    {
                        ivr.DoHapticPulse(1);
                    }
                    Controller.PlayReadySound();
                }
                Model.Gooball.Fullness = 1;
                WasReady = true;
            }
            else
            {
                // Half a second after a shot 1.5 seconds remain, so fullness is 1 minus 0.75,
                // which is 0.25.
                Model.Gooball.Fullness = 1 - (NextShootTime - Networking.NetworkTime.timeSinceLevelLoad) / ShotDelay;
                WasReady = false;
            }
        }

        /// <summary>
        /// Shrinks both widths linearly to zero over one network-time second, then empties the
        /// line; halfway through the factor is 0.5. It clears activeDisable itself so DrawLine and
        /// OnHolster see no running fade.
        /// </summary>
        IEnumerator WaitToDisable()
        {
            var endtime = NetworkTime.timeSinceLevelLoad + 1; // sync across network
            var startSize = _lineRenderer.startWidth;
            var endSize = _lineRenderer.endWidth;
            while (NetworkTime.timeSinceLevelLoad < endtime)
            {
                var factor = (endtime - NetworkTime.timeSinceLevelLoad) / 1f;
                _lineRenderer.startWidth = startSize * factor;
                _lineRenderer.endWidth = endSize * factor;
                yield return null;
            }
            activeDisable = null;
            _lineRenderer.positionCount = 0;
        }

        /// <summary>
        /// Built once per sniper as a copy of the loaded material and tinted with LaserColor, so
        /// the tint does not touch the shared asset.
        /// </summary>
        Material LineMaterial
        {
            get
            {
                if (!_mat)
                {
                    _mat = Object.Instantiate(Resources.Load<Material>("Effects/LaserLineMaterial"));
                    _mat.SetColor("_TintColor", LaserColor);
                }
                return _mat;
            }
        }

        public void DrawLine(object eventArg)
        {
            DrawLineArgs args = (DrawLineArgs)eventArg;
            _lineRenderer.positionCount = 2;
            // A new shot cancels any running fade before resetting widths, so the old coroutine
            // cannot keep shrinking the new line.
            if (activeDisable != null)
            {
                if (Controller) Controller.StopCoroutine(activeDisable);
                activeDisable = null;
            }
            _lineRenderer.positionCount = 2;

            _lineRenderer.SetPosition(0, GetMuzzlePos());
            
            if (args.isLocalized)
            {

                NetworkId foundID = NetworkId.GetObjectByID((NetIdType)args.endID);
                if (foundID)
                {
                    _lineRenderer.SetPosition(1, foundID.transform.TransformPoint(args.endPos));
                }
                else
                {
                    // If the target no longer resolves on this instance, the line is hidden and no
                    // fade starts.
                    _lineRenderer.positionCount = 0;
                    return;
                }
            }
            else {
                _lineRenderer.SetPosition(1, args.endPos);
            }
            // Widths are reset for every shot because a previous fade may have left them near
            // zero.
            _lineRenderer.startWidth = 0.005f;
            _lineRenderer.endWidth = 0.005f;
            activeDisable = Controller.StartCoroutine(WaitToDisable());
        }
    }
}
