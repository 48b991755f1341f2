using Networking;
using UnityEngine;

/// <summary>
/// The character's health, 0 to 100, kept by the owner and synced to the other peer.
/// Damage dealt on any peer goes to the owner; a negative amount heals. Reaching 0 kills the Killable.
/// </summary>
public class Health : CharacterStats
{
    public const float MaxHP = 100;

    SyncVar<float> _hp;

    public float HP
    {
        get
        {
            return _hp.Value;
        }
    }

    public bool Alive
    {
        get
        {
            return HP > 0;
        }
    }

    protected override void InitializeSyncVars()
    {
        _hp = CreateReliableSyncVar(MaxHP);
    }

    public void TakeDamage(float amount)
    {
        if (IsLocal)
        {
            ApplyDamage(amount);
        }
        else
        {
            SendRPC("_TakeDamage", amount);
        }
    }

    [ObjectRPC("_TakeDamage")]
    void ApplyDamage(float amount)
    {
        // Only the owner changes HP; nothing hurts the dead or the invulnerable
        if (!IsLocal || !Alive || (amount > 0 && InvulnerabilityHandler.Invulnerable))
        {
            return;
        }

        _hp.Value = Mathf.Clamp(HP - amount, 0, MaxHP);

        if (!Alive && Killable)
        {
            Killable.Kill();
        }
    }
}
