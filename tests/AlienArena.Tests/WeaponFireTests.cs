using System.Linq;
using UnityEngine;
using Weapons;
using Xunit;

/// <summary>The weapons that shoot: shotgun (job 3) and sniper with its shard (job 4).</summary>
public class WeaponFireTests
{
    [Fact]
    public void ShotgunFiresEightPelletsDamageFallsOffWithDistanceBodiesArePushedAndThePlayerKicksBack()
    {
        using var arena = new WeaponArena(left: "WEAP_SHOTGUN");
        WeaponController hand = arena.Left;
        WeaponArena.Arm(hand, 1);
        var shotgun = (Weapons.Shotgun)hand.ActiveWeapon;
        // A wall of a target 5 m ahead: each pellet deals 15 - 0.6 per metre
        Health target = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 10), 5);
        hand.FireActiveWeapon();
        Assert.Equal(100 - 8 * (15 - 0.6 * 5), target.HP, 0.1);
        Assert.Equal(8, WeaponArena.Count("PS_OnHit(Clone)"));
        Assert.Equal(8, WeaponArena.Named("PS_ShotgunShot(Clone)").GetComponent<ParticleSystem>().particleCount);
        Assert.True(WeaponArena.Sounding("bullet_impact_01"));
        Assert.Equal(new Vector3(0, 0, -18), arena.Body.velocity);
        arena.Body.velocity = Vector3.zero;

        // The cooldown: no second shot for 0.25 s, the goo ball refills meanwhile
        Assert.False(shotgun.CanFire());
        Play.Frames(2);
        Assert.InRange(hand.ActiveWeapon.Model.Gooball.Fullness, 0, 0.99f);
        Object.Destroy(target.gameObject);
        Assert.True(Play.Until(() => shotgun.CanFire(), 1));
        Play.Frames(1);
        Assert.Equal(1, hand.ActiveWeapon.Model.Gooball.Fullness);

        // A body without health is pushed along the shot, 15 per pellet
        var crate = new GameObject("Crate");
        crate.transform.position = new Vector3(-0.3f, 1.2f, 10);
        crate.AddComponent<SphereCollider>().radius = 5;
        Rigidbody body = crate.AddComponent<Rigidbody>();
        body.mass = 10;
        body.useGravity = false;
        hand.FireActiveWeapon();
        Assert.Equal(8 * 15 / 10f, body.velocity.z, 0.01);
    }

    [Fact]
    public void SniperShardSticksWhereItHitsDetonatesOnHealthWithinTwoMetresAndBothPeersDrawTheLaser()
    {
        using var arena = new WeaponArena(wire: true, left: "WEAP_SNIPER");
        WeaponController hand = arena.Left, copy = WeaponArena.Copy(9000);
        Assert.Equal(1, arena.Deliver(hand, copy));
        WeaponArena.Arm(hand, 1);
        Assert.Equal(2, arena.Deliver(hand, copy, 2));
        Assert.True(Play.Until(() => copy.SelectedIndex == 1 && !copy.IsMorphing, 3));
        Health hit = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 5)), near = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 6)),
            far = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 7.5f));

        // The shot: the shard is spawned (networked) where the ray hits and sticks to what it hit
        Vector3 muzzle = hand.ActiveWeapon.GetMuzzlePos();
        hand.FireActiveWeapon();
        hand.ReleaseFireActiveWeapon();
        Shard shard = Object.FindObjectOfType<Shard>();
        Assert.Same(hit.transform, shard.transform.parent);
        Assert.Equal(new Vector3(-0.3f, 1.2f, 4.5f), shard.transform.position);
        Assert.Equal(30, shard.Damage);
        Assert.True(arena.Crosses("spawn Prefabs/Weapons/Projectiles/Shard"));
        Assert.Equal(new Vector3(0, 0, -36), arena.Body.velocity);
        arena.Body.velocity = Vector3.zero;

        // The laser from the muzzle to the hit on this peer, and on the other through the DrawLine event; the shot sound crosses once
        Assert.Equal(3, arena.Deliver(hand, copy, 3));
        LineRenderer[] lasers = Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "Sniper Line Renderer").ToArray();
        Assert.Equal(2, lasers.Length);
        Assert.All(lasers, l => Assert.Equal(new Vector3(-0.3f, 1.2f, 4.5f), l.GetPosition(1)));
        Assert.Contains(lasers, l => l.GetPosition(0) == muzzle);
        Assert.True(arena.Crosses("__sndmgrPlaySound"));
        Assert.False(arena.Crosses("__sndmgrPlaySound", 2, 0.4));

        // A second after the hit the shard detonates: 30 to each Health within 2 m, the explosion on both peers
        Assert.True(Play.Until(() => !shard, 3));
        Assert.Equal(new[] { 70f, 70f, 100f }, new[] { hit.HP, near.HP, far.HP });
        Assert.True(arena.Crosses("____shardDetonateSound"));
        Assert.Equal(1, WeaponArena.Count("PS_SniperExplosion(Clone)"));
        Assert.True(Play.Until(() => lasers.All(l => l.positionCount == 0), 2));
    }
}
