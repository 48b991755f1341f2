/*
 * Holds the local player's body in a starting pod until they grab one of the target objects, then
 * judges the launch. Initialize waits for the VRTK body rigidbody, applies ConstraintsBeforeGrab
 * and enters Frozen. Update keeps the headset at the spawn point and starts a release when a
 * target is grabbed, or when F or Space is pressed on keyboard and mouse. GrabListen loosens the
 * constraints and waits for the grab to end. It then either snaps back to Frozen and fires
 * OnReset, or sets Escaped, fires OnEscape and disables the component.
 */
using System;
using System.Collections;
using System.Linq;
using Networking;
using UnityEngine;
using VRTK;

public class FreezeUntilGrab : MonoBehaviour
{
    /// <summary>
    /// Initialize assigns this to the instance that most recently finished it.
    /// </summary>
    public static FreezeUntilGrab LocalPlayerFreeze { get; internal set; }
    [NonSerialized]
    public FreezeState State;

    [Tooltip("Motion will be constrained until one of these objects is grabbed.")]
    public GameObject[] TargetGrabbedObjects;

    /// <summary>
    /// State holds Loading, the enum default, until Initialize sets Frozen; the shown code never
    /// assigns Invalid.
    /// </summary>
    public enum FreezeState
    {
        Loading,
        Frozen,
        Grabbing,
        Escaped,
        Invalid
    }

    public RigidbodyConstraints ConstraintsBeforeGrab = RigidbodyConstraints.FreezeAll;
    public RigidbodyConstraints ConstraintsAfterGrab;
    /// <summary>
    /// This is the minimum cosine between the body's velocity and the pod's forward direction for a
    /// launch to count. Its absolute value is used, so 0.2 accepts directions within about 78
    /// degrees.
    /// </summary>
    public float DotProductThreshold = 0.2f;
    /// <summary>
    /// Minimum launch speed, compared squared: 0.8 becomes 0.64 against sqrMagnitude.
    /// </summary>
    public float SuccessThreshold = 0.8f;
    /// <summary>
    /// A successful launch slower than this is replaced by this speed along the pod forward; faster
    /// launches keep their own velocity.
    /// </summary>
    public float EscapeVelocity = 2.3f;

    public VRTK_InteractGrab Left;
    public VRTK_InteractGrab Right;

    /// <summary>
    /// Triggered whenever the pod needs to be reset.
    /// </summary>
    public event Action OnReset;

    /// <summary>
    /// Triggered right before the pod begins escaping.
    /// </summary>
    public event Action OnEscape;

    private void OnEnable()
    {
        StartCoroutine(Initialize());
    }

    private IEnumerator Initialize()
    {
        // bodyRigidbody is static and may not exist yet when this component is enabled, so wait
        // frame by frame.
        while (!VRTK_BodyPhysics.bodyRigidbody)
        {
            yield return null;
        }

        if (!TutorialSystem.IsTutorialRunning)
        {
            TutorialSystem.RunTutorial<IngamePodExitTutorial>();
        }

        VRTK_BodyPhysics.bodyRigidbody.constraints = ConstraintsBeforeGrab;
        LocalPlayerFreeze = this;
        State = FreezeState.Frozen;

        // OnReset also fires on the first freeze, not only after a failed launch.
        if (OnReset != null) OnReset();
    }

    private void AttemptRelease()
    {
        State = FreezeState.Grabbing;
        // While listening is set, Update returns early. That means no second GrabListen starts and
        // the play area is not snapped back while the player pushes off.
        listening = true;
        StartCoroutine(GrabListen());
    }

    public Vector3 PodForward
    {
        get
        {
            return NetworkManager.Instance.IsClient
                ? SingletonBehaviour<GameRules>.Instance.ClientSpawn.forward
                : SingletonBehaviour<GameRules>.Instance.HostSpawn.forward;
        }
    }

    private bool listening;

    private IEnumerator GrabListen()
    {
        VRTK_BodyPhysics.bodyRigidbody.constraints = ConstraintsAfterGrab;

        listening = true;
        // In keyboard mode nothing is held, so this loop ends at once.
        while (TargetGrabbedObjects.Contains(Left.GetGrabbedObject()) || TargetGrabbedObjects.Contains(Right.GetGrabbedObject()))
        {
            yield return null;
        }
        listening = false;

        Vector3 fwdVel = NetworkManager.Instance.IsClient
                ? SingletonBehaviour<GameRules>.Instance.ClientSpawn.forward
                : SingletonBehaviour<GameRules>.Instance.HostSpawn.forward;
        fwdVel *= EscapeVelocity;

        // A zero velocity normalizes to zero, giving a dot of 0, which fails the direction check
        // in VR.
        float dot = Vector3.Dot(VRTK_BodyPhysics.bodyRigidbody.velocity.normalized, fwdVel.normalized);
        float sqrSpeed = VRTK_BodyPhysics.bodyRigidbody.velocity.sqrMagnitude;

        // Don't perform these checks when using mouse and keyboard.
        if (!ArenaInputKBM.IsKBM)
        {
            // If the dot product isn't high enough, or force isn't
            // high enough, reset the pod
            if (dot < Mathf.Abs(DotProductThreshold) || sqrSpeed < SuccessThreshold * SuccessThreshold)
            {
                // Reset state
                VRTK_BodyPhysics.bodyRigidbody.constraints = ConstraintsBeforeGrab;

                // Reset position
                Vector3 resetPosition = NetworkManager.Instance.IsClient
                    ? SingletonBehaviour<GameRules>.Instance.ClientSpawn.position
                    : SingletonBehaviour<GameRules>.Instance.HostSpawn.position;

                // Subtracting the head's offset from the play area places the headset, not the
                // play-area origin, on the spawn point.
                Transform head = VRTK_DeviceFinder.HeadsetTransform();
                Transform playspace = VRTK_DeviceFinder.PlayAreaTransform();
                if (head && playspace)
                {
                    resetPosition -= (head.position - playspace.position);
                    playspace.position = resetPosition;
                }

                State = FreezeState.Frozen;

                if (OnReset != null) OnReset();
                yield break;
            }
        }
        // Also don't perform these checks when using mouse and keyboard.
        if (ArenaInputKBM.IsKBM || sqrSpeed < EscapeVelocity * EscapeVelocity)
        {
            // Set velocity and finish naturally
            VRTK_BodyPhysics.bodyRigidbody.velocity = fwdVel;
            // Disabling stops Update, so the play area is no longer snapped back to the spawn.
            enabled = false;
            State = FreezeState.Escaped;
            if (OnEscape != null) OnEscape();
        }
        else
        {
            // We have great velocity already, finish naturally
            enabled = false;
            State = FreezeState.Escaped;
            if (OnEscape != null) OnEscape();
        }
    }

    private void Update()
    {
        if (listening)
        {
            return;
        }

        // Track pod position
        Vector3 resetPosition = NetworkManager.Instance.IsClient
            ? SingletonBehaviour<GameRules>.Instance.ClientSpawn.position
            : SingletonBehaviour<GameRules>.Instance.HostSpawn.position;

        Transform head = VRTK_DeviceFinder.HeadsetTransform();
        Transform playspace = VRTK_DeviceFinder.PlayAreaTransform();
        if (head && playspace)
        {
            resetPosition -= (head.position - playspace.position);
            // The 0.3 m tolerance lets the player lean a little inside the pod before being
            // snapped back.
            if (Vector3.Distance(playspace.position, resetPosition) > 0.3f)
            { 
                playspace.position = resetPosition;
            }
        }

        // Check for desktop input
        if (ArenaInputKBM.IsKBM)
        {
            if (State == FreezeState.Frozen && (Input.GetKeyDown(KeyCode.F) || Input.GetKeyDown(KeyCode.Space)))
            {
                AttemptRelease();
            }
            return;
        }

        // If a target object is being grabbed, attempt the release
        GameObject leftGrab = Left.GetGrabbedObject();
        GameObject rightGrab = Right.GetGrabbedObject();

        // The grabbed objects are compared by reference with each target.
        for (int i = 0; i < TargetGrabbedObjects.Length; i++)
        {
            if (leftGrab == TargetGrabbedObjects[i] || rightGrab == TargetGrabbedObjects[i])
            {
                AttemptRelease();
                break;
            }
        }
    }
}
