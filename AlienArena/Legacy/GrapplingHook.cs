using UnityEngine;
using VRTK;

/// <summary>
/// Each OnHit toggles the hook: the first attaches a line and pulls, the next detaches it and
/// restarts the fire delay.
/// </summary>
public class GrapplingHook : Weapon
{
    public float pullSpeed;
    public VRTK_InteractableObject interactScript;
    private LineRenderer line;
    
    private bool active;


    // Use this for initialization
    protected override void Start()
    {
        Spread = 0;
        Damage = 0;
        FireDelay = 3;    //firing delay
        pullSpeed = 3; //speed the player is pulled

        // Expects a LineRenderer on the same object.
        line = GetComponent<LineRenderer>();    //gets line renderer
        line.startWidth = 0.1f;     //sets line's width
        line.endWidth = 0.1f;
        line.startColor = Color.black;     //sets line's color
        line.endColor = Color.black;
        line.material.color = Color.black;


        active = false;


        interactScript = GetComponent<VRTK_InteractableObject>();  

    }

    protected override void Update()
    {
        if (active)
        {
            line.SetPosition(0, this.transform.position);   //when dragging, line goes to hooks position

            if (GrabbingObject != null)   //if the hook is being held
            {
                Rigidbody rigidbody = GrabbingObject.GetComponentInParent<Rigidbody>();   //grabs players rigid body
                // Force is not normalized, so it grows with distance: 10 units from the anchor
                // gives a force of magnitude 10 every frame.
                rigidbody.AddForce(line.GetPosition(1) - this.transform.position);  //pulls player towards hook
            }
        }
    }

    protected override void OnHit(RaycastHit hitInfo)
    {
        if (!active)
        {
            line.positionCount = 2;
            line.SetPosition(0, this.transform.position);   //line goes to hit object's position
            // The anchor is the hit object's pivot, not the hit point, and stays fixed if that
            // object moves.
            line.SetPosition(1, hitInfo.transform.position);

            if (GrabbingObject != null)  //if the hook is being held
            {
                Rigidbody rigidbody = GrabbingObject.GetComponentInParent<Rigidbody>();   //grabs players rigidbody
                rigidbody.AddForce(hitInfo.transform.position - this.transform.position);    //pulls player towards that position
            }

            active = true;
        }
        else
        {
            line.positionCount = 0;
            active = false;

            NextShootTime = FireDelay;
        }
    }
}
