/*
 * Sends one haptic pulse through the sibling WeaponControllerInputVR on the frame the sibling
 * VRTK_InteractGrab goes from empty-handed to holding something. Both components are looked up
 * lazily. If either is missing, the script disables itself.
 */
using UnityEngine;
using VRTK;

/// <summary>
/// Pulses the controller haptics when the hand grabs something.
/// </summary>
public class GrabHaptics : MonoBehaviour
{
    private WeaponControllerInputVR _WeaponControllerInputVRInstance;
    private WeaponControllerInputVR _WeaponControllerInputVR
    {
        get
        {
            if (!_WeaponControllerInputVRInstance)
            {
                _WeaponControllerInputVRInstance = GetComponent<WeaponControllerInputVR>();
            }
            return _WeaponControllerInputVRInstance;
        }
    }
    private VRTK_InteractGrab _InteractGrabInstance;
    private VRTK_InteractGrab _InteractGrab
    {
        get
        {
            if (!_InteractGrabInstance)
            {
                _InteractGrabInstance = GetComponent<VRTK_InteractGrab>();
            }
            return _InteractGrabInstance;
        }
    }

    /// <summary>
    /// This is the previous frame's empty-handed flag. It starts false, so an object already held
    /// on the first frame produces no pulse.
    /// </summary>
    private bool _WasEmptyHanded;

    private void Update()
    {
        if (_WeaponControllerInputVR && _InteractGrab)
        {
            if (_WasEmptyHanded && _InteractGrab.emptyHanded == false)
            {
                _WeaponControllerInputVR.DoHapticPulse(1);
            }
            _WasEmptyHanded = _InteractGrab.emptyHanded;
        }
        else
        {
            this.enabled = false;
        }
    }
}
