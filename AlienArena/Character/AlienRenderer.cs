/*
 * Positions a character body after each frame's updates. For the locally owned instance, or when
 * there is no network peer, it does several steps in order. It shows or hides the skinned meshes
 * according to ShouldRenderLocalPlayer and places the body at the physics rigidbody's centre of
 * mass, turned to the headset's horizontal facing and shifted by the head position and Offset. It
 * then copies controller or weapon-handle poses onto the hand target transforms and raises
 * PostLocalPositioning. Other instances show every renderer and restore the neck scale. A
 * ragdolled character only has its renderers hidden. Local holds whichever instance last took the
 * local path.
 */
using UnityEngine;
using System.Collections.Generic;
using Networking;
using VRTK;

public class AlienRenderer : NetworkedComponent
{
	public static event System.Action PostLocalPositioning;
	public static AlienRenderer Local { get; internal set; }

	VRTK_TrackedHeadset _camera;
	public VRTK_TrackedHeadset VRCamera
	{
		get
		{
			// The cached headset is fetched again when it was destroyed, deactivated or disabled,
			// so a headset swap is picked up on the next access.
			if (!_camera || !_camera.gameObject.activeInHierarchy || !_camera.enabled)
			{
				_camera = GameObject.FindObjectOfType<VRTK_TrackedHeadset>();
			}

			return _camera;
		}
	}

	List<SkinnedMeshRenderer> _rend;
	public List<SkinnedMeshRenderer> Renderers
	{
		get
		{
			// The list is built on first use. If it is later found empty, it is refilled in place
			// rather than replaced, so callers holding the same list see the new entries.
			if (_rend == null)
			{
				_rend = new List<SkinnedMeshRenderer>(GetComponentsInChildren<SkinnedMeshRenderer>());
			}
			else if (_rend.Count == 0)
			{
				foreach (var item in GetComponentsInChildren<SkinnedMeshRenderer>())
				{
					_rend.Add(item);
				}
			}

			return _rend;
		}
	}

	public Vector3 Offset = new Vector3(0.0f, -0.45f, 0.0f);

	public bool ShouldRenderLocalPlayer;

	public Transform CameraTrans;
	public Transform LeftHandTarget;
	public Transform RightHandTarget;

	public Transform NeckBone;
	
	Transform _leftSrc;
	public Transform LeftSource
	{
		get
		{
			// Only the owning instance resolves a hand source. Otherwise this returns null, and
			// the local path then logs "No left", which can happen when that path runs only
			// because no network peer exists.
			if (NetID.Owned)
			{
				if (!_leftSrc)
				{
					GameObject g = VRTK_DeviceFinder.GetControllerLeftHand();

					if (g)
					{
						_leftSrc = g.transform;
					}
				}

				if (_leftSrc)
				{
					// When a local weapon is held by this hand and its model has a handle, the
					// handle's pose is used instead of the raw controller pose.
					WeaponController w = WeaponController.LocalWeapons.Find(c => c.HandTransform == _leftSrc);
					if (w && w.ActiveWeapon != null && w.ActiveWeapon.Model && w.ActiveWeapon.Model.Handle)
					{
						return w.ActiveWeapon.Model.Handle;
					}
				}

				return _leftSrc;
			}
			return null;
		}
	}
	
	Transform _rightSrc;
	public Transform RightSource
	{
		get
		{
			if (NetID.Owned)
			{
				if (!_rightSrc)
				{
					GameObject g = VRTK_DeviceFinder.GetControllerRightHand();

					if (g)
					{
						_rightSrc = g.transform;
					}
				}

				if (_rightSrc)
				{
					WeaponController w = WeaponController.LocalWeapons.Find(c => c.HandTransform == _rightSrc);
					if (w && w.ActiveWeapon != null && w.ActiveWeapon.Model && w.ActiveWeapon.Model.Handle)
					{
						return w.ActiveWeapon.Model.Handle;
					}
				}

				return _rightSrc;
			}
			return null;
		}
	}

	public bool DisableTracking;
	
	RagdollTrigger _trig;
	public RagdollTrigger Ragdoll
	{
		get
		{
			if (!_trig)
			{
				_trig = GetComponent<RagdollTrigger>();
			}
			return _trig;
		}
	}

	void LateUpdate()
	{
		if (DisableTracking)
		{
			return;
		}

		// While ragdolled, the body is hidden and none of the tracking below runs.
		if (Ragdoll && Ragdoll.Ragdoll)
		{
			for (int i = 0; i < Renderers.Count; i++)
			{
				if (Renderers[i])
				{
					Renderers[i].enabled = false;
				}
			}

			return;
		}

		// The local path is also taken offline, with no NetworkManager or no Peer, so
		// single-player uses the headset-driven placement.
		if (NetID.Owned || !NetworkManager.Instance || NetworkManager.Instance.Peer == null)
		{
			Local = this;
			
			Rigidbody rig = VRTK_BodyPhysics.bodyRigidbody;

			// Without a body rigidbody the method returns before renderers or any transform are
			// touched.
			if (!rig)
			{
				return;
			}

			for (int i = 0; i < Renderers.Count; i++)
			{
				if (Renderers[i])
				{
					Renderers[i].enabled = ShouldRenderLocalPlayer;
				}
			}

			Transform trans = rig.transform;
			Vector3 cameraPos = VRCamera.transform.position;
			Quaternion cameraRot = VRCamera.transform.rotation;

			CameraTrans.position = cameraPos;
			CameraTrans.rotation = cameraRot;

			Transform myTransform = transform;

			myTransform.position = rig.worldCenterOfMass;

			// Projecting the headset forward onto the plane perpendicular to the rig's up makes
			// the body turn with the head's yaw but not tilt with its pitch.
			Vector3 forward = Vector3.ProjectOnPlane(VRCamera.transform.forward, trans.up).normalized;

			myTransform.rotation = Quaternion.LookRotation(forward, trans.up);
			
			// The local instance collapses the neck bone and everything under it. The remote
			// branch sets it back to one.
			NeckBone.localScale = Vector3.zero;
			
			Vector3 headLocalPos = NeckBone.InverseTransformPoint(cameraPos);
			
			// Offset is applied along the body's own axes. With the default (0, -0.45, 0), the
			// body drops 0.45 units along myTransform.up after the head correction.
			myTransform.position += headLocalPos + (myTransform.forward * Offset.z) + (myTransform.up * Offset.y) + (myTransform.right * Offset.x);

			Transform leftTrans;
			if (leftTrans = LeftSource)
			{
				LeftHandTarget.position = leftTrans.position;
				LeftHandTarget.rotation = leftTrans.rotation;
			}
			else
			{
				Debug.Log("No left", this);
			}

			Transform rightTrans;
			if (rightTrans = RightSource)
			{
				RightHandTarget.position = rightTrans.position;
				RightHandTarget.rotation = rightTrans.rotation;
			}
			else
			{
				Debug.Log("No right", this);
			}

			// Subscribers run only after the body and both hand targets have been placed for this
			// frame.
			if (PostLocalPositioning != null)
			{
				PostLocalPositioning();
			}
		}
		else
		{
			// Remote instances re-enable every renderer each frame, undoing any local or ragdoll
			// hiding.
			for (int i = 0; i < Renderers.Count; i++)
			{
				Renderers[i].enabled = true;
			}

			NeckBone.localScale = Vector3.one;
		}
	}
}
