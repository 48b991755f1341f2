/*
 * Configures a zero-spread, 50-damage weapon with five seconds between shots.
 */
using Networking;
using UnityEngine;
using VRTK;

public class Sniper : Weapon
{
    protected override void Start()
    {
        Spread = 0f;
        Damage = 50;
        FireDelay = 5f;
    }
}
