using UnityEngine;
using VRTK;

/// <summary>
/// The player's settings, kept in PlayerPrefs: whether the arena body's rotation is locked
/// (applied to VRTK's body rigidbody) and the mouse look of keyboard-and-mouse play.
/// </summary>
public static class CharacterSettings
{
    public static RigidbodyConstraints ArenaRigidbodyConstraints
    {
        get
        {
            return (RigidbodyConstraints)PlayerPrefs.GetInt("arena_constraints", (int)RigidbodyConstraints.FreezeRotation);
        }
        private set
        {
            PlayerPrefs.SetInt("arena_constraints", (int)value);
            PlayerPrefs.Save();
        }
    }

    public static bool invertY
    {
        get
        {
            return PlayerPrefs.GetInt("invert_y", 0) == 1;
        }
    }

    public static float mouseSensitivity
    {
        get
        {
            return PlayerPrefs.GetFloat("mouse_sensitivity", 1);
        }
    }

    // Switches between locked and free rotation; apply puts it on the body at once
    public static void ToggleArenaRigidbodyConstraintModes(bool apply = false)
    {
        ArenaRigidbodyConstraints = ArenaRigidbodyConstraints == RigidbodyConstraints.None ? RigidbodyConstraints.FreezeRotation : RigidbodyConstraints.None;
        if (apply)
        {
            ApplyConstraintsToCharacterControllerRigidbody();
        }
    }

    public static void ApplyConstraintsToCharacterControllerRigidbody()
    {
        if (VRTK_BodyPhysics.bodyRigidbody)
        {
            VRTK_BodyPhysics.bodyRigidbody.constraints = ArenaRigidbodyConstraints;
        }
    }

    public static void ToggleInvertY()
    {
        PlayerPrefs.SetInt("invert_y", invertY ? 0 : 1);
        PlayerPrefs.Save();
    }

    public static void SetMouseSensitivity(float value)
    {
        PlayerPrefs.SetFloat("mouse_sensitivity", value);
        PlayerPrefs.Save();
    }
}
