using UnityEngine;
using Networking;

public class GGrenadeThrower : Weapon
{
    public Rigidbody grenade;    //the grenade
    public float ThrowSpeed; //the speed the grenades travel when thrown

    // Use this for initialization
    protected override void Start()
    {
        // Overwrites any serialized ThrowSpeed and FireDelay values when the component starts.
        ThrowSpeed = 5;
        FireDelay = 10;
    }

    public override void Shoot()
    {
    }
}
