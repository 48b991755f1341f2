/*
 * A VRTK interactable that caches the sibling Weapon on Start; its grab and ungrab overrides only
 * forward to the base behaviour.
 */
using UnityEngine;
using VRTK;

public class WeaponInteractor : VRTK_InteractableObject
{
    private Weapon weapon;

    // Use this for initialization
    void Start()
    {
        weapon = GetComponent<Weapon>();
    }

    public override void Grabbed(VRTK_InteractGrab currentGrabbingObject)
    {
        base.Grabbed(currentGrabbingObject);
    }

    public override void Ungrabbed(VRTK_InteractGrab previousGrabbingObject = null)
    {
        base.Ungrabbed(previousGrabbingObject);
    }
}
