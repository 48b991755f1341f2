/*
 * Handles keyboard-and-mouse input. Each frame it polls the mouse button and number keys for its
 * hand and forwards them to the base class's fire and select methods. An open pause menu blocks
 * new presses and weapon switches, but still lets a release through for a button held before the
 * pause.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VRTK;

//this sends the input to the controller

public class WeaponControllerInputKBM : WeaponControllerInput
{
    bool firingLeft = false;
    bool firingRight = false;
    private GameObject thisPauseMenu;

    // Update is called once per frame
    void Update()
    {
        if (!thisPauseMenu)
        {
            // Fetched once from the ArenaInputKBM on GameRules' AIKBM object.
            thisPauseMenu = GameRules.Instance.AIKBM.GetComponent<ArenaInputKBM>().pauseMenu;
        }

        // On the left hand, mouse button 0 fires and keys 1 to 3, top row or keypad, pick slots 0
        // to 2. The right hand uses button 1 and keys 4 to 6.
        if (Hand == Handed.Left)
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (thisPauseMenu.activeSelf)
                {
                    return;
                }
                firingLeft = true;
                Fire();
            }
            if (Input.GetMouseButtonUp(0))
            {
                // While paused, a release is passed on only if this hand's press was seen, so a
                // shot started before pausing is not left held.
                if (thisPauseMenu.activeSelf && !firingLeft)
                {
                    return;
                }
                firingLeft = false;
                ReleaseFire();
            }

            // This return also skips the right-hand block, which is harmless because each
            // component serves a single hand.
            if (thisPauseMenu.activeSelf)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                AttemptSelectWeapon(0);
            }
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
            {
                AttemptSelectWeapon(1);
            }
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
            {
                AttemptSelectWeapon(2);
            }
        }

        if (Hand == Handed.Right)
        {
            if (Input.GetMouseButtonDown(1))
            {
                if (thisPauseMenu.activeSelf)
                {
                    return;
                }
                firingRight = true;
                Fire();
            }

            if (Input.GetMouseButtonUp(1))
            {
                if (thisPauseMenu.activeSelf && !firingRight)
                {
                    return;
                }
                firingRight = false;
                ReleaseFire();
            }

            if (thisPauseMenu.activeSelf)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4))
            {
                AttemptSelectWeapon(0);
            }
            if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5))
            {
                AttemptSelectWeapon(1);
            }
            if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6))
            {
                AttemptSelectWeapon(2);
            }
        }
    }
}
