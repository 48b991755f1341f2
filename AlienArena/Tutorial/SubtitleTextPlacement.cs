/*
 * Keeps a subtitle floating where it was placed while it always faces away from the player's
 * headset. On enable it leaves an empty tracker object at its original local pose under its
 * original parent and detaches itself. Each LateUpdate it copies the tracker's world position and
 * turns about the player's up axis. Disabling destroys the tracker.
 */
using UnityEngine;
using VRTK;

public class SubtitleTextPlacement : MonoBehaviour
{
	Transform _tracker, _trans;
	Transform oldParent;

	public float Speed = 8f;

	public Transform trans
	{
		get
		{
			if(!_trans)
			{
				_trans = transform;
			}
			return _trans;
		}
	}

	void OnEnable()
	{
		if(!_tracker)
		{
			GameObject go = new GameObject("[SubtitleTextTracker] " + name);
			_tracker = go.transform;
			// The parent is recorded only once, because after the first enable the object has no
			// parent and re-enabling must rebuild the tracker under the original one.
			if(!oldParent)
			{
				oldParent = trans.parent;
			}
			_tracker.parent = oldParent;
			_tracker.localPosition = trans.localPosition;
			_tracker.localRotation = trans.localRotation;
			_tracker.localScale = trans.localScale;
			trans.parent = null;
		}
	}

	void OnDisable()
	{
		Destroy(_tracker.gameObject);
	}

	void LateUpdate()
	{
		// Uses the body rigidbody's up axis when VRTK has one, otherwise the play area's.
		Transform trackingObject = VRTK_BodyPhysics.bodyRigidbody != null ? VRTK_BodyPhysics.bodyRigidbody.transform : VRTK_DeviceFinder.PlayAreaTransform();

		trans.position = _tracker.position;

		// Projecting onto the up plane removes height difference, so the subtitle only turns about
		// up and stays upright.
		Vector3 awayFromHead = Vector3.ProjectOnPlane(trans.position - VRTK_DeviceFinder.HeadsetCamera().position, trackingObject.up);
		trans.rotation = Quaternion.LookRotation(awayFromHead, trackingObject.up);
	}
}
