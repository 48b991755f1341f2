/*
 * Clamps a child Rigidbody's linear speed every frame and lowers its maximum angular velocity for
 * a set time after Start. After that time, it restores the previous angular limit and disables
 * itself.
 */
using UnityEngine;

public class TimedVelocityLimiter : MonoBehaviour
{
    [Tooltip("Length of time to limit velocity before turning off the limiter")]
    public float TimeUntilDisable = 5.0f;
    [Tooltip("Speed limit")]
    public float MaxSpeed = 0.5f;
    [Tooltip("Angular speed limit in radians")]
    public float MaxAngularSpeed = 0.7854f; // 45 degrees

    float _Deadline;
    Rigidbody _Rigidbody;
    float _OldMaxAngularSpeed;

    // Start is called before the first frame update
    void Start()
    {
        // The deadline is counted from Start, so with the default 5, limiting stops 5 seconds
        // later.
        _Deadline = Time.time + TimeUntilDisable;

        _Rigidbody = GetComponentInChildren<Rigidbody>();
        if (!_Rigidbody)
        {
            // Disabling here keeps Update from running with no Rigidbody.
            enabled = false;
            return;
        }

        // The old limit is saved so it can be restored at the deadline.
        _OldMaxAngularSpeed = _Rigidbody.maxAngularVelocity;
        _Rigidbody.maxAngularVelocity = MaxAngularSpeed;
    }

    private void Update()
    {
        float speed = _Rigidbody.velocity.magnitude;
        if (speed > MaxSpeed)
        {
            // Keeps the direction and scales the length. For example, (3,4,0) has speed 5 and
            // becomes (0.3,0.4,0) at MaxSpeed 0.5.
            _Rigidbody.velocity = _Rigidbody.velocity.normalized * MaxSpeed;
        }

        if (Time.time > _Deadline)
        {
            _Rigidbody.maxAngularVelocity = _OldMaxAngularSpeed;
            // Turn ourselves off
            enabled = false;
        }
    }
}
