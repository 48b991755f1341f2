using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRTK;

//Autorotates on the yaw axis when your hand is grabbing a climbable object; front should be the side you're grabbing.
public class ClimbingAutorotate : MonoBehaviour
{
    public float Speed = 1.0f;

    public VRTK_InteractGrab LeftGrab;
    public VRTK_InteractGrab RightGrab;
    Transform _Body;

    private void OnEnable()
    {
        // PhysicsController and the VRTK play area may not exist yet, so subscribing waits until
        // both are present.
        StartCoroutine(WaitForPhysicsControllerThenInitialize());
    }

    private void OnDisable()
    {
        if (PhysicsController.Instance != null)
        {
            PhysicsController.Instance.PrePhysicsTick -= PreTick;
        }
    }

    private IEnumerator WaitForPhysicsControllerThenInitialize()
    {
        while (PhysicsController.Instance == null)
        {
            yield return null;
        }

        while (VRTK_DeviceFinder.PlayAreaTransform() == null)
        {
            yield return null;
        }
        Initialize();
    }


    private void Initialize()
    {
        Debug.Log("Initializing ClimbingAutorotate");
        if (PhysicsController.Instance != null)
        {
            PhysicsController.Instance.PrePhysicsTick += PreTick;
        }
        else
        {
            Debug.LogError("No physicscontroller instance for ClimbingAutorotate to subscribe to!");
        }

        _Body = VRTK_DeviceFinder.PlayAreaTransform();
        if (!_Body)
        {
            Debug.LogError("No body for ClimbingAutorotate to rotate!");
            // Disabling here runs OnDisable, which removes the PreTick subscription that was just
            // added.
            enabled = false;
            return;
        }
    }

    //Checks if a hand is grabbing a grappleable object, and if so turns the body towards its surface over time.
    public void PreTick()
    {
        // One direction is enough, the other will just also work.
        bool left = GrabbingAutorotate(LeftGrab);
        if (!left)
        {
            GrabbingAutorotate(RightGrab);
        }
    }

    bool GrabbingAutorotate(VRTK_InteractGrab grabber)
    {
        // Don't autorotate with two hand climbing
        if (TwoHandClimbGrabAction.TwoHandGrabbing)
        {
            return false;
        }

        GameObject grabbing = grabber.GetGrabbedObject();
        if (grabbing != null)
        {
            // Check if climbing object
            Grappleable grapple = grabbing.GetComponentInChildren<Grappleable>();
            if (grapple != null)
            {
                Collider col = grabbing.GetComponentInChildren<Collider>();
                if (col)
                {
                    Vector3 hitpoint = grabbing.transform.position;
                    // The ray is moved 60 units out along the grab-to-hand direction and reversed,
                    // so the collider is hit from the hand's side.
                    Ray ray = new Ray(hitpoint, grabber.transform.position - hitpoint);
                    // Use backwards ray to find the normal along the surface
                    ray.origin = ray.GetPoint(60.0f);
                    ray.direction = -ray.direction;

                    RaycastHit hit;
                    // Collider.Raycast tests only this collider; the 60 length matches the
                    // backed-off origin so the ray reaches the grab point.
                    bool didhit = col.Raycast(ray, out hit, 60.0f);
                    // Only surfaces whose normal leans toward the body's up are used;
                    // downward-facing ones leave the rotation alone.
                    if (didhit && Vector3.Dot(hit.normal, _Body.up) > 0.0f)
                    {
                        // Body up flattened onto the surface plane; the rotation below swings body
                        // up onto this direction.
                        Vector3 forward = Vector3.ProjectOnPlane(_Body.up, hit.normal).normalized;
                        Quaternion q = Quaternion.FromToRotation(_Body.up, forward) * _Body.rotation;
                        // Speed × deltaTime is a fraction per tick, so the turn eases in; e.g. 1 ×
                        // 0.02 closes 2% of the remaining angle.
                        _Body.rotation = Quaternion.Slerp(_Body.rotation, q, Speed * Time.deltaTime);

                        // Did autorotate, yay
                        return true;
                    }
                }
            }
        }

        // Didn't autorotate
        return false;
    }
}
