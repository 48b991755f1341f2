/*
 * Bundles one shot's time, origin and direction; SnitchThrower.Fire aims with ShootDir and plays
 * sound at ShootPos.
 */
using UnityEngine;

namespace Weapons
{
    public struct WeaponShootArgs
    {
        public float       Time;
        public Vector3     ShootPos;
        public Vector3     ShootDir;
    }
}
