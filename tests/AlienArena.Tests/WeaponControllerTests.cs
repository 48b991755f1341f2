using System.Collections.Generic;
using System.Linq;
using Networking;
using UnityEngine;
using Weapons;
using Xunit;

/// <summary>WeaponController (job 1): weapons from the loadout, switching with the morph, firing on the local weapon and on the remote copy;
/// the remote copy of the character following its owner.</summary>
public class WeaponControllerTests
{
    [Fact]
    public void LoadoutBuildsWeaponsThenSwitchingAndFiringRunOnTheOwnerAndOnItsRemoteCopy()
    {
        using var arena = new WeaponArena(wire: true, left: "WEAP_GRENADE");
        WeaponController hand = arena.Left, copy = WeaponArena.Copy(9000);
        // Start: the grapple first, then the lobby's bottom and top left slots (the grenade set, the shotgun by default); the other peer is told
        Assert.True(Play.Until(() => hand.Weapons != null));
        Assert.Equal(new[] { typeof(Grapple), typeof(GrenadeThrower), typeof(Weapons.Shotgun) }, hand.Weapons.Select(w => w.GetType()));
        Assert.Equal(new List<string> { "WEAP_GRAPPLE", "WEAP_GRENADE", "WEAP_SHOTGUN" }, Loadout.LeftWeaponIDs);
        Assert.Contains(hand, WeaponController.LocalWeapons);
        Assert.All(hand.Weapons, w => Assert.Same(arena.LeftController.transform, w.Model.transform.parent));
        Assert.Equal(1, arena.Deliver(hand, copy));
        Assert.Equal(new[] { "Grapple", "Gravity Grenade", "Shotgun" }, copy.Weapons.Select(w => w.DisplayName));
        Assert.All(copy.Weapons, w => Assert.Same(copy.transform, w.Model.transform.parent));

        // Once the controller shows, slot 0 is selected: the grapple unholsters; the others stay hidden
        Assert.True(Play.Until(() => WeaponArena.Shown(hand.Weapons[0]), 3));
        Assert.False(WeaponArena.Shown(hand.Weapons[2]));
        arena.Deliver(hand, copy);

        // Selecting a slot sends changeWeaponRPC, locks input and morphs: half way the grapple holsters, the shotgun unholsters
        hand.SelectedIndex = 5;
        Assert.Equal(2, hand.SelectedIndex);
        Assert.False(hand.Input.enabled);
        Assert.True(hand.IsMorphing);
        Assert.True(Play.Until(() => !hand.IsMorphing, 3));
        Assert.True(hand.Input.enabled);
        Assert.True(WeaponArena.Shown(hand.Weapons[2]));
        Assert.False(WeaponArena.Shown(hand.Weapons[0]));
        Assert.Equal(1, arena.Deliver(hand, copy));
        Assert.Equal(2, copy.SelectedIndex);
        Assert.True(Play.Until(() => WeaponArena.Shown(copy.Weapons[2]), 3));

        // Firing: the owner's shotgun shoots its eight pellets and draws them; the copy fires too and draws the same lines
        hand.FireActiveWeapon();
        hand.ReleaseFireActiveWeapon();
        ParticleSystem shots = WeaponArena.Named("PS_ShotgunShot(Clone)").GetComponent<ParticleSystem>();
        Assert.Equal(8, shots.particleCount);
        Assert.Equal(1 + 8 + 1, arena.Deliver(hand, copy, 10));
        Assert.Equal(2, Object.FindObjectsOfType<ParticleSystem>().Count(p => p.name == "PS_ShotgunShot(Clone)" && p.particleCount == 8));
        Assert.True(((Weapons.Shotgun)copy.Weapons[2]).NextShootTime < 0);
        Assert.False(hand.ActiveWeapon.CanFire());

        // The other peer's copy of the character follows its owner by the transform sync: root, camera object and hands, the copy's
        // shotgun in its hand. The player walks 5 m ahead (the body, its centre of mass, under the headset); a shot from the hand left
        // behind hits the copy where the player now stands, away from its spawn, and the damage reaches the owner
        Transform mine = arena.Character.transform, theirs = copy.transform.parent;
        var parts = mine.GetComponentsInChildren<NetworkedTransform>().Zip(theirs.GetComponentsInChildren<NetworkedTransform>()).ToArray();
        Assert.Equal(4, parts.Length);
        foreach (var (owned, copied) in parts) arena.Mirror(owned, copied);
        Health health = mine.GetComponent<Health>();
        arena.Mirror(theirs.GetComponent<Health>(), health);
        arena.Body.velocity = Vector3.zero;
        arena.PlayArea.transform.position = Vector3.zero;
        arena.Body.centerOfMass = new Vector3(0, 1, 5);
        arena.Head.transform.localPosition = new Vector3(0, 1.6f, 5);
        arena.RightController.transform.localPosition = new Vector3(0.4f, 1.3f, 4.6f);
        static bool Near(Vector3 a, Vector3 b) { return Vector3.Distance(a, b) < 0.03f; }
        Assert.True(arena.Until(() => parts.All(p => Near(p.First.transform.position, p.Second.transform.position)), 3));
        Assert.True(Near(new Vector3(0, 0.55f, 5), theirs.position));
        Assert.True(Near(arena.LeftController.transform.position, copy.ActiveWeapon.Model.transform.position));
        Assert.True(Play.Until(() => hand.ActiveWeapon.CanFire(), 1));
        hand.FireActiveWeapon();
        hand.ReleaseFireActiveWeapon();
        int hits = WeaponArena.Count("PS_OnHit(Clone)");
        Assert.Equal(1 + 8 + 1 + hits, arena.Deliver(hand, copy, 10 + hits));
        Assert.InRange(health.HP, 100 - hits * (15 - 0.6f * 4.5f), 100 - hits * (15 - 0.6f * 5f));
        Assert.InRange(hits, 1, 8);

        // AddWeapon appends a hidden weapon; DestroyController removes the controller on both peers and its models with it
        hand.AddWeapon("WEAP_GRENADE");
        Assert.IsType<GrenadeThrower>(hand.Weapons[3]);
        Assert.False(WeaponArena.Shown(hand.Weapons[3]));
        WeaponModel model = hand.Weapons[0].Model;
        hand.DestroyController();
        Assert.Equal(1, arena.Deliver(hand, copy));
        Play.Frames(2);
        Assert.False(hand);
        Assert.False(copy);
        Assert.False(model);
        Assert.DoesNotContain(hand, WeaponController.LocalWeapons);
    }

    [Fact]
    public void TheCopyFollowsAnOwnerThatRestedAndLagCompensationPutsTheOwnerBack()
    {
        using var arena = new WeaponArena(wire: true);
        foreach (var part in arena.Character.GetComponentsInChildren<NetworkedTransform>()) part.enabled = false;
        var owner = WeaponArena.Networked<NetworkedTransform>("Glider", new Vector3(0, 0, 10));
        var copy = WeaponArena.Networked<NetworkedTransform>("Glider", new Vector3(0, 0, 10), 9000);
        arena.Mirror(owner, copy);
        float furthest = 10;
        bool back = false;
        PhysicsController.Instance.OnPhysicsTick += () => { back |= copy.transform.position.z < furthest - 0.01f; furthest = Mathf.Max(furthest, copy.transform.position.z); };
        // The only networked transform glides 3 m in 1 s, rests 3 s (sent again only once its acknowledged snapshot leaves the
        // history), glides on 3 m: the copy follows it there, never stepping back
        float start = PhysicsController.timeSinceLevelLoad;
        float Glide(float t) { return 10 + 3 * Mathf.Clamp(t, 0, 1) + 3 * Mathf.Clamp(t - 4, 0, 1); }
        arena.Until(() => { owner.transform.position = new Vector3(0, 0, Glide(PhysicsController.timeSinceLevelLoad - start)); return false; }, 5.2);
        Assert.True(arena.Until(() => copy.transform.position.z > 15.99f, 2));
        Assert.False(back);
        // Lag compensation rolls the owner back to half way through its second glide; the reset puts it back
        TransformSyncManager.Instance.LagCompensation(start + 4.5f);
        Assert.InRange(owner.transform.position.z, 14.4f, 14.6f);
        TransformSyncManager.Instance.ResetLagCompensation();
        Assert.Equal(16, owner.transform.position.z);
    }
}
