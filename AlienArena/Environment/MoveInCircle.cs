using UnityEngine;

// Circle path for test ball target
public class MoveInCircle : MonoBehaviour
{
    // Radius of circle
    public float radius;
    // Speed of motion
    public float slowMultiplier;

    // Timer for elapsed time
    private float timer;

    // Reset time to zero
    void Start()
    {
        timer = 0;
    }

    // Set object position in a circle with respect to time
    void Update()
    {
        timer += Time.deltaTime;
        // Larger slowMultiplier slows the orbit; one full lap takes 2π × slowMultiplier seconds,
        // e.g. about 12.6 s for 2.
        float theta = timer / slowMultiplier;
        gameObject.transform.position = new Vector3(Mathf.Sin(theta) * radius ,0f , Mathf.Cos(theta)  * radius);

        // Also update object facing
        float facingDegree = theta * Mathf.Rad2Deg;
        gameObject.transform.localEulerAngles = new Vector3(0f, facingDegree, 0f);
    }
}
