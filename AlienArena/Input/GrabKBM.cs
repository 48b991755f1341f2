/*
 * Gives keyboard users a grab toggle: pressing F attempts a grab with an empty hand and otherwise
 * force-releases. If the hand ends up holding something while weapon slot 0 is selected and cannot
 * switch, it also fires.
 */
using UnityEngine;
using VRTK;

public class GrabKBM : MonoBehaviour
{

    VRTK_InteractGrab _Grabber;
    WeaponControllerInput _WeaponControllerInput;

    private void OnEnable()
    {
        // Components are looked up only if not already cached.
        if (!_Grabber)
        {
            _Grabber = GetComponent<VRTK_InteractGrab>();
        }
        if (!_WeaponControllerInput)
        {
            _WeaponControllerInput = GetComponent<WeaponControllerInput>();
        }
    }
    void Update()
    {
        
        if (Input.GetKeyDown(KeyCode.F))
        {
            // The fire check below reads emptyHanded again, so it sees the state after the grab or
            // release.
            if (_Grabber.emptyHanded)
            {
                _Grabber.AttemptGrab();
            } else
            {
                _Grabber.ForceRelease(false);
            } 

            // If the weapon can't switch, treat it as a TP
            if (!_Grabber.emptyHanded && _WeaponControllerInput.WeaponController.SelectedIndex == 0 &&
                !_WeaponControllerInput.WeaponController.ActiveWeapon.AllowWeaponSwitch())
            {
                // Fire
                _WeaponControllerInput.Fire();
            }
        }
    }
}
