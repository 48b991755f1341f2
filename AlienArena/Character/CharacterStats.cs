/*
 * Reports whether this networked character is locally owned and caches its Killable component on
 * first use. When it starts on the owning peer, it destroys any Rigidbody and Collider on its own
 * object.
 */
using Networking;
using UnityEngine;

public class CharacterStats : NetworkedComponent
{
    private Killable killable;

    public bool IsLocal
    {
        get
        {
            return NetID.Owned;
        }
    }

    public Killable Killable
    {
        get
        {
            // Unity's overloaded bool test also treats a destroyed component as missing, so the
            // lookup runs again in that case.
            if (!killable)
            {
                killable = GetComponent<Killable>();
            }
            return killable;
        }
    }

    protected override void Start()
    {
        base.Start();
        if (NetID.Owned)
        {
            // Can't exist if we own ourselves.
            if (GetComponent<Rigidbody>())
            {
                Destroy(GetComponent<Rigidbody>());
            }
            if (GetComponent<Collider>())
            {
                Destroy(GetComponent<Collider>());
            }
        }
    }
}
