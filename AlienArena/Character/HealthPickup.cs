/*
 * Heals the local player's Health when the pickup is touched, or grabbed if GrabToPickup is set,
 * and heals by passing negative amounts to TakeDamage. With DoHealOverTime, the pickup applies an
 * instant heal and then runs a regen coroutine both locally and, through an RPC, on the other
 * peers. When the coroutine ends, the owner asks the parent HealthPickupGenerator to reset its
 * timer and destroys the pickup. Without DoHealOverTime, the pickup heals once, resets the
 * generator and destroys itself at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRTK;
using Networking;


public class HealthPickup : NetworkedComponent
{
    private Health _health;
    /// <summary>
    /// This flag guards only the heal-over-time path against re-activation. The instant path
    /// destroys the object instead.
    /// </summary>
    private bool touched = false;

    [Tooltip("Heal amount on activation")]
    public float Healing = 25.0f;
    [Tooltip("Heal amount over time after activation")]
    public float Regen = 25.0f;
    public float Duration = 2.0f;
    public float IntervalLength = 0.1f;
    [Tooltip("If true, additional healing takes place over time while touching pickup")]
    public bool DoHealOverTime = true;
    [Tooltip("If true, requires a grab action to pick it up, otherwise only a touch action.")]
    public bool GrabToPickup = false;
    

    private Health health
    {
        get
        {
            if (!_health)
            {
                // The pickup always resolves the local player's Health through the GameRules
                // singleton, so every peer heals its own character.
                _health = SingletonBehaviour<GameRules>.Instance.LocalCharacterRenderer.GetComponent<Health>();
            }
            return _health;
        }
    }

    void InternalGrabHandler(object sender, InteractableObjectEventArgs e)
    {
        Debug.Log("Grabbed health");
        if (GrabToPickup && !touched)
        {
            if (DoHealOverTime)
            {
                touched = true;
                ActivateHealth();
            }
            else
            {
                PickupHealth();
            }
        }
    }

    void InternalTouchHandler(object sender, InteractableObjectEventArgs e)
    {
        Debug.Log("Touched health");
        if (!GrabToPickup && !touched)
        {
            if (DoHealOverTime)
            {
                touched = true;
                ActivateHealth();
            }
            else
            {
                PickupHealth();
            }
        }
    }

    IEnumerator HealthRegenCoroutine()
    {
        VRTK_InteractableObject interactable = GetComponent<VRTK_InteractableObject>();
        // Spreads Regen evenly over Duration / IntervalLength ticks. For example, 25 / (2 / 0.1) =
        // 25 / 20 = 1.25 HP per tick.
        float healingPerInterval = Regen / (Duration / IntervalLength);
        for (float i = 0.0f; i < Duration; i += IntervalLength)
        {
            // A tick heals only while the interactable reports being touched, but untouched ticks
            // still use up the duration.
            if (interactable.IsTouched())
            {
                try
                {
                    health.TakeDamage(-healingPerInterval);
                    Debug.Log(healingPerInterval);
                }
                catch (System.Exception e)
                {
                    Debug.LogError(e);
                }
            }
            Debug.Log(i);
            yield return new WaitForSeconds(IntervalLength);
        }

        // Only the owner resets the generator and destroys the pickup. Other peers just run the
        // heal loop.
        if (NetID.Owned)
        {
            // Reset timer only if the health pickup hasn't been removed already (e.g. from grabbing it)
            if (transform.parent != null)
            {
                HealthPickupGenerator g;
                if (g = GetComponentInParent<HealthPickupGenerator>())
                {
                    g.ResetTimer();
                }
            }
            
            Destroy(gameObject);
        }
    }

    public const string StartHealthRegenRPC = "_StartHealthRegenRPC";
    [ObjectRPC(StartHealthRegenRPC)]
    void StartHealthRegen()
    {
        // Runs both from ActivateHealth and when the RPC named above arrives from another peer.
        StartCoroutine(HealthRegenCoroutine());
    }

    void ActivateHealth()
    {
        // If no local Health exists, the instant heal is skipped, but regen still starts.
        if (health)
        {
            try
            {
                health.TakeDamage(-Healing);
                Debug.Log(Healing);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        StartHealthRegen();
        // The coroutine is started locally first and then sent out, so every peer runs the timer.
        SendRPC(StartHealthRegenRPC);
    }

    void PickupHealth()
    {
        if (health)
        {
            try
            {
                health.TakeDamage(-Healing);
                Debug.Log(health.HP);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        // Reset timer
        if (transform.parent != null)
        {
            HealthPickupGenerator g;
            if (g = GetComponentInParent<HealthPickupGenerator>())
            {
                g.ResetTimer();
            }
        }

        // Unlike the regen path, this destroy happens on whichever peer picked it up, whether or
        // not that peer owns the pickup.
        Destroy(gameObject);
    }

    public const string SetParentNetworkedRPC = "SetParentNetworked";
    [ObjectRPC(SetParentNetworkedRPC)]
    void SetParentNetworked(int id, Vector3 pos)
    {
        // Resolves the generator's network id and re-parents this pickup at the given local
        // position, so remote copies sit on the same generator.
        NetworkId pgID = NetworkId.GetObjectByID((NetIdType)id);
        transform.parent = pgID.transform;
        transform.localPosition = pos;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Subscribe to grab and touch actions
        VRTK_InteractableObject io = GetComponent<VRTK_InteractableObject>();
        if (io)
        {
            // Delegates built from the same instance method compare equal, so the matching `-=` in
            // OnDisable removes these handlers.
            io.InteractableObjectGrabbed += new InteractableObjectEventHandler(InternalGrabHandler);
            io.InteractableObjectTouched += new InteractableObjectEventHandler(InternalTouchHandler);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Unsubscribe
        VRTK_InteractableObject io = GetComponent<VRTK_InteractableObject>();
        if (io)
        {
            io.InteractableObjectGrabbed -= new InteractableObjectEventHandler(InternalGrabHandler);
            io.InteractableObjectTouched -= new InteractableObjectEventHandler(InternalTouchHandler);
        }
    }

}
