using UnityEngine;

/// <summary>
/// The hand's collision shape against rocks.
/// </summary>
public static class HandRockCollider
{
    // A capsule around Center: what BaseWeapon.GetCapsuleData and WeaponModel.GetCapsuleData report
    public struct Capsule
    {
        public Transform Center;
        public float Radius;
        public float Height;
    }
}
