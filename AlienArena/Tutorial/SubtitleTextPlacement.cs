using UnityEngine;
using VRTK;

public class SubtitleTextPlacement : MonoBehaviour
{
	Transform _temp, _trans;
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
		if(!_temp)
		{
			GameObject go = new GameObject("[SubtitleTextTracker] " + name);
			_temp = go.transform;
			if(!oldParent)
			{
				oldParent = trans.parent;
			}
			_temp.parent = oldParent;
			_temp.localPosition = trans.localPosition;
			_temp.localRotation = trans.localRotation;
			_temp.localScale = trans.localScale;
			trans.parent = null;
		}
	}

	void OnDisable()
	{
		Destroy(_temp.gameObject);
	}

	void LateUpdate()
	{
		Transform trackingObject = VRTK_BodyPhysics.bodyRigidbody != null ? VRTK_BodyPhysics.bodyRigidbody.transform : VRTK_DeviceFinder.PlayAreaTransform();

		Vector3 pos = _temp.position;
		trans.position = pos;

		Vector3 pos2 = Vector3.ProjectOnPlane(trans.position - VRTK_DeviceFinder.HeadsetCamera().position, trackingObject.up);
		trans.rotation = Quaternion.LookRotation(pos2, trackingObject.up);
	}
}
