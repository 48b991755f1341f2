using System.Collections.Generic;
using UnityEngine;
using TMPro;
using VRTK;
using UnityEngine.UI;

// The KBM weapon switcher controller that manages both lists
// and the info overlay
public class WeaponSwitchController : MonoBehaviour
{
    public WeaponSwitchList LeftSide;
    public WeaponSwitchList RightSide;
    public TextMeshProUGUI LeftWeaponText;
    public TextMeshProUGUI RightWeaponText;

    WeaponController _left;
    WeaponController _right;

    #region WeaponControllers
    public WeaponController LeftController
    {
        get
        {
            if (!_left)
            {
                // Find the left controller object
                foreach (WeaponController wc in WeaponController.LocalWeapons)
                {
                    if (wc.Hand == SDK_BaseController.ControllerHand.Left)
                    {
                        _left = wc;
                    }
                }
            }
            return _left;
        }
    }
    public WeaponController RightController
    {
        get
        {
            if (!_right)
            {
                // Find the right controller object
                foreach (WeaponController wc in WeaponController.LocalWeapons)
                {
                    if (wc.Hand == SDK_BaseController.ControllerHand.Right)
                    {
                        _right = wc;
                    }
                }
            }
            return _right;
        }
    }
    #endregion

    private void OnEnable()
    {
    }
    private void OnDisable()
    {
    }

    // Mechanic for switching and displaying the weapon list.
    // List:
    // When weapon slots are being switched, it will appear.
    // List will disappear automatically after 1.5s 


    private float HideTime = -1.0f;
    void Update()
    {
        // Don't do anything until the weapon controllers have initialized.
        if (!LeftController || !RightController)
        {
            return;
        }
         // HIDING OF THE WEAPON LIST
        if (Time.timeSinceLevelLoad >= HideTime && LeftSide.gameObject.activeInHierarchy)
        {
            HideTime = -1.0f;
            LeftSide.gameObject.SetActive(false);
            RightSide.gameObject.SetActive(false);
        }
        // Display weapon list while morphing for SURE, because you need to see the morph process
        if (LeftController.IsMorphing || RightController.IsMorphing)
        {
            if (!LeftSide.gameObject.activeInHierarchy)
            {
                LeftSide.gameObject.SetActive(true);
                LeftSide.InitializeList(LeftController, 1);
            }
            if (!RightSide.gameObject.activeInHierarchy)
            {
                RightSide.gameObject.SetActive(true);
                RightSide.InitializeList(RightController, 4);
            }
            LeftWeaponText.text = "Left Hand";
            RightWeaponText.text = "Right Hand";
            HideTime = Time.timeSinceLevelLoad + 1.5f;
        }
        if (Input.GetKey(KeyCode.Keypad1) || Input.GetKey(KeyCode.Keypad2) || Input.GetKey(KeyCode.Keypad3) ||
            Input.GetKey(KeyCode.Keypad4) || Input.GetKey(KeyCode.Keypad5) || Input.GetKey(KeyCode.Keypad6) ||
            Input.GetKey(KeyCode.Alpha1) || Input.GetKey(KeyCode.Alpha2) || Input.GetKey(KeyCode.Alpha3) ||
            Input.GetKey(KeyCode.Alpha4) || Input.GetKey(KeyCode.Alpha5) || Input.GetKey(KeyCode.Alpha6))
        {
            if (!LeftSide.gameObject.activeInHierarchy)
            {
                LeftSide.gameObject.SetActive(true);
                LeftSide.InitializeList(LeftController, 1);
            }
            if (!RightSide.gameObject.activeInHierarchy)
            {
                RightSide.gameObject.SetActive(true);
                RightSide.InitializeList(RightController, 4);
            }
            LeftWeaponText.text = "Left Hand";
            RightWeaponText.text = "Right Hand";
            HideTime = Time.timeSinceLevelLoad + 1.5f;
        }
        else if (Time.timeSinceLevelLoad >= HideTime)
        {
            // Overlay for weapon text
            //  if list not activated, display text change
            if (!LeftSide.gameObject.activeInHierarchy && LeftController.ActiveWeapon != null)
            {
                LeftWeaponText.text = LeftController.ActiveWeapon.DisplayName;
            }
            if (!RightSide.gameObject.activeInHierarchy && RightController.ActiveWeapon != null)
            {
                RightWeaponText.text = RightController.ActiveWeapon.DisplayName;
            }
        }
    }
}
