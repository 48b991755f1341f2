/*
 * Holds one weapon model's scene settings: aim, muzzle and centre transforms with fallbacks, the
 * gooball, a grapple handle and the size of a rock-collision capsule. Every hand accessor looks up
 * the VRTK controller for Handedness again on each read. Grab and Ungrab use that controller's
 * touch and grab components to attach or release this object by force, hiding or showing the
 * controller model as they do.
 */
using UnityEngine;
using VRTK;
using Weapons;

public class WeaponModel : MonoBehaviour
{
	[Tooltip("Transform from which the raycast actually originates.  Defaults to muzzle if unassigned.")]
	[SerializeField]
	private Transform _AimRoot;

	[Tooltip("Transform from which weapon shots will originate visually.")]
	[SerializeField]
	private Transform _Muzzle;

	[Tooltip("Transform representing the center of the weapon model, if different from the transform of this component.")]
	[SerializeField]
	private Transform _Center;

	[Tooltip("Make sure to attach the gooiest of balls")]
	[SerializeField]
	private Gooball _Gooball;

	[Tooltip("Only used by grapple")]
	[SerializeField]
	private Transform _Handle;

	[Tooltip("Radius of capsule collider running along the barrel of the weapon. (for colliding with rocks)")]
	[SerializeField]
	private float _Radius = 0.00025f;

	[Tooltip("Height of capsule collider running along the barrel of the weapon. (for colliding with rocks)")]
	[SerializeField]
	private float _Height = 0.0005f;

	[HideInInspector]
	public SDK_BaseController.ControllerHand Handedness;

	public Transform Handle {
		get {
			return _Handle;
		}
	}

	public Gooball Gooball {
		get {
			return _Gooball;
		}
	}

	/// <summary>
	/// Fallbacks chain together. With neither the aim root nor the muzzle assigned, AimRoot
	/// resolves to this object's transform.
	/// </summary>
	public Transform AimRoot {
		get {
			return _AimRoot != null ? _AimRoot : Muzzle;
		}
		set {
			_AimRoot = value;
		}
	}

	public Transform Muzzle {
		get {
			return _Muzzle != null ? _Muzzle : transform;
		}
		set {
			_Muzzle = value;
		}
	}

	public Transform Center {
		get {
			return _Center != null ? _Center : transform;
		}
		set {
			_Center = value;
		}
	}

	/// <summary>
	/// Nothing is cached here. The controller for the current Handedness is looked up again on each
	/// read, and any other handedness value gives null.
	/// </summary>
	protected GameObject _Hand {
		get {
			if(Handedness == SDK_BaseController.ControllerHand.Left) {
				return VRTK_DeviceFinder.GetControllerLeftHand(false);
			}
			else if(Handedness == SDK_BaseController.ControllerHand.Right) {
				return VRTK_DeviceFinder.GetControllerRightHand(false);
			}
			else {
				return null;
			}
		}
	}

	protected VRTK_InteractTouch _InteractTouch {
		get {
			GameObject hand = _Hand;
			return hand != null ? hand.GetComponent<VRTK_InteractTouch>() : null;
		}
	}

	protected VRTK_InteractGrab _InteractGrab {
		get {
			GameObject hand = _Hand;
			return hand != null ? hand.GetComponent<VRTK_InteractGrab>() : null;
		}
	}

	public void Start()
	{
		// Mirrors the model on X for the left hand. This happens only once, so Handedness must be
		// set before Start runs.
		if(Handedness == SDK_BaseController.ControllerHand.Left) {
			Vector3 scale = transform.localScale;
			scale.x *= -1.0f;
			transform.localScale = scale;
		}
	}

	public void SetVisible(bool visible)
	{
		Renderer renderer = GetComponent<Renderer>();
		if(renderer != null) {
			renderer.enabled = visible;
		}
		// GetComponentsInChildren also returns this object's own renderer, so every renderer in
		// the hierarchy ends up with the same setting.
		Renderer[] children = GetComponentsInChildren<Renderer>();
		for(int i = 0; i < children.Length; i++) {
			children[i].enabled = visible;
		}
	}

	public void Ungrab()
	{
		// Releases whatever the hand holds and makes the controller model visible again for this
		// object.
		_InteractGrab.ForceRelease();
		_InteractTouch.ForceStopTouching();
		VRTK_ControllerReference controllerReference = VRTK_ControllerReference.GetControllerReference(_InteractGrab.gameObject);
		VRTK_ObjectAppearance.SetRendererVisible(controllerReference.model, gameObject);
	}

	public void Grab()
	{
		VRTK_InteractableObject interactable = GetComponent<VRTK_InteractableObject>();
		// Acts only on a grabbable object that nothing is holding yet.
		if(interactable && interactable.isGrabbable && !interactable.IsGrabbed()) {
			_InteractGrab.ForceRelease();
			_InteractTouch.ForceStopTouching();
			// Touching is cleared and then forced onto this object so that AttemptGrab picks this
			// weapon rather than anything else the hand was touching.
			_InteractTouch.ForceTouch(gameObject);
			_InteractGrab.AttemptGrab();
			VRTK_ControllerReference controllerReference = VRTK_ControllerReference.GetControllerReference(_InteractGrab.gameObject);
			VRTK_ObjectAppearance.SetRendererHidden(controllerReference.model, gameObject);
		}
	}

	public void GetCapsuleData(out HandRockCollider.Capsule capsule)
	{
		// The capsule is filled straight from the serialized size fields and the resolved Center
		// transform.
		capsule.Radius = _Radius;
		capsule.Height = _Height;
		capsule.Center = Center;
	}
}
