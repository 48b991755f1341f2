using UnityEngine;
using VRTK;

/// <summary>
/// Semi-realistic depenetration mechanic.
/// </summary>
public class Depenetrator : MonoBehaviour
{
    public VRTK_InteractGrab LeftGrab;
    public VRTK_InteractGrab RightGrab;
    private float _BodyRadius;
    private Transform _Body;
    private Transform _Head;
    private SphereCollider _HeadCollider;

    private void OnEnable()
    {
        StartCoroutine(WaitForPhysicsControllerThenInitialize());
    }

    private void OnDisable()
    {
        if (PhysicsController.Instance != null)
        {
            PhysicsController.Instance.PrePhysicsTick -= PreTick;
        }
        if (_HeadCollider)
        {
            Destroy(_HeadCollider);
        }
    }

    private System.Collections.IEnumerator WaitForPhysicsControllerThenInitialize()
    {
        while (PhysicsController.Instance == null)
        {
            yield return null;
        }
        while (VRTK.VRTK_DeviceFinder.PlayAreaTransform() == null)
        {
            yield return null;
        }
        while (VRTK.VRTK_DeviceFinder.HeadsetTransform() == null)
        {
            yield return null;
        }
        Initialize();
    }

    private void Initialize()
    {
        Debug.Log("Initializing Depenetrator");
        if (PhysicsController.Instance != null)
        {
            PhysicsController.Instance.PrePhysicsTick += PreTick;
        }
        else
        {
            Debug.LogError("No physicscontroller instance for depenetrator to subscribe to!");
        }

        // Try to find body radius from body physcis robot collider
        _BodyRadius = 0.17f;

        // Find the body we want to move
        VRTK.VRTK_BodyPhysics bodyPhysics = GetComponent<VRTK_BodyPhysics>();
        if (bodyPhysics)
        {
            GameObject playerBodyColliderContainer = bodyPhysics.GetBodyColliderContainer();
            if (playerBodyColliderContainer != null)
            {
                CapsuleCollider playerCapsuleCollider = playerBodyColliderContainer.GetComponent<CapsuleCollider>();
                if (playerCapsuleCollider)
                {
                    _BodyRadius = playerCapsuleCollider.radius;
                }
            }
        }

        // Find the playspace root (this is important!)
        _Body = VRTK_DeviceFinder.PlayAreaTransform();
        if (!_Body)
        {
            Debug.LogError("No body for depenetrator to move!");
            enabled = false;
            return;
        }

        // Find the head
        _Head = VRTK_DeviceFinder.HeadsetTransform();
        if (!_Head)
        {
            Debug.LogError("No head for depenetrator to work!");
            enabled = false;
            return;
        }

        // Setup the (virtual) headcollider
        _HeadCollider = _Head.gameObject.AddComponent<SphereCollider>();
        _HeadCollider.gameObject.layer = LayerMask.NameToLayer("OnlyInteractsWithAsteroids");
        _HeadCollider.radius = _BodyRadius;
    }

    public void PreTick()
    {
        // Check if we're grabbing and moving the body around.
        // We can't solve for both, so do zero or one solutions.
        bool grabbing = false;

        // Check each grabber
        if (!grabbing)
        {
            grabbing = GrabbingDepenetrationUsingOverlap(LeftGrab);
        }

        if (!grabbing)
        {
            grabbing = GrabbingDepenetrationUsingOverlap(RightGrab);
        }
    }

    /// <summary>
    /// Try using a given overlap depenetration scheme.
    /// </summary>
    /// <returns>True if we moved the body, false if we didn't.</returns>
    private bool GrabbingDepenetrationUsingOverlap(VRTK_InteractGrab grabber)
    {
        GameObject grabbedObject = grabber.GetGrabbedObject();
        if (grabbedObject != null && grabbedObject.GetComponentInChildren<Grappleable>() != null)
        {
            Collider grabbedCollider = grabbedObject.GetComponentInChildren<Collider>();
            if (grabbedCollider)
            {
                Vector3 Penearation;
                float Magnitude;
                bool hit = Physics.ComputePenetration(_HeadCollider, _HeadCollider.transform.position, _HeadCollider.transform.rotation,
                    grabbedCollider, grabbedCollider.transform.position, grabbedCollider.transform.rotation, out Penearation, out Magnitude);
                if (hit)
                {
                        _Body.transform.position += Penearation * Magnitude;
                        grabber.ForceRelease(false);
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Try using a given raycast depenetration scheme.
    /// </summary>
    /// <returns>True if we moved the body, false if we didn't.</returns>
    private bool GrabbingDepenetrationUsingRaycasts(VRTK_InteractGrab grabber)
    {
        // First determine if you're really grabbing an asteroid
        GameObject grabbedObject = grabber.GetGrabbedObject();
        if (grabbedObject != null && grabbedObject.GetComponentInChildren<Grappleable>() != null)
        {
            // Find the rotational center of the head if possible
            Collider grabbedCollider = grabbedObject.GetComponentInChildren<Collider>();
            if (grabbedCollider)
            {
                Vector3 headPosition = _Head.position + _Head.forward * _BodyRadius;

                // First, check if in the path from the head to the asteroid, where the asteroid is,
                // the asteroid is free of the supplied collider. If not, there's some error involved.
                Ray ray = new Ray(headPosition, grabbedObject.transform.position - headPosition);
                RaycastHit hitInfo;
                if (!grabbedCollider.Raycast(ray, out hitInfo, 20))
                {
                        // Second, raycast in the opposite direction of pulling the asteroid toward the head
                        // untill you hit the supplied collider (accounting for this error).
                        ray.origin = ray.GetPoint(-60);
                        if (grabbedCollider.Raycast(ray, out hitInfo, 60))
                        {
                            _Body.transform.position += hitInfo.point - headPosition;
                            grabber.ForceRelease(false);
                            return true;
                        }
                }
            }
        }
        return false;
    }
}
