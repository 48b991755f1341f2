/*
 * Turns player input into calls on the WeaponController for the matching hand of the local
 * character. Subclasses supply the input source and attach their listeners through the virtual
 * hooks that OnEnable and OnDisable call.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VRTK;

//this sends the input to the controller

public class WeaponControllerInput : MonoBehaviour
{
    public Handed Hand;
    public enum Handed
    {
        Left,
        Right
    };

    WeaponController _controller;
    public WeaponController WeaponController
    {
        get
        {
            // Found lazily on the local character's LeftHand or RightHand child and registered
            // back as that controller's Input. It is null until GameRules and the local character
            // exist.
            if (_controller == null && GameRules.Instance != null && GameRules.Instance.LocalCharacterRenderer != null)
            {
               _controller = GameRules.Instance.LocalCharacterRenderer.transform.Find(Hand == Handed.Left ? "LeftHand" : "RightHand").GetComponent<WeaponController>();
                if (!_controller)
                {
                    return null;
                }
                _controller.Input = this;
            }
            return _controller;
        }
    }

    public void Fire()
    {
        WeaponController.FireActiveWeapon();
    }

    public void ReleaseFire()
    {
        WeaponController.ReleaseFireActiveWeapon();
    }

    public void AttemptNextWeapon()
    {
        // Next and previous rely on SelectedIndex wrapping, so stepping past either end loops
        // around. A switch is refused while the active weapon disallows it.
        if (WeaponController.ActiveWeapon.AllowWeaponSwitch())
        {
            WeaponController.SelectedIndex++;
        }
    }

    public void AttemptPreviousWeapon()
    {
        if (WeaponController.ActiveWeapon.AllowWeaponSwitch())
        {
            WeaponController.SelectedIndex--;
        }
    }

    public void AttemptSelectWeapon(int index)
    {
        if (WeaponController.ActiveWeapon.AllowWeaponSwitch())
        {
            // Indexes outside the list are ignored.
            if (index >= 0 && index < WeaponController.Weapons.Count)
            {
                WeaponController.SelectedIndex = index;
            }
        }
    }

    public virtual void SwitchWeaponUI()
    {

    }

    public virtual void SetupListeners()
    {

    }

    public virtual void CleanupListeners()
    {
    }

    void OnEnable()
    {
        // WeaponController disables its Input during each owned weapon morph, so listeners are
        // removed for the morph and added back when it ends.
        SetupListeners();
    }

    void OnDisable()
    {
        CleanupListeners();
    }
}
