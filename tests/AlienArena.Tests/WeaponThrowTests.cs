using System.Linq;
using UnityEngine;
using Weapons;
using Xunit;

/// <summary>The weapons that throw: the gravity grenade (job 5) and the snitch (job 6).</summary>
public class WeaponThrowTests
{
    static Rigidbody Ball(Vector3 at, int remoteId = 0)
    {
        Rigidbody ball = remoteId > 0 ? WeaponArena.Networked<Rigidbody>("Ball", at, remoteId) : new GameObject("Ball").AddComponent<Rigidbody>();
        ball.transform.position = at;
        ball.useGravity = false;
        ball.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
        return ball;
    }

    [Fact]
    public void GrenadePrimesInHandIsThrownCoolsDownAndImplodesPullingNearbyBodies()
    {
        using var arena = new WeaponArena(kbm: true, left: "WEAP_GRENADE");
        WeaponController hand = arena.Left;
        WeaponArena.Arm(hand, 1);
        var thrower = (GrenadeThrower)hand.ActiveWeapon;
        WeaponModel model = thrower.Model;
        GameObject inHand = model.Muzzle.GetChild(0).gameObject;
        Renderer glow = model.GetComponent<Renderer>();

        // Priming: the thrower opens, the grenade grows in the hand, the held sound plays
        hand.FireActiveWeapon();
        Assert.True(model.GetComponent<Animator>().GetBool("Open"));
        Assert.True(inHand.activeSelf);
        Assert.True(WeaponArena.Sounding("gravgrenadeheld"));
        Assert.True(Play.Until(() => inHand.transform.localScale == Vector3.one, 2));

        // The throw: along where the player looks (6 m/s on keyboard), from the muzzle; the thrower closes
        hand.ReleaseFireActiveWeapon();
        GravityGrenade grenade = Object.FindObjectOfType<GravityGrenade>();
        Rigidbody rb = grenade.GetComponent<Rigidbody>();
        Assert.Equal(new Vector3(0, 0, 6), rb.velocity);
        Assert.Equal(model.Muzzle.position, grenade.transform.position);
        Assert.False(inHand.activeSelf);
        Assert.False(model.GetComponent<Animator>().GetBool("Open"));
        Assert.True(WeaponArena.Sounding("gravgrenadethrow"));

        // The cooldown: no new grenade for 3 s, the glow dims to black
        Play.Frames(2);
        Assert.False(thrower.CanFire());
        Assert.InRange(glow.material.GetColor("_EmissionColor").b, 0, 0.1f);

        // Two seconds after the throw it implodes where it has fallen to, hidden; at 3 s the thrower is ready again; for 4 s the implosion
        // pulls the bodies within its radius that this peer owns or nobody does
        Assert.True(Play.Until(() => !grenade.GetComponent<Collider>().enabled, 3));
        Assert.True(rb.isKinematic);
        Vector3 at = grenade.transform.position;
        Rigidbody ball = Ball(at + new Vector3(3, 0, 0)), remote = Ball(at + new Vector3(-3, 0, 0), 9001), outside = Ball(at + new Vector3(0, 7, 0));
        Assert.False(grenade.GetComponent<Renderer>().enabled);
        Assert.Equal(2 * Vector3.one, WeaponArena.Named("PS_GravityGrenade(Clone)").localScale);
        Assert.True(Play.Until(() => WeaponArena.Sounding("WeaponReady"), 2));
        Assert.True(thrower.CanFire());
        Assert.Equal(Color.blue, glow.material.GetColor("_EmissionColor"));
        Assert.True(Play.Until(() => ball.velocity.x < -0.1f, 3));
        Assert.Equal(0, ball.velocity.y, 3);
        Assert.Equal(Vector3.zero, remote.velocity);
        Assert.Equal(Vector3.zero, outside.velocity);
        Assert.True(Play.Until(() => !grenade, 4));
    }

    [Fact]
    public void AFireBegunWithTheShotgunAndReleasedAfterASwitchToTheThrowerThrowsNothing()
    {
        using var arena = new WeaponArena(left: "WEAP_GRENADE");
        WeaponController hand = arena.Left;
        WeaponArena.Arm(hand, 2);
        hand.FireActiveWeapon();
        hand.SelectedIndex = 1;
        Assert.True(Play.Until(() => !hand.IsMorphing, 3));
        hand.ReleaseFireActiveWeapon();
        Assert.False(Object.FindObjectOfType<GravityGrenade>());
    }

    [Fact]
    public void GrenadeFromAClientIsSpawnedByTheServersCopyOfTheHand()
    {
        using var arena = new WeaponArena(wire: true, client: true, left: "WEAP_GRENADE");
        WeaponController hand = arena.Left, serverCopy = WeaponArena.Copy(9000);
        Assert.Equal(1, arena.Deliver(hand, serverCopy));
        WeaponArena.Arm(hand, 1);
        Assert.Equal(2, arena.Deliver(hand, serverCopy, 2));
        Assert.True(Play.Until(() => !serverCopy.IsMorphing, 3));
        arena.Body.velocity = new Vector3(1, 0, 0);
        hand.FireActiveWeapon();
        hand.ReleaseFireActiveWeapon();
        Vector3 muzzle = hand.ActiveWeapon.Model.Muzzle.position;
        // The client spawns nothing itself: it asks, and the server's copy spawns the grenade with the client's throw
        Assert.False(Object.FindObjectOfType<GravityGrenade>());
        Assert.Equal(3, arena.Deliver(hand, serverCopy, 3));
        GravityGrenade grenade = Object.FindObjectOfType<GravityGrenade>();
        Assert.Equal(new Vector3(1, 0, 0), grenade.GetComponent<Rigidbody>().velocity);
        Assert.Equal(muzzle, grenade.transform.position);
        Assert.True(arena.Crosses("spawn Prefabs/Weapons/Projectiles/GravityGrenade"));
        Assert.Single(Object.FindObjectsOfType<GravityGrenade>());
    }

    [Fact]
    public void SnitchFliesOutTurnsBackAfterTenMetresComesBackOnASecondFireAndHitsEveryHealthWithinEightMetres()
    {
        using var arena = new WeaponArena(left: "WEAP_SNITCH");
        WeaponController hand = arena.Left;
        WeaponArena.Arm(hand, 1);
        var thrower = (SnitchThrower)hand.ActiveWeapon;
        Renderer glow = thrower.Model.GetComponent<Renderer>();
        Vector3 muzzle = thrower.GetMuzzlePos();

        // Launch: the snitch leaves the muzzle along the aim, the thrower's glow drains; no switching while it is out
        hand.FireActiveWeapon();
        Snitch snitch = thrower.snitch;
        Assert.False(thrower.inHand);
        Assert.False(thrower.AllowWeaponSwitch());
        Assert.True(WeaponArena.Sounding("Launch"));
        Assert.NotNull(WeaponArena.Named("PS_SnitchCannon_Shot(Clone)"));
        Assert.True(Play.Until(() => glow.material.GetColor("_EmissionColor") == Color.black, 1));
        // Out to 10 m, then back, its spine shrinking within the last 8 m, into the hand: 1.5 s to recharge the glow
        float farthest = 0, smallest = 1;
        Assert.True(Play.Until(() =>
        {
            if (!snitch) return true;
            farthest = Mathf.Max(farthest, (snitch.transform.position - muzzle).z);
            if (farthest > 9) smallest = Mathf.Min(smallest, snitch.Spine.localScale.x);
            return false;
        }, 6));
        Assert.InRange(farthest, 10, 10.5f);
        Assert.InRange(smallest, 0, 0.1f);
        Assert.True(thrower.inHand);
        Assert.False(thrower.CanFire());
        Assert.True(Play.Until(() => glow.material.GetColor("_EmissionColor") == Color.blue && thrower.CanFire(), 2));

        // A second fire calls it back at once
        hand.FireActiveWeapon();
        snitch = thrower.snitch;
        Play.Frames(10);
        hand.FireActiveWeapon();
        Assert.True(Play.Until(() => !snitch, 1));
        Assert.True(Play.Until(() => thrower.CanFire(), 2));

        // A hit: 20 to each Health within 8 m of it, the explosion, and back to the hand
        Health hit = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 3)), near = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 8)),
            far = WeaponArena.Target(new Vector3(-0.3f, 1.2f, 12));
        hand.FireActiveWeapon();
        snitch = thrower.snitch;
        Assert.True(Play.Until(() => !snitch, 2));
        Assert.Equal(new[] { 80f, 80f, 100f }, new[] { hit.HP, near.HP, far.HP });
        Assert.NotNull(WeaponArena.Named("PS_SnitchExplosion(Clone)"));
        Assert.True(thrower.inHand);

        // On the keyboard the throw aims along the view (here +x, the model faces +z): the aim root turns, the muzzle with it, the snitch flies out along +x
        Assert.True(Play.Until(() => thrower.CanFire(), 2));
        arena.Rules.AIKBM.SetActive(true);
        arena.Neck.transform.rotation = Quaternion.Euler(0, 90, 0);
        hand.FireActiveWeapon();
        snitch = thrower.snitch;
        muzzle = thrower.GetMuzzlePos();
        Play.Frames(30);
        Vector3 flown = snitch.transform.position - muzzle;
        Assert.True(flown.x > 2 && new Vector2(flown.y, flown.z).magnitude < 0.05f, flown.ToString());
    }
}
