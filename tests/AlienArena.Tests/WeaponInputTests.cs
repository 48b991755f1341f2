using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using VRTK;
using Xunit;

/// <summary>Weapon input (job 2): keyboard and mouse with the weapon list and F to grab, and the VR controller.</summary>
public class WeaponInputTests
{
    static void Key(KeyCode key)
    {
        Input.Press(key);
        Play.Frames(1);
        Input.Release(key);
        Play.Frames(1);
    }

    [Fact]
    public void KeyboardSelectsAndFiresEachHandShowsTheWeaponListAndGrabsWithF()
    {
        using var arena = new WeaponArena(kbm: true);
        WeaponController left = arena.Left, right = arena.Right;
        Assert.True(Play.Until(() => left.Input is WeaponControllerInputKBM && !left.IsMorphing && left.Weapons != null && WeaponArena.Shown(left.Weapons[0]), 3));
        Assert.False(arena.LeftController.GetComponent<WeaponControllerInputVR>());
        var list = new GameObject("WeaponSwitch").AddComponent<WeaponSwitchController>();
        list.LeftSide = WeaponArena.Child(list.gameObject, "Left", Vector3.zero).AddComponent<WeaponSwitchList>();
        list.RightSide = WeaponArena.Child(list.gameObject, "Right", Vector3.zero).AddComponent<WeaponSwitchList>();
        list.LeftWeaponText = list.LeftSide.gameObject.AddComponent<TextMeshProUGUI>();
        list.RightWeaponText = list.RightSide.gameObject.AddComponent<TextMeshProUGUI>();

        // 3 selects the left hand's third slot, 5 the right hand's second; the list shows both hands' slots with their keys
        Input.Press(KeyCode.Alpha3);
        Play.Frames(2);
        Assert.Equal(2, left.SelectedIndex);
        Assert.Equal(new[] { "Grapple", "Sniper", "Shotgun" }.Select((n, i) => "<size=32><sprite name=\"KEY_" + (i + 1) + "\"></size>" + n),
            list.LeftSide.GetComponentsInChildren<TextMeshProUGUI>().Skip(1).Select(t => t.text));
        Input.Release(KeyCode.Alpha3);
        Key(KeyCode.Alpha5);
        Assert.Equal(1, right.SelectedIndex);
        Assert.True(Play.Until(() => !left.IsMorphing && !right.IsMorphing, 3));
        // The list hides 1.5 s after the last key; then the overlay names each hand's weapon
        Assert.True(Play.Until(() => !list.LeftSide.gameObject.activeSelf && list.LeftWeaponText.text == "Shotgun", 3));
        Assert.Equal("Sniper", list.RightWeaponText.text);

        // Mouse 0 fires the left hand, mouse 1 the right; the arms come from the neck (where the keyboard player looks)
        arena.Neck.transform.rotation = Quaternion.LookRotation(Vector3.right);
        Key(KeyCode.Mouse0);
        Assert.True(((Weapons.Shotgun)left.ActiveWeapon).NextShootTime > 0);
        Assert.True(Vector3.Dot(WeaponArena.Named("PS_ShotgunShot(Clone)").forward, Vector3.right) > 0.95f);
        Key(KeyCode.Mouse1);
        Assert.True(((Weapons.Sniper)right.ActiveWeapon).NextShootTime > 0);

        // With the pause menu open (Escape) neither clicks nor keys reach the weapons
        Key(KeyCode.Escape);
        Assert.True(arena.PauseMenu.activeSelf);
        Key(KeyCode.Alpha1);
        Assert.Equal(2, left.SelectedIndex);
        Key(KeyCode.Escape);

        // F grabs what the hand touches, and F again lets go
        Key(KeyCode.Alpha1);
        Assert.True(Play.Until(() => !left.IsMorphing, 3));
        var rock = new GameObject("Rock").AddComponent<VRTK_InteractableObject>();
        arena.LeftController.GetComponent<VRTK_InteractTouch>().ForceTouch(rock.gameObject);
        Key(KeyCode.F);
        Assert.True(rock.IsGrabbed());
        Key(KeyCode.F);
        Assert.False(rock.IsGrabbed());
    }

    [Fact]
    public void ControllerTouchpadPicksFromTheRadialMenuTriggerFiresButtonTwoOpensThePauseMenu()
    {
        using var arena = new WeaponArena();
        WeaponController left = arena.Left;
        var vr = arena.LeftController.GetComponent<WeaponControllerInputVR>();
        var events = vr.ControllerEvents;
        var tips = arena.LeftController.GetComponent<VRTK_ControllerTooltips>().texts;
        WeaponArena.Arm(left, 0);
        Assert.Equal("Tether To Rock", tips[VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip]);

        // Holding the touchpad shows the radial menu with the slots and the direction touched; up picks slot 3 on release
        events.touchpadPressed = true;
        events.touchpadAxis = new Vector2(-1, 0);
        Play.Frames(1);
        Assert.True(vr.MorphingMenu.activeSelf);
        Assert.Equal(new[] { "Grapple", "Sniper", "Shotgun" }, new[] { vr.LeftSlot.text, vr.DownSlot.text, vr.UpSlot.text });
        Assert.Same(vr.selectionSprites[2], vr.selection.sprite);
        events.touchpadAxis = new Vector2(0, 1);
        Play.Frames(1);
        Assert.Same(vr.selectionSprites[1], vr.selection.sprite);
        Assert.Equal(90, vr.arrow.transform.localEulerAngles.z, 3);
        events.touchpadPressed = false;
        WeaponArena.Raise(events, "TouchpadReleased");
        Assert.False(vr.MorphingMenu.activeSelf);
        Assert.Equal(2, left.SelectedIndex);
        Assert.True(Play.Until(() => !left.IsMorphing && tips[VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip] == "Shoot", 3));
        Assert.Equal("CANNOT Grab", tips[VRTK_ControllerTooltips.TooltipButtons.GripTooltip]);

        // The trigger fires; after a short press of button two the pause menu is open at the head and the trigger does not fire
        var shotgun = (Weapons.Shotgun)left.ActiveWeapon;
        WeaponArena.Raise(events, "TriggerPressed");
        WeaponArena.Raise(events, "TriggerReleased");
        float shot = shotgun.NextShootTime;
        Assert.True(shot > 0);
        Assert.Contains(new KeyValuePair<GameObject, float>(arena.LeftController, 6f), VRTK_ControllerHaptics.pulses);
        WeaponArena.Raise(events, "ButtonTwoPressed");
        WeaponArena.Raise(events, "ButtonTwoReleased");
        Assert.True(arena.Rules.AIVR.activeSelf);
        Assert.Same(arena.Head.transform, arena.Rules.AIVR.transform.parent);
        Assert.True(arena.LeftController.GetComponent<VRTK_UIPointer>().enabled);
        Assert.True(Play.Until(() => shotgun.CanFire(), 1));
        WeaponArena.Raise(events, "TriggerPressed");
        Assert.Equal(shot, shotgun.NextShootTime);
    }
}
