/*
 * Holds the tutorial's spoken lines as on-screen text, a matching table of voice-over asset paths,
 * and the audio mixer group paths used when sounds are played. DialogueStrings and DialogueVOFiles
 * share one nested class layout and one set of member names, so a line and its recording are
 * reached by the same qualified name, for example VR.Locomotion.GrabBar.PostGrabBar in both.
 * MixerGroups stands apart: its strings are handed to SoundManager.GetMixerGroup, as Snitch and
 * SnitchThrower do with MixerGroups.Master.WeaponSounds.Path. Every value is a compile-time
 * constant, so there is no state, no setup and no call order to respect.
 */
using UnityEngine;
using Networking;
using System.IO;
using VRTK;
using Weapons;
using UnityEngine.UI;
using UnityEngine.Audio;

/// <summary>
/// Display text for each tutorial line, grouped by topic. No code here links a text to its
/// recording, so the pairing with DialogueVOFiles holds only while both classes keep identical
/// nesting and member names; add, rename or move a line in both at once.
/// </summary>
public static class DialogueStrings
{

    /// <summary>
    /// Sentences in these strings are separated by two spaces throughout; keep that spacing when
    /// editing so new lines match the rest.
    /// </summary>
    public const string IntroText = "Welcome to the Arena!  My job is to help get you in tip-top shape, ready to fight for glory and honor and all that heroic stuff.";
    public const string Signoff = "That's all I have for you.  Now go find someone to fight!  This is an arena, after all!";

    /// <summary>
    /// Short reactions with no topic of their own, kept outside the VR branch so any stage can use
    /// them.
    /// </summary>
    public static class Generic
    {
        public const string SuitYourself = "Suit yourself!";
        public const string MuchBetter = "Much better!";
    }

    /// <summary>
    /// Lines about motion-controller input (grip, trigger, touchpad, menu button), split into
    /// controller checks, locomotion and weapons.
    /// </summary>
    public static class VR
    {

        public static class Controllers
        {
            /// <summary>
            /// NoHandsText covers the case of no connected controllers and MissingOneHand the case
            /// of exactly one; only the latter offers a way to continue, by pressing the menu
            /// button to play one-handed.
            /// </summary>
            public const string NoHandsText = "Oh my god your hands are gone!  How did you even get here?  Make sure your controllers are connected before attempting to fight.";

            public const string MissingOneHand = "You seem to be missing a hand, there.  Make sure both of your controllers are connected before attempting to fight.  Or, if you're only going to use one hand, press the menu button.";

            /// <summary>
            /// Phrased as a yes/no question, so whatever shows it needs both an accept and a
            /// decline path; Generic.SuitYourself reads as a reply to a refusal.
            /// </summary>
            public const string NeedHelpWithControllers = "Do you want a quick primer on these controllers?";
        }

        public static class Locomotion
        {
            /// <summary>
            /// GrabTheBarPls only introduces the grapple tool; the actual instruction to touch and
            /// press grip is in GripToGrab.
            /// </summary>
            public const string GrabTheBarPls = "Now, the Arena is a zero-gravity chamber.  That means, if you're not careful, you can get stuck drifting.  Nobody wants that, so we've given you a handy-dandy grapple tool.";

            public const string GripToGrab = "You can use the grapple tool to grab onto things by touching them and pressing the grip button.  Go ahead and try that now!";

            /// <summary>
            /// The \" escapes put literal double quotes around the setting name as the player sees
            /// it.
            /// </summary>
            public const string MotionSicknessWarning = "Note that if you ever experience motion sickness, you can turn on \"Simplified Movement\" in the settings menu.  Simplified Movement mode disables rotations from bumping into things.  However, if you can play without that enabled, I strongly recommend you do so!";

            /// <summary>
            /// Bar stage: PostGrabBar asks for a hard pull and release, NotEnoughBarspeed is the
            /// retry line when the pull is too weak, and PostPullFromBar introduces tethering and
            /// ends by asking for a trigger squeeze, which is where the Grapple lines pick up.
            /// </summary>
            public static class GrabBar
            {

                public const string PostGrabBar = "Now, pull yourself forwards quickly and let go!  Don't worry, you won't get stuck on it!";

                public const string NotEnoughBarspeed = "Oh no, you didn't pull yourself hard enough!  Try again...  you need to throw yourself forward with enough force to get past the bend up ahead!";

                public const string PostPullFromBar = "Nice!  Now, you can use the grapple for more than just grabbing things.  You can also use it to tether yourself to remote objects.  While tethered, you can use the touchpad to pull yourself towards or push yourself away from it.  Let's try that now!  If you don't mind, go ahead and squeeze the trigger.";
            }

            public static class Grapple
            {

                /// <summary>
                /// States the beam colour rules to the player (green in range, yellow out of
                /// range); if the beam colours change, this text and BeamPreviewAfterFail need the
                /// same edit.
                /// </summary>
                public const string BeamPreview = "Nice!  That little beam shows you what the tether would connect to if you were to release it right now.  If the beam is green, that means you're in range and can connect!  Yellow means that you're out of range of your target.  Go ahead and point at that close rock until it turns green and release the trigger!";

                /// <summary>
                /// Same wording as BeamPreview minus the leading "Nice!", and it has its own
                /// recording path, so changes to the instructions must be copied into both strings.
                /// </summary>
                public const string BeamPreviewAfterFail = "That little beam shows you what the tether would connect to if you were to release it right now.  If the beam is green, that means you're in range and can connect!  Yellow means that you're out of range of your target.  Go ahead and point at that close rock until it turns green and release the trigger!";

                public const string MissedRock = "Oh no, you missed!  Make sure you're pointing at a rock.";

                public const string NiceConnected = "Nice, you're connected!";

                public const string PullForwardHint = "You can pull yourself forward by either physically pulling your arm in the direction of the tether or by resting your finger upwards on the touchpad.";

                /// <summary>
                /// Describes the trigger as a toggle: one press attaches, a second press releases
                /// the tether.
                /// </summary>
                public const string ReleasedEarly = "Oh no, you released too early!  Pressing the trigger again releases the tether - only press the trigger once when you're trying to attach!";
            }

            public static class InArena
            {

                /// <summary>
                /// Teaches one-hand rock grabbing; HandRockRotate then builds on it with a two-hand
                /// grab.
                /// </summary>
                public const string HandRockGrab = "Nice, you pulled yourself into the Arena!  Now, put your hand on the rock and squeeze the grip button.  You can use your grapple to climb around on the rock, as well as throwing yourself off when you're ready to move.  Try it now!";

                public const string HandRockRotate = "Great!  You can also grab the rock with both hands to rotate on the rock.  Try it now!";

                public const string PositiveRotate = "Great job!  Rotating yourself can really help you to get a positional advantage over your opponent!";

            }
        }

        public static class Weapon
        {

            public const string WeaponIntro = "It's just you in here for now, but normally this is the point where you'd be shooting at someone else.  In order to do that, you need a weapon!";

            public const string SingleplayerPractice = "If you want a bit of practice with the different weapons, you can use Training Mode from the main menu.";

            public static class ActualWeapon
            {

                public const string EquipWeaponPls = "If you wouldn't mind, go ahead and equip one of your weapons in either hand.";

                /// <summary>
                /// States the rule that rocks can't be grabbed while a weapon is equipped; the text
                /// must follow that rule if the grab behaviour changes.
                /// </summary>
                public const string NoGrabRock = "Notice that you can't grab onto rocks when you have a weapon equipped.  This is very important in combat situations - you have to be careful to balance your mobility with your firepower!";

                public const string TriggerToShoot = "As you'd expect, pulling the trigger will fire your weapon.  Go ahead and try it now!";
            }

            public static class Touchpad
            {
                public const string HoldTouchpad = "If you wouldn't mind, please hold down on the touchpad.";

                public const string KBMPressNumKeyMISSING = "Now, press one of the number keys to switch weapons.";

                public const string WhoopsKeepHolding = "Whoops, keep holding it please!";

                /// <summary>
                /// Names exactly three loadout items (shotgun, sniper, grapple), so it goes out of
                /// date if the tutorial's weapon set changes.
                /// </summary>
                public const string TouchpadIsRadialMenu = "Holding down the touchpad opens up the radial weapon selection menu.  Right now, you have a shotgun, sniper, and your grapple available.";

                public const string PickWeaponsBeforeMatch = "Before every match, you can pick which weapons you want assigned in each hand.";
            }
        }
    }
}

/// <summary>
/// Voice-over asset paths, one per constant in DialogueStrings under the same nesting and name.
/// Values carry no file extension and take the same folder-style form as the sound paths
/// SnitchThrower passes to SoundManager.PlaySpatialSound.
/// </summary>
public static class DialogueVOFiles
{
    /// <summary>
    /// Most entries are Sounds/VO/Tutorial/VO_Tut_ plus a clip name, and the clip name does not
    /// always equal the constant name: IntroText maps to VO_Tut_ArenaIntro and NoHandsText to
    /// VO_Tut_NoHands, so search by value, not by member name, when looking for an asset.
    /// </summary>
    public const string IntroText = "Sounds/VO/Tutorial/VO_Tut_ArenaIntro";
    public const string Signoff = "Sounds/VO/Tutorial/VO_Tut_Signoff";

    public static class Generic
    {
        public const string SuitYourself = "Sounds/VO/Tutorial/VO_Tut_SuitYourself";
        public const string MuchBetter = "Sounds/VO/Tutorial/VO_Tut_MuchBetter";
    }

    public static class VR
    {

        public static class Controllers
        {
            public const string NoHandsText = "Sounds/VO/Tutorial/VO_Tut_NoHands";

            public const string MissingOneHand = "Sounds/VO/Tutorial/VO_Tut_MissingOneHand";

            public const string NeedHelpWithControllers = "Sounds/VO/Tutorial/VO_Tut_NeedHelpWithControllers";
        }

        public static class Locomotion
        {
            public const string GrabTheBarPls = "Sounds/VO/Tutorial/VO_Tut_GrabTheBarPls";

            public const string GripToGrab = "Sounds/VO/Tutorial/VO_Tut_GripToGrab";

            public const string MotionSicknessWarning = "Sounds/VO/Tutorial/VO_Tut_MotionSicknessWarning";

            public static class GrabBar
            {

                public const string PostGrabBar = "Sounds/VO/Tutorial/VO_Tut_PostGrabBar";

                public const string NotEnoughBarspeed = "Sounds/VO/Tutorial/VO_Tut_NotEnoughBarspeed";

                public const string PostPullFromBar = "Sounds/VO/Tutorial/VO_Tut_PostPullFromBar";
            }

            public static class Grapple
            {

                public const string BeamPreview = "Sounds/VO/Tutorial/VO_Tut_BeamPreview";

                public const string BeamPreviewAfterFail = "Sounds/VO/Tutorial/VO_Tut_BeamPreviewAfterFail";

                public const string MissedRock = "Sounds/VO/Tutorial/VO_Tut_MissedRock";

                public const string NiceConnected = "Sounds/VO/Tutorial/VO_Tut_NiceConnected";

                public const string PullForwardHint = "Sounds/VO/Tutorial/VO_Tut_PullForwardHint";

                public const string ReleasedEarly = "Sounds/VO/Tutorial/VO_Tut_ReleasedEarly";
            }

            public static class InArena
            {

                public const string HandRockGrab = "Sounds/VO/Tutorial/VO_Tut_HandRockGrab";

                public const string HandRockRotate = "Sounds/VO/Tutorial/VO_Tut_HandRockRotate";

                public const string PositiveRotate = "Sounds/VO/Tutorial/VO_Tut_PositiveRotate";
            }
        }

        public static class Weapon
        {
            public const string WeaponIntro = "Sounds/VO/Tutorial/VO_Tut_WeaponIntro";

            public const string SingleplayerPractice = "Sounds/VO/Tutorial/VO_Tut_SingleplayerPractice";

            public static class ActualWeapon
            {
                public const string EquipWeaponPls = "Sounds/UI/ButtonClick";

                public const string NoGrabRock = "Sounds/VO/Tutorial/VO_Tut_NoGrabRock";

                public const string TriggerToShoot = "Sounds/VO/Tutorial/VO_Tut_TriggerToShoot";
            }

            public static class Touchpad
            {
                public const string HoldTouchpad = "Sounds/VO/Tutorial/VO_Tut_HoldTouchpad";

                public const string KBMPressNumKeyMISSING = "Sounds/Character/Hands/GrabRock";

                public const string WhoopsKeepHolding = "Sounds/VO/Tutorial/VO_Tut_WhoopsKeepHolding";

                public const string TouchpadIsRadialMenu = "Sounds/VO/Tutorial/VO_Tut_TouchpadIsRadialMenu";

                public const string PickWeaponsBeforeMatch = "Sounds/VO/Tutorial/VO_Tut_PickWeaponsBeforeMatch";
            }
        }
    }
}
/// <summary>
/// Mixer group paths laid out as a tree: each nested class stands for a group, its Path is the
/// slash-joined class names from Master down, and leaf constants add one more segment, e.g. Master,
/// Ambient, Crowd gives Master/Ambient/Crowd.
/// </summary>
public static class MixerGroups
{
    public static class Master
    {
        /// <summary>
        /// Every level has its own Path so a whole branch can be selected, not just a leaf. Each
        /// string is written out in full rather than built from its parent, so renaming a group
        /// means editing its Path and every string below it.
        /// </summary>
        public const string Path = "Master";

        public static class Ambient
        {
            public const string Path = "Master/Ambient";

            public const string Crowd = "Master/Ambient/Crowd";

            public const string Drones = "Master/Ambient/Drones";

            public const string Music = "Master/Ambient/Music";
        }

        public static class Characters
        {
            public const string Path = "Master/Characters";

            public const string AllySounds = "Master/Characters/AllySounds";

            public const string EnemySounds = "Master/Characters/EnemySounds";

            public const string LocalPlayerSounds = "Master/Characters/LocalPlayerSounds";
        }

        public static class Physics
        {
            public const string Path = "Master/Physics";

            public const string Rocks = "Master/Physics/Rocks";
        }

        /// <summary>
        /// No child constants; the snitch launch and explosion sounds are both routed to this
        /// group's Path.
        /// </summary>
        public static class WeaponSounds
        {
            public const string Path = "Master/WeaponSounds";
        }
    }

}
