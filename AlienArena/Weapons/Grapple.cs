/*
 * Implements a VR or keyboard grappling hook that pulls the player's body toward a grabbed point.
 * Trigger presses go to Fire and ReleaseFire. These set one of the phase flags (ready, aiming,
 * attaching, grappling, detaching), and Update advances that phase each frame. DoOnPhysicsTick
 * applies spring, damping and rope-length control to the shared body rigidbody while grappling.
 * Initialize has to run before the other methods, because it finds or creates the settings,
 * subscribes to the physics tick and, for the local weapon, spawns the networked renderer that
 * later code writes to. The static DisableForces counter is shared by every Grapple.
 */
using UnityEngine;

using Networking;

using VRTK;


namespace Weapons
{
    [WeaponRegistration("WEAP_GRAPPLE", false, DisplayName = "Grapple")]
    public class Grapple : BaseWeapon
    {
        /// <summary>
        /// Resources path for the hand model instantiated in SpawnWeaponModel; the renderer path
        /// below is spawned through the NetworkManager in Initialize instead.
        /// </summary>
        private const string _ModelPrefabName = "Prefabs/Weapons/GrappleModel";
        private const string _RendererPrefabName = "Prefabs/Arena/GrappleRenderer";

        /// <summary>
        /// Networked line/goo renderer, spawned only when IsLocalWeapon, so it remains null on
        /// other copies of the weapon.
        /// </summary>
        private GrappleRenderer _Renderer;

        /// <summary>
        /// Taken from the controller's GameObject in Initialize, or added there if none exists.
        /// </summary>
        private GrappleSettings _Settings;

        /// <summary>
        /// Works as a nesting counter, since several callers may disable forces at once. Each true
        /// adds one, and each false removes one. Forces only come back when the count reaches zero.
        /// Example: true, true, false leaves the count at 1 and forces still off; one more false
        /// brings it to 0 and forces back on.
        /// </summary>
        public static bool DisableForces
        {
            get { return _DisableForces; }
            set
            {
                if(value)
                {
                    _DisableForces = value;
                    _DisableCount++;
                }
                else if(--_DisableCount <= 0)
                {
                    // An unmatched false would push the count below zero, so it is clamped back to
                    // 0 and the next true starts disabling again.
                    _DisableCount = 0;
                    _DisableForces = value;
                }
            }
        }
        
        private static bool _DisableForces;

        // "Steady" state: Not in the middle of any particular behavior
        private bool _Ready
        {
            // The setter notifies the model on every assignment, even when the value does not
            // change.
            get { return _ReadyVar; }
            set
            {
                _ReadyVar = value;
                if(_ReadyVar)
                {
                    _GrappleModel.OnGrappleReady();
                }
                else
                {
                    _GrappleModel.OnGrappleNotReady();
                }
            }
        }
        /// <summary>
        /// Starts true so the first trigger press can begin aiming; this initial value is not
        /// reported to the model.
        /// </summary>
        private bool _ReadyVar = true;

        // Aiming: Grapple up! We don't have a target yet!
        private bool _Aiming;

        // Attaching: Found our hook, time to lock on
        private bool _Attaching;

        // Grappling: Can move about the area to our target until we press trigger again
        private bool _Grappling;

        // Detaching: We're going the other way. Bring our lock down and go back to aiming again
        private bool _Detaching;

        /// <summary>
        /// Lets a finished detach go straight back into aiming when AimAfterReturn is set and the
        /// trigger is still held.
        /// </summary>
        private bool _FireHeldDown;

        /// <summary>
        /// Fraction of the attach or detach animation. It is reset to 0 when a phase starts and
        /// grows by GrabSpeed * deltaTime; with GrabSpeed 2 the phase ends after about half a
        /// second.
        /// </summary>
        private float _LerpProgress;

        // For length-controlled mode, holding forward or backwards on the thumbstick moves the thumbstick's position towards or away from our fixed endpoint
        private bool _LengthControlEngaged;
        /// <summary>
        /// Physics time of the last touchpad release, used for the ExtendOnly damping window in
        /// DoOnPhysicsTick.
        /// </summary>
        private float _TimeWhenLengthControlLastReleased;
        /// <summary>
        /// Spring rest length. It is set to the hand-to-target distance on attach, then moved by
        /// length control and clamped between float.Epsilon and MaxLength + 1.
        /// </summary>
        private float _GrapplingLength;

        /// <summary>
        /// Set by each aiming raycast: true only when the collider hit carries a Grappleable
        /// component.
        /// </summary>
        private bool _ValidTarget;
        /// <summary>
        /// The hit point is kept in the target's local space, so the endpoint follows the target if
        /// it moves or rotates.
        /// </summary>
        private Vector3 _LocalEndpoint;
        private Vector3 _Target
        {
            get
            {
                // Recomputed on every read from the current target transform; gives the world
                // origin when no target has been hit yet.
                if (_GrappleTargetTransform != null)
                {
                    return _GrappleTargetTransform.TransformPoint(_LocalEndpoint);
                }
                else
                {
                    return Vector3.zero;
                }
            }
        }
        private Transform _GrappleTargetTransform;

        private bool _RenderGrapple
        {
            // These write networked values on the renderer; the endpoint setter also marks its
            // value dirty after assigning it.
            get { return _Renderer.RenderGrapple.Value; }
            set { _Renderer.RenderGrapple.Value = value; }
        }
        private Vector3 _RendererEndpoint
        {
            get { return _Renderer.Endpoint.Value; }
            set
            {
                _Renderer.Endpoint.Value = value;
                _Renderer.Endpoint.MarkDirty();
            }
        }

        private VRTK_InteractGrab _InteractGrabInstance;
        private VRTK_InteractGrab _InteractGrab
        {
            get
            {
                // Looked up lazily and only for VR input; for other inputs it stays null and the
                // check is repeated on every access.
                if (_InteractGrabInstance == null && Controller.Input is WeaponControllerInputVR)
                {
                    // Get the InteractGrab script
                    WeaponControllerInputVR inputScript = Controller.Input as WeaponControllerInputVR;
                    _InteractGrabInstance = inputScript.GetComponent<VRTK_InteractGrab>();
                }
                return _InteractGrabInstance;
            }
        }
        /// <summary>
        /// With no InteractGrab, including all non-VR input, the hand always counts as empty.
        /// </summary>
        private bool _EmptyHanded
        {
            get
            {
                // Some weapons (sword & uppercutter) don't have a VRTK_Interactgrab object, but the user's
                // controller is always empty handed in those cases anyway
                if (_InteractGrab)
                {
                    return _InteractGrab.emptyHanded;
                }

                return true;
            }
        }

        
        private GrappleModel _GrappleModelInstance;

        private GrappleModel _GrappleModel
        {
            get
            {
                // Cached on first use; it stays null if Model is not a GrappleModel.
                if(!_GrappleModelInstance)
                {
                    _GrappleModelInstance = Model as GrappleModel;
                }
                return _GrappleModelInstance;
            }
        }

        /// <summary>
        /// Current touchpad and goo tint: yellow is neutral, and length control blends green for
        /// retracting and red for extending.
        /// </summary>
        private Color _TouchpadHighlightColor = Color.yellow;

        /// <summary>
        /// Set each physics tick from the sign of the touchpad axis; read only to choose the
        /// touchpad prompt text.
        /// </summary>
        private bool _RetractingControl;
        private bool _ExtendingControl;

        /// <summary>
        /// Parents the prefab to the controller and offsets it by the Handle's negated local
        /// position. Handedness is recorded on the model that is returned.
        /// </summary>
        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.None)
        {
            GameObject weaponGO = Object.Instantiate(Resources.Load<GameObject>(_ModelPrefabName));

            Transform weaponTransform = weaponGO.transform;
            weaponTransform.parent = controllerTransform;

            WeaponModel model = weaponGO.GetComponentInChildren<WeaponModel>();
            weaponTransform.localPosition = -model.Handle.localPosition;
            weaponTransform.localRotation = model.Handle.localRotation;

            model.Handedness = hand;

            return model;
        }

        public override bool CanFire()
        {
            return true;
        }

        public override bool RocksPreventShooting { get { return false; } }

        /// <summary>
        /// Only runs for the instance with fire authority. From the steady state with an empty hand
        /// it starts aiming. While attaching or grappling, a second press releases the rope into
        /// detaching. In any other state, such as aiming, detaching or holding an object, it plays
        /// the fail sound.
        /// </summary>
        public override void Fire(WeaponShootArgs args)
        {
            if (HasFireAuthority)
            {
                _FireHeldDown = true;
                
                // Holding an object blocks aiming even when the grapple is otherwise ready.
                if (_Ready && _EmptyHanded)
                {
                    _Ready = false;
                    _Aiming = true;
                }
                else if (_Attaching || _Grappling) //Pressing the button again will end the grapple.
                {
                    _Attaching = false;
                    _Grappling = false;
                    // Reset the touchpad highlight
                    WeaponControllerInputVR inputScript = Controller.Input as WeaponControllerInputVR;
                    if (inputScript != null)
                    {
                       
                        _TouchpadHighlightColor = Color.yellow;
                        Model.Gooball.FullColor = _TouchpadHighlightColor;
                        _Renderer.Goo.FullColor = _TouchpadHighlightColor;

                        inputScript.ControlPromptManager.ToggleTouchpadTip(false);
                        // The touchpad highlight is hidden only when general tips are off, so tips
                        // mode keeps it visible.
                        if (!inputScript.ControlPromptManager.TipsOn)
                        {
                            inputScript.ControlPromptManager.ControllerHighlighter.UnhighlightElementAndMakeHidden(SDK_BaseController.ControllerElements.Touchpad);
                        }

                        inputScript.DoHapticPulse(1.5f);
                    }
                    SoundManager.PlaySpatialSound(args.ShootPos, "Sounds/Weapons/Grapple/GrappleReturn", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f);
                    // Update then pulls the endpoint from the target back to the goo ball;
                    // progress restarts at 0.
                    _Detaching = true;
                    _LerpProgress = 0;
                }
                else
                {
                    Controller.PlayFailSound();
                }
            }
        }
        /// <summary>
        /// Only has an effect while aiming. It commits the most recent raycast result from DoAim: a
        /// valid target starts attaching, and anything else returns straight to ready.
        /// </summary>
        public override void ReleaseFire(WeaponShootArgs args)
        {
            if (HasFireAuthority)
            {
                _FireHeldDown = false;
                if (_Aiming)
                {
                    _Aiming = false;
                    _Renderer.Pointer.enabled = false;

                    if (_ValidTarget)
                    {
                        SoundManager.PlaySpatialSound(args.ShootPos, "Sounds/Weapons/Grapple/GrappleFire", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f);
                        WeaponControllerInputVR inputScript = Controller.Input as WeaponControllerInputVR;
                        if (inputScript != null)
                        {
                            inputScript.DoHapticPulse(6f);
                        }
                        _Attaching = true;
                        _LerpProgress = 0;
                    }
                    else
                    {
                        SoundManager.PlaySpatialSound(args.ShootPos, "Sounds/Weapons/Grapple/GrappleMiss", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f);
                        _Ready = true;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to the physics tick, which OnDestroy removes, and makes sure settings exist.
        /// The renderer is spawned once, and only for the local weapon.
        /// </summary>
        public override void Initialize()
        {
            if(PhysicsController.Instance != null)
            {
                PhysicsController.Instance.OnPhysicsTick += this.DoOnPhysicsTick;
            }
            else
            {
                Debug.LogError("No PhysicsController instance; grapple can't initialize!");
            }

            _Settings = Controller.GetComponent<GrappleSettings>();
            if (!_Settings)
            {
                Debug.Log("No GrappleSettings found, creating one...");
                _Settings = Controller.gameObject.AddComponent<GrappleSettings>();
            }

            if(_Renderer == null && IsLocalWeapon)
            {
                GameObject networkedGrapple = NetworkManager.Instance.SpawnObject(_RendererPrefabName, Vector3.zero, Quaternion.identity);
                _Renderer = networkedGrapple.GetComponent<GrappleRenderer>();
                _Renderer.LocalController = Model.Gooball.transform;
                _Renderer.MaxLength = _Settings.MaxLength;

                // TransformFollow keeps the networked renderer object on the goo ball.
                TransformFollow tsync = networkedGrapple.AddComponent<TransformFollow>();
                tsync.Target = Model.Gooball.transform;
            }
        }
        /// <summary>
        /// Tips other than the four handled here return null.
        /// </summary>
        public override string ControlPromptText(ControlPromptManager.Tip button)
        {
            switch(button)
            {
                case ControlPromptManager.Tip.Trigger:
                    return _Grappling ? "Untether" : "Tether To Rock";
                case ControlPromptManager.Tip.Grip:
                    return "Grab/Climb";
                case ControlPromptManager.Tip.Touchpad:
                    if(!_Grappling)
                    {
                        return "Switch Weapon";
                    }
                    else
                    {
                        // When length control is engaged but the axis is exactly zero, both flags
                        // are false and the text falls through to "Retract/Extend".
                        if(_LengthControlEngaged)
                        {
                            if(_RetractingControl)
                            {
                                return "Retracting";
                            }
                            else if(_ExtendingControl)
                            {
                                return "Extending";
                            }
                        }
                        return "Retract/Extend";
                    }
                case ControlPromptManager.Tip.Menu:
                    return "View Menu/Tooltips";
            }
            return null;
        }
        public override Color ControlPromptColor(ControlPromptManager.Tip button)
        {
            switch(button)
            {
                case ControlPromptManager.Tip.Trigger:
                    return Color.yellow;
                case ControlPromptManager.Tip.Grip:
                    return Color.yellow;
                case ControlPromptManager.Tip.Touchpad:
                    // The touchpad uses the live green/red tint only while length control is
                    // engaged; otherwise it stays yellow.
                    return _LengthControlEngaged ? _TouchpadHighlightColor : Color.yellow;
                case ControlPromptManager.Tip.Menu:
                    return Color.yellow;
            }
            return Color.grey;
        }
        /// <summary>
        /// Switching is blocked during every phase except the steady state, and also while the hand
        /// holds something.
        /// </summary>
        public override bool AllowWeaponSwitch()
        {
            return _Ready && _EmptyHanded;
        }
        public override void OnHolster(BaseWeapon next)
        {
            base.OnHolster(next);

            // Shows the VRTK controller model again, which OnUnholster hid behind the grapple
            // model.
            if (_InteractGrab)
            {
                // Make the original controller model visible
                VRTK_ControllerReference reference = VRTK_ControllerReference.GetControllerReference(_InteractGrab.gameObject);
                VRTK_ObjectAppearance.SetRendererVisible(reference.model, Model.gameObject);
            }
        }

        public override void OnUnholster(BaseWeapon previous)
        {
            base.OnUnholster(previous);

            _GrappleModel.OnUnholster(Controller.Input is WeaponControllerInputVR);


            // Hides the VRTK controller model so only the grapple model is visible in the hand.
            if (_InteractGrab)
            {
                // Hide the original controller model
                VRTK_ControllerReference reference = VRTK_ControllerReference.GetControllerReference(_InteractGrab.gameObject);
                VRTK_ObjectAppearance.SetRendererHidden(reference.model, Model.gameObject);
            }
        }

        /// <summary>
        /// Unsubscribes the physics callback and destroys the networked renderer spawned in
        /// Initialize.
        /// </summary>
        public override void OnDestroy()
        {
            if (PhysicsController.Instance != null)
            {
                PhysicsController.Instance.OnPhysicsTick -= this.DoOnPhysicsTick;
            }
            if (_Renderer)
            {
                Object.Destroy(_Renderer.gameObject);
            }
        }

        /// <summary>
        /// Runs one phase per frame, checked in the order aiming, attaching, detaching, grappling.
        /// So if more than one flag were set, only the first would advance.
        /// </summary>
        public override void Update()
        {
            if (_Aiming)
            {
                DoAim();
            }
            else if (_Attaching)
            {
                // If the target has become invalid while attaching, the grapple drops back to
                // ready without animating a return.
                if (_ValidTarget)
                {
                    _LerpProgress += _Settings.GrabSpeed * Time.deltaTime;
                    // Lerps from the goo ball's current position to the target. With GrabSpeed 4
                    // at 60 fps, progress rises about 0.067 per frame and reaches the target in
                    // about 15 frames.
                    _RendererEndpoint = Vector3.Lerp(Model.Gooball.transform.position, _Target, _LerpProgress);
                    _RenderGrapple = true;
                    // An endpoint farther than MaxLength from the goo ball aborts into detaching.
                    // Targets out of range were still accepted while aiming, so this is where they
                    // are turned back. _LerpProgress is not reset here.
                    if (Vector3.Distance(_RendererEndpoint, Model.Gooball.transform.position) > _Settings.MaxLength)
                    {
                        _Attaching = false;
                        _Detaching = true;
                    }
                    else if (_LerpProgress >= 1)
                    {
                        _Attaching = false;
                        // The rope's rest length is the hand-to-target distance at the moment it
                        // locks on.
                        _GrapplingLength = Vector3.Distance(_Target, Controller.HandTransform.position);
                        _Grappling = true;

                        SoundManager.PlaySpatialSound(_Target, "Sounds/Weapons/Grapple/GrappleAttach", null, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.8f);

                        // Highlight the power tip touchpad
                        WeaponControllerInputVR inputScript = Controller.Input as WeaponControllerInputVR;
                        if (inputScript != null)
                        {
                            inputScript.DoHapticPulse(1.5f);

                            inputScript.ControlPromptManager.DisplayTouchpadTip("Retract/Extend", 3f);
                            inputScript.ControlPromptManager.ControllerHighlighter.HighlightElementAndMakeVisible(SDK_BaseController.ControllerElements.Touchpad, _TouchpadHighlightColor);
                        }
                    }
                }
                else
                {
                    _Ready = true;
                }
            }
            else if (_Detaching)
            {
                // Lerps from the target back to the goo ball; at progress 1 the rope is hidden.
                _LerpProgress += _Settings.GrabSpeed * Time.deltaTime;
                _RendererEndpoint = Vector3.Lerp(_Target, Model.Gooball.transform.position, _LerpProgress);

                if (_LerpProgress >= 1)
                {
                    _RenderGrapple = false;
                    _Detaching = false;

                    WeaponControllerInputVR inputScript = Controller.Input as WeaponControllerInputVR;
                    if (inputScript != null)
                    {
                        inputScript.DoHapticPulse(3f);
                    }

                    // Going straight back to aiming skips setting _Ready, so the model is not told
                    // the grapple became ready.
                    if (_Settings.AimAfterReturn && _FireHeldDown)
                    {
                        _Aiming = true;
                    }
                    else
                    {
                        _Ready = true;
                    }
                }
            }
            //Do checks to see if user is hanging onto wall.
            else if (_Grappling)
            {
                // Length control is engaged for as long as the touchpad is touched in VR, or W or
                // S is held on keyboard.
                bool touching = false;

                // VR: Hold it on the touchpad
                // PC: Hold W to retract and S to extend
                WeaponControllerInputVR vrInput = Controller.Input as WeaponControllerInputVR;
                if (vrInput != null)
                {
                    touching = vrInput.ControllerEvents.touchpadTouched;
                }
                else if (Controller.Input as WeaponControllerInputKBM != null)
                {
                    touching = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.S);
                }

                // Only reacts to the change from engaged to released: it records the time for
                // ExtendOnly damping and resets the tints to yellow.
                if (_LengthControlEngaged && !touching) //User released the touchpad
                {
                    // The touchpad indicator shouldn't be green _or_ red anymore
                    _TimeWhenLengthControlLastReleased = PhysicsController.timeSinceLevelLoad;

                    if (vrInput != null)
                    {
                        _TouchpadHighlightColor = Color.yellow;
                        Model.Gooball.FullColor = _TouchpadHighlightColor;
                        _Renderer.Goo.FullColor = _TouchpadHighlightColor;
                        vrInput.ControlPromptManager.Highlight(ControlPromptManager.Tip.Touchpad, _TouchpadHighlightColor);
                    }
                }
                // Assigned after the release check, so that check compares against the previous
                // frame's value.
                _LengthControlEngaged = touching;

                // Grabbing something while grappling lets go of the rope and starts detaching.
                if (!_EmptyHanded)
                {
                    _Grappling = false;

                    // Reset the touchpad highlight
                    if (vrInput != null)
                    {
                        _TouchpadHighlightColor = Color.yellow;
                        Model.Gooball.FullColor = _TouchpadHighlightColor;
                        _Renderer.Goo.FullColor = _TouchpadHighlightColor;

                        vrInput.ControlPromptManager.ToggleTouchpadTip(false);
                        if (!vrInput.ControlPromptManager.TipsOn)
                        {
                            vrInput.ControlPromptManager.ControllerHighlighter.UnhighlightElementAndMakeHidden(SDK_BaseController.ControllerElements.Touchpad);
                        }

                        vrInput.DoHapticPulse(1.5f);
                    }

                    _Detaching = true;
                    _LerpProgress = 0;
                }
            }
        }

        private Vector3 GrappleAimRoot
        {
            get
            {
                // Keyboard play aims from the neck transform, and VR aims from the hand.
                if (ArenaInputKBM.IsKBM)
                {
                    return ArenaInputKBM.Instance.neck.position;
                }
                else
                {
                    return Controller.HandTransform.position;
                }
            }
        }

        private Vector3 GrappleAimDirection
        {
            get
            {
                if (ArenaInputKBM.IsKBM)
                {
                    return ArenaInputKBM.Instance.neck.forward;
                }
                else
                {
                    return Controller.HandTransform.forward;
                }
            }
        }

        /// <summary>
        /// Casts an unlimited-length ray against the settings layer mask from the aim root. Any hit
        /// records the target transform and local endpoint, even when it is not grappleable. It
        /// then draws the pointer from the goo ball to the hit and tints it invalid, valid or out
        /// of range.
        /// </summary>
        private void DoAim()
        {
            RaycastHit hit;

            Physics.Raycast(GrappleAimRoot, GrappleAimDirection, out hit, Mathf.Infinity, _Settings.LayerMask);
            // When nothing is hit, the out RaycastHit stays default and its collider is null. The
            // previous target transform is kept, but it is marked invalid.
            if (hit.collider != null)
            {
                Vector3 targetPoint = hit.point;
                _ValidTarget = hit.collider.GetComponent<Grappleable>() != null;
                _GrappleTargetTransform = hit.collider.transform;
                _LocalEndpoint = _GrappleTargetTransform.InverseTransformPoint(targetPoint);

                // Raycast result exists, so set the line renderer indicator to match that
                _Renderer.Pointer.positionCount = 2;
                _Renderer.Pointer.SetPosition(0, Model.Gooball.transform.position);
                _Renderer.Pointer.SetPosition(1, targetPoint);

                // There's a hit
                if (_ValidTarget)
                {
                    // Range is measured from the hand, not from the aim root. Out-of-range targets
                    // keep _ValidTarget true, so only the colour changes here.
                    if(_Settings.EnableOutOfRangeColor && Vector3.Distance(targetPoint, Controller.HandTransform.position) > _Settings.MaxLength)
                    {

                        _Renderer.Pointer.startColor = _Settings.OutOfRange;
                        _Renderer.Pointer.endColor = _Settings.OutOfRange;
                        _Renderer.Pointer.material.color = _Settings.OutOfRange;
                        Model.Gooball.FullColor = _Settings.OutOfRange;
                        _Renderer.Goo.FullColor = _Settings.OutOfRange;
                    }
                    else //In range or out of range colors disabled
                    {
                        _Renderer.Pointer.startColor = _Settings.Valid;
                        _Renderer.Pointer.endColor = _Settings.Valid;
                        _Renderer.Pointer.material.color = _Settings.Valid;
                        Model.Gooball.FullColor = _Settings.Valid;
                        _Renderer.Goo.FullColor = _Settings.Valid;
                    }
                }
                else
                {
                    _Renderer.Pointer.startColor = _Settings.Invalid;
                    _Renderer.Pointer.endColor = _Settings.Invalid;
                    _Renderer.Pointer.material.color = _Settings.Invalid;
                    Model.Gooball.FullColor = _Settings.Invalid;
                    _Renderer.Goo.FullColor = _Settings.Invalid;
                }
                // The pointer shader gets the distance from the hand to the hit, or 1 when nothing
                // was hit.
                _Renderer.Pointer.material.SetFloat("_Length", Vector3.Distance(hit.point, Controller.HandTransform.position));
            }
            else
            {
                // No hit, so there is no target
                _ValidTarget = false;
                _Renderer.Pointer.material.SetFloat("_Length", 1);
            }
            _Renderer.Pointer.material.SetVector("_Direction", GrappleAimDirection);
            _Renderer.Pointer.enabled = true;
        }

        /// <summary>
        /// While grappling, each physics tick moves the rope endpoint to the target and changes the
        /// body rigidbody's velocity by a spring-and-damper impulse along the rope. Touchpad or W/S
        /// input changes the rest length, and the settings' compression mode decides when the
        /// spring is skipped.
        /// </summary>
        private void DoOnPhysicsTick()
        {
            if(_Grappling)
            {
                // Kept in step every tick, so the rope stays on a moving target.
                _RendererEndpoint = _Target;

                // Get the direction from the endpoint to the user
                Vector3 pullVec = Controller.HandTransform.position - _Target;
                float dist = pullVec.magnitude;
                Vector3 dir = pullVec.normalized;

                bool ultraDampUndamp = _Settings.SpringCompression == GrappleSettings.CompressionBehavior.UltraDamped;

                bool resistChangingRestLength = _Settings.SpringCompression == GrappleSettings.CompressionBehavior.ExtendOnly || _Settings.SpringCompression == GrappleSettings.CompressionBehavior.Disabled;

                Color outLineColor = Color.yellow;
                // These locals decide whether the spring is skipped below. ExtendOnly and Disabled
                // start with _CanExtend true, which lets the rest length follow the player inward.
                bool _CanExtend = resistChangingRestLength;
                bool _CanRetract = false;

                if (_LengthControlEngaged) //Player is currently holding the touchpad
                {
                    // Ranges from -1 to 1: positive shortens the rope and is shown in green,
                    // negative lengthens it and is shown in red.
                    float touchpadYAxis = 0;

                    WeaponControllerInputVR vrInput = Controller.Input as WeaponControllerInputVR;
                    if (vrInput != null)
                    {
                        if (vrInput.ControllerEvents.IsButtonPressed(VRTK_ControllerEvents.ButtonAlias.TouchpadTouch))
                        {
                            touchpadYAxis = vrInput.ControllerEvents.GetTouchpadAxis().y;
                        }
                        else //The player's finger slipped off!!!!!
                        {
                            touchpadYAxis = 0;
                        }
                        _RetractingControl = touchpadYAxis > 0;
                        _ExtendingControl = touchpadYAxis < 0;

                        vrInput.DoHapticPulse(0.24f * Mathf.Abs(touchpadYAxis));
                        // Colour times float scales all four channels, alpha included. For
                        // example, y = 0.5 gives (0, 0.5, 0, 0.5), and y = -1 gives pure red.
                        _TouchpadHighlightColor = Mathf.Max(0, touchpadYAxis) * Color.green + Mathf.Max(0, -touchpadYAxis) * Color.red;
                        vrInput.ControlPromptManager.Highlight(ControlPromptManager.Tip.Touchpad, _TouchpadHighlightColor);
                        _Renderer.ForwardSpeed = touchpadYAxis;
                    }
                    else if (Controller.Input as WeaponControllerInputKBM != null)
                    {
                        touchpadYAxis = 0;
                        if (Input.GetKey(KeyCode.W))
                        {
                            touchpadYAxis += 1;
                        }
                        if (Input.GetKey(KeyCode.S))
                        {
                            touchpadYAxis -= 1;
                        }
                        _TouchpadHighlightColor = Mathf.Max(0, touchpadYAxis) * Color.green + Mathf.Max(0, -touchpadYAxis) * Color.red;
                        _Renderer.ForwardSpeed = touchpadYAxis;
                    }

                    Model.Gooball.FullColor = _TouchpadHighlightColor;
                    _Renderer.Goo.FullColor = _TouchpadHighlightColor;

                    // Yank the rope. Get it? Yooonk.
                    _GrapplingLength -= _Settings.PullSpeed * PhysicsController.Instance.Timestep * touchpadYAxis;
                    // The Epsilon floor keeps the rest length positive; the ceiling lets it reach
                    // at most 1 unit past MaxLength.
                    _GrapplingLength = Mathf.Max(float.Epsilon, _GrapplingLength);
                    _GrapplingLength = Mathf.Min(_Settings.MaxLength + 1f, _GrapplingLength);

                    // With this setting, y > 0 allows the spring to be skipped while inside the
                    // rest length, and y < 0 allows it while beyond the rest length.
                    if(_Settings.DisableResistChangingRestLength)
                    {
                        _CanExtend = _CanExtend || touchpadYAxis > 0;
                        _CanRetract = touchpadYAxis < 0;
                    }
                    // In ExtendOnly mode, nullify any attempts to pull back in
                    if(_Settings.SpringCompression == GrappleSettings.CompressionBehavior.ExtendOnly && touchpadYAxis < 0)
                    {
                        _CanExtend = false;
                    }
                }
                // Moving closer than the rest length shortens the rest length
                else if (_CanExtend && dist < _GrapplingLength)
                {
                    _GrapplingLength = dist;
                }

                // dampProgress = elapsed time / (ExtendOnlyDampDuration * outward speed). For
                // example, 0.25 s / (0.5 * 2 m/s) = 0.25. Faster outward motion therefore makes
                // the window last longer.
                float timeSinceEndedLengthControl = PhysicsController.timeSinceLevelLoad - _TimeWhenLengthControlLastReleased;
                float speedInDirection = Vector3.Dot(VRTK_BodyPhysics.bodyRigidbody.velocity, dir);
                float dampProgress = timeSinceEndedLengthControl / (_Settings.ExtendOnlyDampDuration * speedInDirection);

                // Extra dampening in ExtendOnly mode right after releasing the length control
                if (!_LengthControlEngaged && _Settings.SpringCompression == GrappleSettings.CompressionBehavior.ExtendOnly && dampProgress < 1 && speedInDirection > 0)
                {
                    // Removes a share of the outward speed that grows from 0 to all of it; at 0.25
                    // progress it subtracts a quarter. The rest length is then set to the current
                    // distance, and the return skips the spring for this tick.
                    Vector3 dampFactor = Mathf.Lerp(0, -speedInDirection, dampProgress) * dir;
                    VRTK_BodyPhysics.bodyRigidbody.velocity += dampFactor;

                    // Stops the rest length from growing after releasing the length control
                    _GrapplingLength = dist;

                    return;
                }

                // Damping term based on the body's velocity along the rope
                float v = _Settings.Stiffness / _Settings.DampingFactor * (Vector3.Dot(VRTK_BodyPhysics.bodyRigidbody.velocity, pullVec) / dist);

                // Positive when the rope is stretched beyond its rest length, and negative when
                // the player is inside it.
                float distancePastRest = dist - _GrapplingLength;

                bool canExtend = _CanExtend && distancePastRest < 0;
                bool canRetract = _CanRetract && distancePastRest > 0;

                // No spring force while forces are disabled or the rest length is being changed
                Vector3 springVec = (DisableForces || canExtend || canRetract)? Vector3.zero : _Settings.Stiffness * distancePastRest * -dir;
                
                // Turns force into a velocity change through F / mass * timestep. For example,
                // Stiffness 100, stretch 0.5, mass 50, timestep 0.02 and no velocity give 0.02 m/s
                // toward the target.
                Vector3 pullOff = (springVec-v*dir) / VRTK_BodyPhysics.bodyRigidbody.mass * PhysicsController.Instance.Timestep;

                if (_Settings.UseControllerVelocity)
                {
                    // Get controller velocity
                    if (Controller.Input as WeaponControllerInputVR != null)
                    {
                        Vector3 controllerVelocity = VRTK_DeviceFinder.GetControllerVelocity(VRTK_ControllerReference.GetControllerReference(((WeaponControllerInputVR)Controller.Input).gameObject));

                        // Add velocity
                        float dot = Vector3.Dot(dir, controllerVelocity) * _Settings.ControllerVelocityStrength;
                        // Only hand motion away from the target counts. Moving the hand back at 2
                        // m/s with strength 0.5 adds 1 m/s toward the target on that tick.
                        pullOff += -dir * Mathf.Max(0, dot);
                    }
                }
                VRTK_BodyPhysics.bodyRigidbody.velocity += pullOff;

                // In UltraDamped mode, damp movement while inside the rest length
                if (ultraDampUndamp && distancePastRest < 0 && !_LengthControlEngaged)
                {
                    VRTK_BodyPhysics.bodyRigidbody.velocity += Mathf.Max(0.01f, 1-_Settings.UltraDampingStrength)*-speedInDirection*dir;
                }
            }
        }

        /// <summary>
        /// Nesting count behind DisableForces, shared by every Grapple instance.
        /// </summary>
        private static int _DisableCount = 0;
    }
}
