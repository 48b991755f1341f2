using UnityEngine;

/// <summary>
/// Turns the character into a ragdoll when it dies: spawns RagdollPrefab in its place, moving at the
/// character's current velocity. AlienRenderer hides the live model once Ragdoll exists.
/// </summary>
public class RagdollTrigger : MonoBehaviour
{
    public Ragdoll RagdollPrefab;

    public Ragdoll Ragdoll { get; private set; }

    public Vector3 currentVelocity { get; private set; }

    Vector3 _lastPosition;

    void Start()
    {
        _lastPosition = transform.position;
    }

    void LateUpdate()
    {
        // Measured from the character's movement, local (AlienRenderer) or synced
        if (Time.deltaTime > 0)
        {
            currentVelocity = (transform.position - _lastPosition) / Time.deltaTime;
        }
        _lastPosition = transform.position;
    }

    public void EnableRagdoll()
    {
        if (Ragdoll || !RagdollPrefab)
        {
            return;
        }

        Ragdoll = Instantiate(RagdollPrefab, transform.position, transform.rotation);
        foreach (Rigidbody body in Ragdoll.GetComponentsInChildren<Rigidbody>())
        {
            body.velocity = currentVelocity;
        }
    }
}
