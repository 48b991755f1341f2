/*
 * Makes a grabbed rock stop colliding with the grabbing player's body collider, and restores
 * collisions once all local hands let go. The owning player's grab state is sent over RPC with its
 * NetworkId, so other peers apply the same collision ignore for that player.
 */
using UnityEngine;
using Networking;
using VRTK;

public class NetworkedRockGrab : NetworkedComponent
{
    const string GrabbedRemotelyRPC = "NetRockGrabRemote";
    

    public Collider RockCollider
    {
        get
        {
            if (!_col)
            {
                _col = GetComponentInChildren<Collider>();
            }
            return _col;
        }
    }

    VRTK_InteractableObject _interact = null;
    Collider _col = null;

    void Grabbed(AlienRenderer rend, Collider remoteCollider, bool grabbed)
    {
        Collider ourBody = this.RockCollider;

        if (ourBody && remoteCollider)
        {
            Physics.IgnoreCollision(ourBody, remoteCollider, grabbed);

            // Only an owned renderer sends the RPC. The receiving path passes a remote renderer,
            // so it never re-broadcasts.
            if (rend.NetID.Owned)
            {
                SendRPC(GrabbedRemotelyRPC, rend.NetID, grabbed);
            }
        }
    }

    [ObjectRPC(GrabbedRemotelyRPC)]
    void grabbedByRemotePlayer(NetworkId id, bool grabbed)
    {
        AlienRenderer rend = id.GetComponent<AlienRenderer>();
        if (rend)
        {
            Grabbed(rend, rend.GetComponentInChildrenNoAlloc<Collider>(), grabbed);
        }
    }

    /// <summary>
    /// Counts local hands holding the rock. For example, a left grab makes it 1 and a right grab
    /// makes it 2. Releasing left gives 1 and keeps collisions ignored, and releasing right gives 0
    /// and restores them.
    /// </summary>
    int grabCount = 0;
    void OnGrab(object sender, InteractableObjectEventArgs args)
    {
        AudioSource source = SoundManager.PlaySpatialSound(args.interactingObject.transform.position,
            "Sounds/Character/Hands/GrabRock", null, SoundManager.GetMixerGroup("Master/Characters/LocalPlayerSounds"), 0.8f, 1F, 1.0f, true,
            "Master/Characters/EnemySounds");
        // The grab sound is played without spatialization.
        source.spatialize = false;

        ++grabCount;
        Grabbed(AlienRenderer.Local, VRTK_BodyPhysics.bodyRigidbody.GetComponentInChildrenNoAlloc<Collider>(), true);
    }

    void OnRelease(object sender, InteractableObjectEventArgs args)
    {
        --grabCount;
        if (grabCount == 0)
        {
            Grabbed(AlienRenderer.Local, VRTK_BodyPhysics.bodyRigidbody.GetComponentInChildrenNoAlloc<Collider>(), false);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // The component is cached so that OnDisable unsubscribes from the same instance.
        _interact = GetComponent<VRTK_InteractableObject>();
        _interact.InteractableObjectGrabbed += OnGrab;
        _interact.InteractableObjectUngrabbed += OnRelease;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        _interact.InteractableObjectGrabbed -= OnGrab;
        _interact.InteractableObjectUngrabbed -= OnRelease;
    }
}
