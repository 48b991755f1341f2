/*
 * Rotates the player's play area while climbing with both hands by comparing the current vector
 * between the hands with the one at the last applied step. Initialise records the play area and
 * its rotation and sets the static TwoHandGrabbing flag, which ResetAction and OnDropAction clear.
 * On drop, a secondary hand still gripping is made to grab again with the climb swap override set;
 * otherwise the grabbed object is released.
 */
using UnityEngine;
using UnityEngine.XR;
using VRTK;
using VRTK.SecondaryControllerGrabActions;

public class TwoHandClimbGrabAction : VRTK_BaseGrabAction
{
	protected Quaternion _InitialPlayAreaRotation;
	protected Transform _PlayArea;
	public static bool TwoHandGrabbing = false;

	[Tooltip("The distance the secondary controller must move away from the original grab position before the secondary controller auto ungrabs the object.")]
	public float UngrabDistance = 1f;
	[Tooltip("Deadzone of rotation control in degrees")]
	public float Deadzone = 2.0f;

	public override void Initialise(VRTK_InteractableObject currentGrabbedObject, VRTK_InteractGrab currentPrimaryGrabbingObject, VRTK_InteractGrab currentSecondaryGrabbingObject, Transform primaryGrabPoint, Transform secondaryGrabPoint)
	{
		base.Initialise(currentGrabbedObject, currentPrimaryGrabbingObject, currentSecondaryGrabbingObject, primaryGrabPoint, secondaryGrabPoint);
		_PlayArea = VRTK_DeviceFinder.PlayAreaTransform();
		_InitialPlayAreaRotation = _PlayArea.transform.rotation;
		TwoHandGrabbing = true;
	}

	public override void ResetAction()
	{
		initialised = false;
		TwoHandGrabbing = false;
	}

	public override void OnDropAction()
	{
		initialised = false;
		TwoHandGrabbing = false;
		primaryGrabbingObject = null;
		primaryInitialGrabPoint = null;

		if (secondaryGrabbingObject.controllerEvents.gripPressed)
		{
			VRTK_PlayerClimb.Instance.swapOverride = true;
			secondaryGrabbingObject.AttemptGrab();
		}
		else
		{
			grabbedObject = null;
		}

		secondaryGrabbingObject = null;
		secondaryInitialGrabPoint = null;
	}

	public override void ProcessUpdate()
	{
		base.ProcessUpdate();
		if (initialised)
		{
			ControlPlayerRotation();
		}
	}

	public override void ProcessFixedUpdate()
	{
		base.ProcessFixedUpdate();
	}

	protected virtual void ControlPlayerRotation()
	{
		Vector3 oldVector = secondaryInitialGrabPoint.position - primaryInitialGrabPoint.position;
		Vector3 newVector = secondaryGrabbingObject.transform.position - primaryGrabbingObject.transform.position;

		float angle;
		Vector3 axis;
		Quaternion.FromToRotation(oldVector.normalized, newVector.normalized).ToAngleAxis(out angle, out axis);
		// ToAngleAxis gives 0 to 360 degrees, so this folds it into -180 to 180.
		if (angle > 180.0f)
		{
			angle -= 360.0f;
		}

		// Below the deadzone the grab points aren't re-baselined, so small hand motions add up
		// until they pass it.
		if (angle < Deadzone)
		{
			return;
		}

		Vector3 save = _PlayArea.transform.position;
		_PlayArea.transform.position = primaryGrabbingObject.transform.position;
		// The play area turns opposite to the hands at ten times the angle, eased toward the
		// target by Time.deltaTime * 4 per frame, about 0.044 at 90 frames per second. Its
		// position is saved and put back so only rotation changes.
		Quaternion deltaRotation = Quaternion.AngleAxis(-10.0f * angle, axis);
		_PlayArea.transform.rotation = Quaternion.Slerp(_PlayArea.transform.rotation, deltaRotation * _InitialPlayAreaRotation, Time.deltaTime * 4.0f);
		_PlayArea.transform.position = save;

		// Moving the initial grab points to the current hands makes the next frame measure only
		// new motion.
		secondaryInitialGrabPoint.position = secondaryGrabbingObject.transform.position;
		primaryInitialGrabPoint.position = primaryGrabbingObject.transform.position;
		_InitialPlayAreaRotation = _PlayArea.transform.rotation;

	}
}
