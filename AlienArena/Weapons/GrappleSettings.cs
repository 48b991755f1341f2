/*
 * Holds inspector-tuned grapple values read by other components and has no grapple logic of its
 * own. Awake replaces LayerMask with the Ignore Raycast and Weapon layers, so whatever was set in
 * the inspector is discarded at runtime.
 */
using Networking;
using UnityEngine;
using VRTK;

/// <summary> Container for grapple-specific constants </summary>
public class GrappleSettings : MonoBehaviour
{
    [Tooltip("If player is still holding fire, do we go back to aiming after the grapple returns to the hand? False if we instead require firing again.")]
    public bool AimAfterReturn;

    [Space(15), Tooltip("Layer Mask for what to attempt to grapple")]
    public LayerMask LayerMask;

    [Tooltip("Speed at which the grapple gets from player to target object")]
    public float GrabSpeed = 8;

    [Tooltip("Speed at which the grapple can pull the player")]
    public float PullSpeed = 8f;

    [Space(15), Tooltip("Stiffness of the grapple's underlying spring force (the k constant)")]
    public float Stiffness = 12f * 12f;

    [Tooltip("Lower values mean more damping (Stiffness / DampingFactor = Strength of Damping Force)"), Range(1, 200)]
    public float DampingFactor = 100f;

    [Tooltip("If disabled, only allows forces from stretching the grapple (i.e. you can't repel yourself). If extend-only, it behaves like disabled except you can repel yourself. If ultra-damped, it avoids oscillations induced by compression (WORK IN PROGRESS).")]
    public CompressionBehavior SpringCompression = CompressionBehavior.ExtendOnly;

    [Tooltip("The smaller the value the quicker the nullification of velocity along the grapple after compression when using extend-only"), Range(0, 5)]
    public float ExtendOnlyDampDuration = 2f;
	
	[Tooltip("The smaller the value the quicker the nullification of velocity along the grapple during compression when using ultra-damped"), Range(0, 5)]
	public float UltraDampingStrength = .45f;

    [Tooltip("If true, disables compression forces when retracting and stretching forces when extending")]
    public bool DisableResistChangingRestLength = true;

    [Space(15), Tooltip("If true, allows fast pulling toward endpoint without using the touchpad controls, instead using controller motion")]
    public bool UseControllerVelocity = true;

    [Tooltip("If controller velocity enabled, determines the strength of the motion-based controls"), Range(0, 0.1f)]
    public float ControllerVelocityStrength = 0.07f;

    [Space(15), Tooltip("Maximum length of the grapple's initial launch before it auto retracts")]
    public float MaxLength = 24;

    [Space(15), Tooltip("Aiming line will render with a different color when out of range")]
    public bool EnableOutOfRangeColor = true;

    [Tooltip("Color to change aiming pointer when out of range on a valid target")]
    public Color  OutOfRange = new Color(176 / 255f, 176 / 255f, 052 / 255f, 114 / 255f);

    [Tooltip("Color to change aiming pointer when in range on an invalid target")]
    public Color  Invalid = new Color(169 / 255f, 051 / 255f, 051 / 255f, 114 / 255f);

    [Tooltip("Color to change aiming pointer when in range on a valid target")]
    public Color  Valid = new Color(032 / 255f, 159 / 255f, 138 / 255f, 114 / 255f);

    [Space(15), Tooltip("Maximum length of a segment of the grapple (TODO)")]
    public float MaxSegmentLength = 1f;

    /// <summary> Damping settings</summary>
    public enum CompressionBehavior
    {
        /// <summary>
        /// Unity saves enum fields by integer value, so reordering these members changes which
        /// behaviour existing inspector settings select.
        /// </summary>
        Enabled,
        UltraDamped,
        ExtendOnly,
        Disabled
    }

    /// <summary>
    /// Awake runs before this component's own Start and, for objects present at scene load, before
    /// every Start, so readers there already see the code-set mask.
    /// </summary>
    private void Awake()
    {
		// Let's set this in code so it works right.
        LayerMask = LayerMask.GetMask("Ignore Raycast", "Weapon");
    }
}
