/*
 * Runs a voiced, step-by-step tutorial. It fades the view to black, loads the arena scene, creates
 * a voice-over AudioSource and a subtitle prefab parented to the headset, then fades back in. It
 * then runs the controller, locomotion and weapon lessons in sequence before fading out and
 * returning to the main menu. Each lesson pairs Say, which plays a clip and passes text to
 * TutorialSay, with SubtitleText and SubtitleImage prompts, and polls player state every frame
 * through base-class properties. _voSource must exist before any Say or WaitForSayComplete, and
 * the subtitle fields before any lesson. Weapon spawns are blocked throughout.
 */
using System.Collections;
using UnityEngine;
using VRTK;
using UnityEngine.SceneManagement;
using TMPro;
using Weapons;

public class MainGameTutorial : BaseTutorial
{
    /// <summary>
    /// Created in TutorialImplementation after the arena scene load; StopVO, PlayVO and
    /// WaitForSayComplete all use it, so none may run before then.
    /// </summary>
    private AudioSource _voSource;
    private Sprite controllerNoHighlight;
    private Sprite controllerGripHighlight;
    private Sprite controllerTriggerHighlight;
    private Sprite controllerTouchpadHighlight;
    /// <summary>
    /// Tutorial graphics loaded together with the controller sprites in TutorialImplementation,
    /// after the subtitle object exists.
    /// </summary>
    private Sprite grapple_reachable;
    private Sprite grapple_both_hands_full;
    private Sprite grab_rock;
    private Sprite grab_bar;
    private Sprite bar_nothing;
    private Sprite climb_on_rock;
    private Sprite grapple_on_rock;
    private Sprite move_toward_rock;

    private ChangeSprite SubtitleImage;
    private TextMeshPro SubtitleText;

    private void StopVO()
    {
        _voSource.Stop();
    }

    /// <summary>
    /// Stopping first means a new line always cuts off whatever clip is still playing before the
    /// clip is swapped.
    /// </summary>
    private void PlayVO(string path)
    {
        StopVO();
        _voSource.clip = SoundManager.LoadSound(path);
        _voSource.Play();
    }

    private void Initialize()
    {
        // Loads the arena by path; ShouldStopOnLevelLoad returns false for the arena id, so this
        // load does not end the tutorial.
        SceneManager.LoadScene("Content/Scenes/ArenaScene");
    }

    private void Shutdown()
    {
        // Unused assets are unloaded before the main menu scene is loaded.
        Resources.UnloadUnusedAssets();
        SceneManager.LoadScene(SceneList.MainMenuScene);
    }

    /// <summary>
    /// Starts the audio and text together without waiting; callers that need the line to finish
    /// follow it with WaitForSayComplete.
    /// </summary>
    private void Say(string sound, string text)
    {
        PlayVO(sound);
        TutorialSay(text);
    }

    /// <summary>
    /// The wait is measured from this call, not from when the clip began, in scaled time. A 6.5 s
    /// clip with 0.5 padding waits 7 s, so a call made later than Say waits longer than the audio
    /// that remains.
    /// </summary>
    private IEnumerator WaitForSayComplete(float padding = 0f)
    {
        yield return new WaitForSeconds(_voSource.clip.length + padding);
    }

    public override bool BlockWeaponSpawns()
    {
        return true;
    }

    protected override IEnumerator TutorialImplementation()
    {
        // Fades from transparent to opaque black over 2 s, and the realtime wait matches that fade
        // regardless of the time scale.
        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 0));
        VR_UI_Overlay.CrossfadeOverlayAlpha(1f, 2f);
        yield return new WaitForSecondsRealtime(2f);

        Initialize();
        // One frame passes after the scene change before the VO source is created and the headset
        // camera is checked.
        yield return null; // Wait for Awakes

        GameObject voSrcObj = new GameObject("Tutorial VO Source");
        _voSource = voSrcObj.AddComponent<AudioSource>();

        // Wait until loaded
        yield return WaitFor(() => VRTK_DeviceFinder.HeadsetCamera());

        // Create and set up prompt
        GameObject subtitleObj = Object.Instantiate(
            Resources.Load<GameObject>("Prefabs/Tutorial/SubtitleText"),
            parent: VRTK_DeviceFinder.HeadsetCamera()
        );
        controllerNoHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wall buttons showing but nothing highlighted");
            controllerGripHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wgrip buttons highlighted");
            controllerTriggerHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/Controller wtrigger highlighted");
            controllerTouchpadHighlight = Resources.Load<Sprite>("Sprites/ControllerImages/touchpad highlighted");
            grapple_reachable = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/blue grapple reachable");
            grapple_both_hands_full = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/cannot grapple both hands full");
            grab_rock = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/grab rock");
            grab_bar = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/reach green bar");
            bar_nothing = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/green bar doing nothing");
            climb_on_rock = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/climb on rock");
            grapple_on_rock = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/grapple on rock");
            move_toward_rock = Resources.Load<Sprite>("Sprites/TutorialGraphicsTrans/move toward a rock");
        SubtitleText = subtitleObj.GetComponent<TextMeshPro>();
        SubtitleText.text = string.Empty;
        SubtitleImage = subtitleObj.GetComponentInChildren<ChangeSprite>(includeInactive: true);

        // Display text
        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 1f));
        // The overlay is snapped to opaque black, then faded to clear over 2 s, revealing the
        // loaded arena.
        VR_UI_Overlay.CrossfadeOverlayAlpha(0f, 2f);
        yield return new WaitForSecondsRealtime(2f);

        // Wait until player spawns
        yield return WaitFor(() => playerRig);

        // Waits for the intro line to finish, then runs the lessons in a fixed order, each as a
        // nested coroutine.
        Say("Sounds/VO/Tutorial/VO_Tut_ArenaIntro", "Welcome to the Arena!  My job is to help get you in tip-top shape, ready to fight for glory and honor and all that heroic stuff.");
        yield return WaitForSayComplete();
        yield return ControllerTutorial();
        yield return LocomotionTutorial();
        yield return WeaponTutorial();
        Say("Sounds/VO/Tutorial/VO_Tut_Signoff", "That's all I have for you.  Now go find someone to fight!  This is an arena, after all!");
        yield return WaitForSayComplete();

        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 1f));
        // Fades to black before Shutdown switches scenes.
        VR_UI_Overlay.CrossfadeOverlayAlpha(1f, 2f);
        yield return new WaitForSecondsRealtime(2f);

        Shutdown();
    }

    public override bool ShouldStopOnLevelLoad(int level)
    {
        // Any level other than the arena id returns true, including the main menu that Shutdown
        // loads.
        return level != SceneList.ArenaID;
    }

    private IEnumerator ControllerTutorial()
    {
        // With no hands it waits for at least one, then falls into the one-hand check, since the
        // count may still be exactly one.
        if (ConnectedHandCount == 0)
        {
            Say("Sounds/VO/Tutorial/VO_Tut_NoHands", "Oh my god your hands are gone!  How did you even get here?  Make sure your controllers are connected before attempting to fight.");
            yield return WaitFor(() => ConnectedHandCount > 0);
            Say("Sounds/VO/Tutorial/VO_Tut_MuchBetter", "Much better!");
        }

        if (ConnectedHandCount == 1)
        {     
            Say("Sounds/VO/Tutorial/VO_Tut_MissingOneHand", "You seem to be missing a hand, there.  Make sure both of your controllers are connected before attempting to fight.  Or, if you're only going to use one hand, press the menu button.");
            yield return WaitForSayComplete();
            bool skipping = false;
            // Polls every frame until a second controller connects or any controller reports
            // ButtonTwoPress, which opts into one-handed play.
            while (ConnectedHandCount <= 1 && !skipping)
            {
                foreach (VRTK_ControllerEvents controllerEvents in Object.FindObjectsOfType<VRTK_ControllerEvents>())
                {
                    if (controllerEvents.IsButtonPressed(VRTK_ControllerEvents.ButtonAlias.ButtonTwoPress))
                    {
                        skipping = true;
                        Say("Sounds/VO/Tutorial/VO_Tut_SuitYourself", "Suit yourself!");
                        yield return WaitForSayComplete();
                    }
                }
                yield return null;
            }
            if (!skipping)
            {
                Say("Sounds/VO/Tutorial/VO_Tut_MuchBetter", "Much better!");
            }
        }
    }

    private IEnumerator LocomotionTutorial()
    {
        // Keyboard players get only the text; both paths then wait for the rig to be released in
        // the same way.
        if (ArenaInputKBM.IsKBM)
        {
            SubtitleText.text = "Press [Space] to exit your pod";
        }
        else
        {
            Say("Sounds/VO/Tutorial/VO_Tut_GrabTheBarPls", "Now, the Arena is a zero-gravity chamber.  That means, if you're not careful, you can get stuck drifting.  Nobody wants that, so we've given you a handy-dandy grapple tool.");
            yield return WaitForSayComplete();
            SubtitleText.text = "Reach forward and hold down the grip button while touching the bar in front of you to grab it";
            SubtitleImage.SetSprites(bar_nothing, grab_bar, controllerGripHighlight);
            Say("Sounds/VO/Tutorial/VO_Tut_GripToGrab", "You can use the grapple tool to grab onto things by touching them and pressing the grip button.  Go ahead and try that now!");
        }

        // The rig is held with RigidbodyConstraints.FreezeAll in the pod, so any other constraint
        // value means the player has been released.
        yield return WaitFor(() => playerRig.constraints != RigidbodyConstraints.FreezeAll);

        SubtitleImage.Clear();
        Say("Sounds/VO/Tutorial/VO_Tut_PostGrabBar", "Now, pull yourself forwards quickly and let go!  Don't worry, you won't get stuck on it!");
        SubtitleText.text = "Pull yourself forward quickly and let go of the grip button to launch yourself forward";
        SubtitleImage.SetSprite(grab_bar);

        Vector3 spawnPosition = playerRig.transform.position;

        bool isSuccessfulyPast = false;
        // Each pass waits until the headset z is above -4.2. The attempt counts as failed only if
        // PlayerMovingFasterThan(1f) is false and z is still below -3.2. For example, z -4.0 at
        // slow speed fails; z -4.0 while moving fast passes; z -3.0 passes at any speed.
        while (!isSuccessfulyPast)
        {
            yield return WaitFor(() => VRTK_DeviceFinder.HeadsetCamera()
                                    && VRTK_DeviceFinder.HeadsetCamera().position.z > -4.2f);
            if (!PlayerMovingFasterThan(1f))
            {
                if (VRTK_DeviceFinder.HeadsetCamera().position.z < -3.2f)
                {
                    Say("Sounds/VO/Tutorial/VO_Tut_NotEnoughBarspeed", "Oh no, you didn't pull yourself hard enough!  Try again...  you need to throw yourself forward with enough force to get past the bend up ahead!");
                    // Waits 4 s so the message plays, then re-enables the local FreezeUntilGrab
                    // before the next attempt.
                    yield return new WaitForSeconds(4);
                    FreezeUntilGrab.LocalPlayerFreeze.enabled = true;
                    yield return null;
                    continue;
                }
            }
            isSuccessfulyPast = true;
            break;
        }
        SubtitleText.text = string.Empty;
        SubtitleImage.Clear();

        Say("Sounds/VO/Tutorial/VO_Tut_PostPullFromBar", "Nice!  Now, you can use the grapple for more than just grabbing things.  You can also use it to tether yourself to remote objects.  While tethered, you can use the touchpad to pull yourself towards or push yourself away from it.  Let's try that now!  If you don't mind, go ahead and squeeze the trigger.");
        yield return WaitForSayComplete();
        SubtitleText.text = "Hold down either trigger to prepare your tether...";
        SubtitleImage.SetSprite(controllerTriggerHighlight);
        yield return WaitFor(() => IsAnyGrapplePreviewing);

        Say("Sounds/VO/Tutorial/VO_Tut_BeamPreview", "Nice!  That little beam shows you what the tether would connect to if you were to release it right now.  If the beam is green, that means you're in range and can connect!  Yellow means that you're out of range of your target.  Go ahead and point at that close rock until it turns green and release the trigger!");
        SubtitleText.text = "Aim at a rock until the beam is blue, then release the trigger";
        SubtitleImage.SetSprite(grapple_on_rock);
        // Waits for the preview to end, which is when the trigger is released.
        yield return WaitFor(() => !IsAnyGrapplePreviewing);

        // Each pass waits one frame after the preview ends before checking for a tether. On a miss
        // it shows the prompts again and waits for a new preview, then loops to await that
        // release.
        while (!IsAnyGrappleTethered)
        {
            yield return WaitFor(() => !IsAnyGrapplePreviewing);
            yield return null;
            if (!IsAnyGrappleTethered)
            {
                Say("Sounds/VO/Tutorial/VO_Tut_MissedRock", "Oh no, you missed!  Make sure you're pointing at a rock.");
                SubtitleText.text = "Hold down either trigger to prepare your tether...";
                SubtitleImage.SetSprite(controllerTriggerHighlight);
                yield return WaitFor(() => IsAnyGrapplePreviewing);
                Say("Sounds/VO/Tutorial/VO_Tut_BeamPreviewAfterFail", "That little beam shows you what the tether would connect to if you were to release it right now.  If the beam is green, that means you're in range and can connect!  Yellow means that you're out of range of your target.  Go ahead and point at that close rock until it turns green and release the trigger!");
                SubtitleText.text = "Aim at a rock until the beam is blue, then release the trigger";
                SubtitleImage.SetSprite(grapple_on_rock);
            }
            else
            {
                break;
            }
        }

        // Ensures "Nice, you're connected!" plays only on the first pass of the loop.
        bool hasSaidNice = false;
        SubtitleImage.Clear();
        SubtitleText.text = string.Empty;
        // Repeats until the player reaches the arena. While tethered it shows the pull hint and
        // waits until the tether drops or the arena is reached; if the player is still outside, it
        // treats this as an early release and waits for a new tether or arrival.
        while (!PlayerInArena)
        {
            if (!hasSaidNice)
            {
                Say("Sounds/VO/Tutorial/VO_Tut_NiceConnected", "Nice, you're connected!");
                yield return WaitForSayComplete();
                hasSaidNice = true;
            }
            yield return null;

            if (IsAnyGrappleTethered)
            {
                // This hint plays again each time a new tether is established.
                Say("Sounds/VO/Tutorial/VO_Tut_PullForwardHint", "You can pull yourself forward by either physically pulling your arm in the direction of the tether or by resting your finger upwards on the touchpad.");
                yield return null;
                SubtitleImage.SetSprites(move_toward_rock);
                SubtitleText.text = "Pull yourself into the arena by hovering the top part of the touchpad or yanking yourself forward with your arm";
                while (IsAnyGrappleTethered && !PlayerInArena)
                {
                    yield return null;
                }
            }
            
            if (!PlayerInArena)
            {
                Say("Sounds/VO/Tutorial/VO_Tut_ReleasedEarly", "Oh no, you released too early!  Pressing the trigger again releases the tether - only press the trigger once when you're trying to attach!");
                SubtitleText.text = "Tether yourself onto a rock";
                SubtitleImage.SetSprite(grapple_on_rock);
                yield return WaitFor(() => IsAnyGrappleTethered || PlayerInArena);
            }

            yield return null;
        }

        SubtitleText.text = string.Empty;
        SubtitleImage.Clear();

        // The rock-grab and two-handed rotate steps run only on VR controllers.
        if (!ArenaInputKBM.IsKBM)
        {
            SubtitleImage.SetSprites(grab_rock, controllerGripHighlight);

            SubtitleText.text = "Use the grip button to grab the rock, just like the bar from earlier";
            Say("Sounds/VO/Tutorial/VO_Tut_HandRockGrab", "Nice, you pulled yourself into the Arena!  Now, put your hand on the rock and squeeze the grip button.  You can use your grapple to climb around on the rock, as well as throwing yourself off when you're ready to move.  Try it now!");

            yield return WaitFor(() => IsAnyHandGrabbing);
            
            SubtitleText.text = "Grip the rock with your second controller";
            Say("Sounds/VO/Tutorial/VO_Tut_HandRockRotate", "Great!  You can also grab the rock with both hands to rotate on the rock.  Try it now!");
            yield return WaitFor(() => AreBothHandsGrabbing);
            
            Say("Sounds/VO/Tutorial/VO_Tut_PositiveRotate", "Great job!  Rotating yourself can really help you to get a positional advantage over your opponent!");
            SubtitleText.text = string.Empty;
            SubtitleImage.Clear();
        }

        yield return null;
    }

    private IEnumerator WeaponTutorial()
    {
        Say("Sounds/VO/Tutorial/VO_Tut_WeaponIntro", "It's just you in here for now, but normally this is the point where you'd be shooting at someone else.  In order to do that, you need a weapon!");
        yield return WaitForSayComplete();

        // Every local WeaponController gets both weapons, so each hand can select them.
        foreach (WeaponController playerWep in WeaponController.LocalWeapons)
        {
            playerWep.AddWeapon("WEAP_SHOTGUN");
            playerWep.AddWeapon("WEAP_SNIPER");
        }

        if (ArenaInputKBM.IsKBM)
        {
            Say("Sounds/Character/Hands/GrabRock", "Now, press one of the number keys to switch weapons.");

            // Polls each frame until any local hand's active weapon is something other than the
            // grapple.
            while (true)
            {
                bool found = false;
                foreach (WeaponController playerWep in WeaponController.LocalWeapons)
                {
                    if (playerWep.ActiveWeapon.WeaponId != "WEAP_GRAPPLE")
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                    break;
                yield return null;
            }
        }
        else
        {
            Say("Sounds/VO/Tutorial/VO_Tut_HoldTouchpad", "If you wouldn't mind, please hold down on the touchpad.");
            SubtitleText.text = "Hold down the touchpad";
            SubtitleImage.SetSprite(controllerTouchpadHighlight);
            yield return WaitFor(() => IsEitherTouchpadPressed);
            // The touchpad must stay held for 0.3 s. If it is released at 0.2 s, "keep holding"
            // plays, the code waits for a new press, and a fresh 0.3 s window starts.
            while (true)
            {
                float waitUntil = Time.timeSinceLevelLoad + 0.3f;
                while (Time.timeSinceLevelLoad < waitUntil)
                {
                    if (!IsEitherTouchpadPressed)
                        break;
                    yield return null;
                }
                if (!IsEitherTouchpadPressed)
                {
                    Say("Sounds/VO/Tutorial/VO_Tut_WhoopsKeepHolding", "Whoops, keep holding it please!");
                    yield return WaitFor(() => IsEitherTouchpadPressed);
                }
                else
                { 
                    break;
                }
            }

            SubtitleText.text = string.Empty;
            SubtitleImage.Clear();
            Say("Sounds/VO/Tutorial/VO_Tut_TouchpadIsRadialMenu", "Holding down the touchpad opens up the radial weapon selection menu.  Right now, you have a shotgun, sniper, and your grapple available.");
            yield return WaitForSayComplete();
        }

        Say("Sounds/VO/Tutorial/VO_Tut_PickWeaponsBeforeMatch", "Before every match, you can pick which weapons you want assigned in each hand.");
        yield return WaitForSayComplete();

        // Rechecks all equipped weapons each pass; while only the grapple is equipped, it shows
        // the prompt and waits for a full press and release of the touchpad before checking again.
        bool onlyGrapple = true;
        while (onlyGrapple)
        {
            foreach (BaseWeapon wep in GetEquippedWeapons())
            {
                if (wep.WeaponId != "WEAP_GRAPPLE")
                {
                    onlyGrapple = false;
                    break;
                }
            }

            if (!onlyGrapple)
                break;
            
            SubtitleText.text = "Equip a weapon with the radial menu";
            SubtitleImage.SetSprite(controllerTouchpadHighlight);
            yield return WaitFor(() => IsEitherTouchpadPressed);
            yield return WaitFor(() => !IsEitherTouchpadPressed);
        }

        Say("Sounds/VO/Tutorial/VO_Tut_NoGrabRock", "Notice that you can't grab onto rocks when you have a weapon equipped.  This is very important in combat situations - you have to be careful to balance your mobility with your firepower!");
        yield return WaitForSayComplete();

        Say("Sounds/VO/Tutorial/VO_Tut_TriggerToShoot", "As you'd expect, pulling the trigger will fire your weapon.  Go ahead and try it now!");
        SubtitleText.text = "Use the trigger to shoot your weapon";
        SubtitleImage.SetSprite(controllerTriggerHighlight);

        // After any trigger or mouse press, it checks that the pressing hand holds a non-grapple
        // weapon: mouse 0 maps to the left hand and mouse 1 to the right. Otherwise it waits for
        // the next press.
        while (true)
        {
            yield return WaitFor(() => IsAnyHairTriggerHeld || (ArenaInputKBM.IsKBM && 
                (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))));
            bool success = false;
            if (ArenaInputKBM.IsKBM)
            {
                foreach (var handInput in Object.FindObjectsOfType<WeaponControllerInputKBM>())
                {
                    if (handInput.WeaponController.ActiveWeapon.WeaponId != "WEAP_GRAPPLE")
                        if ((handInput.WeaponController.Hand == SDK_BaseController.ControllerHand.Left && Input.GetMouseButtonDown(0)) ||
                            (handInput.WeaponController.Hand == SDK_BaseController.ControllerHand.Right && Input.GetMouseButtonDown(1)))
                            success = true;
                }
            }
            else
            {
                foreach (WeaponControllerInputVR handInput in Object.FindObjectsOfType<WeaponControllerInputVR>())
                {
                    if (handInput.WeaponController.ActiveWeapon.WeaponId != "WEAP_GRAPPLE" && handInput.ControllerEvents.IsButtonPressed(VRTK_ControllerEvents.ButtonAlias.TriggerHairline))
                        success = true;
                }
            }
            if (success)
                break;
        }
        SubtitleText.text = string.Empty;
        SubtitleImage.Clear();
        // Waits the full TriggerToShoot clip length again, measured from this point.
        yield return WaitForSayComplete();
    }
}
