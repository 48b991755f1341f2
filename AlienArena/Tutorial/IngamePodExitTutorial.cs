/*
 * Guides the local player in a live match, through subtitle text and controller images, from
 * escaping their pod to grappling into the arena, then counts down to the fight.
 * TutorialImplementation loads the sprites, waits for the headset camera and the local
 * FreezeUntilGrab, and creates a subtitle prefab under the camera. It then runs WaitForEscape and
 * WaitForGrapple in that order and destroys the subtitle afterwards. Both phases poll game state
 * once per frame and rewrite the shared SubtitleText and SubtitleImage fields, so those fields
 * must be assigned before either phase starts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRTK;
using TMPro;
using Weapons;
using Networking;

public class IngamePodExitTutorial : BaseTutorial
{
    /// <summary>
    /// Loaded at the start of TutorialImplementation: the grip and no-highlight pair drive the grab
    /// prompt, the trigger image the tether prompt, and the touchpad image the equip and pull
    /// prompts.
    /// </summary>
    private Sprite controllerNoHighlight;
    private Sprite controllerGripHighlight;
    private Sprite controllerTriggerHighlight;
    private Sprite controllerTouchpadHighlight;

    /// <summary>
    /// Both come from the instantiated subtitle prefab and are written by every phase coroutine, so
    /// the phases can only run after setup has assigned them.
    /// </summary>
    private ChangeSprite SubtitleImage;
    private TextMeshPro SubtitleText;

    protected override IEnumerator TutorialImplementation()
    {
        controllerNoHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wall buttons showing but nothing highlighted");
        controllerGripHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wgrip buttons highlighted");
        controllerTriggerHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wtrigger highlighted");
        controllerTouchpadHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/touchpad highlighted");

        // The headset camera is needed as the subtitle's parent, and WaitForEscape dereferences
        // LocalPlayerFreeze every frame without a null check, so both must exist first.
        yield return WaitFor(() => VRTK_DeviceFinder.HeadsetCamera()
                                && FreezeUntilGrab.LocalPlayerFreeze);

        // Create and set up prompt
        GameObject subtitleObj = Object.Instantiate(
            Resources.Load<GameObject>("Prefabs/Tutorial/SubtitleText"),
            parent: VRTK_DeviceFinder.HeadsetCamera()
        );
        SubtitleText = subtitleObj.GetComponent<TextMeshPro>();
        SubtitleText.text = string.Empty;
        // includeInactive is true so a ChangeSprite on a disabled child is still found.
        SubtitleImage = subtitleObj.GetComponentInChildren<ChangeSprite>(includeInactive: true);

        yield return WaitForEscape();
        yield return WaitForGrapple();
        
        // Runs only after WaitForGrapple returns, which includes the three-second "Fight!" hold.
        Object.Destroy(subtitleObj);
    }

    private IEnumerator WaitForEscape()
    {
        // Becomes true once the player has reached Grabbing, so a later fall back to Frozen shows
        // the "Too slow!" variant.
        bool hasGrabbed = false;

        // prevState lets the loop skip rewriting the prompt while the state is unchanged and the
        // player faces forward. Traced: facing forward in Frozen, the first frame differs from
        // Loading and writes the prompt, and later frames skip. Turning around shows "Turn Around"
        // and sets Invalid; turning back then differs from Invalid, so the prompt is written
        // again.
        var prevState = FreezeUntilGrab.FreezeState.Loading;
        while (FreezeUntilGrab.LocalPlayerFreeze.State != FreezeUntilGrab.FreezeState.Escaped)
        {
            // wait until they aim it in the right direction
            if (FreezeUntilGrab.LocalPlayerFreeze.State == prevState
                && Vector3.Dot(FreezeUntilGrab.LocalPlayerFreeze.PodForward, new Vector3(Camera.main.transform.forward.x, 0, Camera.main.transform.forward.z)) > 0)
            {
                yield return null;
                continue;
            }

            // Aimed the wrong way
            if (FreezeUntilGrab.LocalPlayerFreeze.State == FreezeUntilGrab.FreezeState.Frozen
                && Vector3.Dot(FreezeUntilGrab.LocalPlayerFreeze.PodForward, new Vector3(Camera.main.transform.forward.x, 0, Camera.main.transform.forward.z)) < 0)
            {
                SubtitleText.text = "Turn Around";
                SubtitleImage.Clear();
                yield return null;
                // Set after the yield so that on the next frame, even facing forward, the first
                // test fails and the proper prompt replaces "Turn Around".
                prevState = FreezeUntilGrab.FreezeState.Invalid;
                continue;
            }

            // Aimed correct, display messages
            switch (FreezeUntilGrab.LocalPlayerFreeze.State)
            {
                case FreezeUntilGrab.FreezeState.Frozen:
                    // The keyboard prompt leaves SubtitleImage as it was.
                    if (ArenaInputKBM.IsKBM)
                    {
                        SubtitleText.text = "Press [Space] to exit your pod.";
                    }
                    else
                    {
                        if (hasGrabbed)
                            SubtitleText.text = "Too slow!  Reach forward and use the grip button to grab the bar.";
                        else
                            SubtitleText.text = "Reach forward and use the grip button to grab the bar.";
                        SubtitleImage.SetSprites(new List<Sprite> { controllerNoHighlight, controllerGripHighlight });
                    }
                    break;
                case FreezeUntilGrab.FreezeState.Grabbing:
                    hasGrabbed = true;
                    SubtitleText.text = "Pull yourself forward quickly and let go.";
                    SubtitleImage.Clear();
                    break;
            }
            // States with no case, such as Loading, leave the text untouched but still update
            // prevState.
            prevState = FreezeUntilGrab.LocalPlayerFreeze.State;
            yield return null;
        }
    }

    private IEnumerator WaitForGrapple()
    {
        // Set at the end of each outer pass that did not finish, so a second attempt shows the
        // "You missed!" text.
        bool hasGrappled = false;

        // The inner loops have complementary conditions, so they step through equip, aim, release
        // and pull as the state advances. If the state regresses, for example the tether drops or
        // the grapple is unequipped, the outer loop starts again from the equip check.
        while (!PlayerInArena)
        {

            while (!PlayerInArena && !IsAGrappleEquipped)
            {
                if (ArenaInputKBM.IsKBM)
                {
                    SubtitleText.text = "Press [1] or [4] to equip Grapple in your left or right hand";
                }
                else
                {
                    SubtitleText.text = "Equip Grapple by pressing left on the touchpad";
                    SubtitleImage.SetSprite(controllerTouchpadHighlight);
                }

                yield return null;
            }

            while (!PlayerInArena && !IsAnyGrappleTethered && !IsAnyGrapplePreviewing && IsAGrappleEquipped)
            {
                if (ArenaInputKBM.IsKBM)
                {
                    if (hasGrappled)
                        SubtitleText.text = "You missed!  Hold down the mouse button corresponding to your Grapple hand to prepare the tether...";
                    else
                        SubtitleText.text = "Hold down the mouse button corresponding to your Grapple hand to prepare the tether...";
                }
                else
                {
                    if (hasGrappled)
                        SubtitleText.text = "You missed!  Hold down the trigger on your Grapple hand to prepare the tether...";
                    else 
                        SubtitleText.text = "Hold down the trigger on your Grapple hand to prepare the tether...";
                    SubtitleImage.SetSprite(controllerTriggerHighlight);
                }

                yield return null;
            }

            while (!PlayerInArena && !IsAnyGrappleTethered && IsAnyGrapplePreviewing && IsAGrappleEquipped)
            {
                if (ArenaInputKBM.IsKBM)
                {
                    SubtitleText.text = "Aim at a rock and release the mouse button while the preview is blue to attach the tether";
                }
                else
                {
                    SubtitleText.text = "Aim at a rock and release the trigger while the preview is blue to attach the tether";
                    SubtitleImage.SetSprite(controllerNoHighlight);
                }

                yield return null;
            }
            
            // Ends when the tether drops, the grapple is unequipped or the player enters the
            // arena.
            while (!PlayerInArena && IsAnyGrappleTethered && IsAGrappleEquipped)
            {
                if (ArenaInputKBM.IsKBM)
                {
                    SubtitleText.text = "Hold [W] to pull yourself towards the rock";
                }
                else
                {
                    SubtitleText.text = "Hover upwards on the touchpad to pull yourself towards the rock";
                    SubtitleImage.SetSprite(controllerTouchpadHighlight);
                }

                yield return null;
            }

            hasGrappled = true;

            yield return null;
        }

        SubtitleImage.Clear();

        // Counts both players, so the countdown starts only once the opponent is in as well.
        while (InvulnerabilityHandler.PlayersInArena < 2)
        {
            SubtitleText.text = "Waiting for your opponent to enter the Arena...";
            yield return null;
        }

        // Starting at infinity forces at least one pass. Each frame recomputes the remainder, e.g.
        // EndTime 12 with network time 9 shows "3.0", and the loop ends once the result is zero or
        // below.
        float timeLeft = float.PositiveInfinity;
        while (timeLeft > 0)
        {
            timeLeft = InvulnerabilityHandler.Instance.EndTime - NetworkTime.timeSinceLevelLoad;
            SubtitleText.text = "You are invincible!  Match begins in " + timeLeft.ToString("0.0") + " seconds...";

            yield return null;
        }

        SubtitleText.text = "Fight!";
        // Holds "Fight!" for three seconds before the caller destroys the subtitle.
        yield return new WaitForSeconds(3);
    }

    /// <summary>
    /// Returns true for every level index, whereas MainGameTutorial returns false for the arena.
    /// </summary>
    public override bool ShouldStopOnLevelLoad(int level)
    {
        return true;
    }
}
