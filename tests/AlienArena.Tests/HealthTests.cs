using Networking;
using UnityEngine;
using VRTK;
using Xunit;

/// <summary>Health (job 8) and the health pickups (job 9).</summary>
public class HealthTests
{
    public class Dummy : Killable
    {
        public int Deaths;
        public override void Die() { Deaths++; }
    }

    [Fact]
    public void DamageOnAnyPeerChangesTheOwnersHealthWithin0To100NegativeHealsAndZeroKillsOnce()
    {
        using var arena = new WeaponArena(wire: true);
        Health owner = WeaponArena.Target(Vector3.zero, killable: typeof(Dummy));
        Health copy = WeaponArena.Networked<Health>("OtherPeersCopy", Vector3.zero, 9200);
        arena.Mirror(copy, owner);
        arena.Mirror(owner, copy);

        owner.TakeDamage(30);
        Assert.Equal(70, owner.HP);
        owner.TakeDamage(-50);
        Assert.Equal(100, owner.HP);
        // Dealt on the copy, the damage goes to the owner (only the owner changes HP), then back as its synced value
        copy.TakeDamage(40);
        Assert.Equal(100, copy.HP);
        Assert.Equal(1, arena.Deliver(copy, owner));
        Assert.Equal(60, owner.HP);
        Assert.True(arena.Until(() => copy.HP == 60));
        // At 0: dead once through its Killable; the dead take neither damage nor healing
        owner.TakeDamage(500);
        Assert.Equal(0, owner.HP);
        Assert.False(owner.Alive);
        Assert.Equal(1, ((Dummy)owner.Killable).Deaths);
        owner.TakeDamage(-20);
        owner.TakeDamage(10);
        Assert.Equal(0, owner.HP);
        Assert.Equal(1, ((Dummy)owner.Killable).Deaths);
    }

    [Fact]
    public void GeneratorSpawnsAPickupThatHealsWhileTouchedOrOnAGrabThenRespawnsItAfterItsTime()
    {
        using var arena = new WeaponArena(wire: true);
        Health me = arena.Character.GetComponent<Health>();
        me.TakeDamage(60);
        var generator = WeaponArena.Networked<HealthPickupGenerator>("Generator", new Vector3(0, 1, 1));
        generator.respawnTime = 1;
        var copy = WeaponArena.Networked<HealthPickupGenerator>("OtherPeersGenerator", new Vector3(0, 1, 1), 9300);
        arena.Mirror(generator, copy);
        var touch = arena.LeftController.GetComponent<VRTK_InteractTouch>();
        WeaponArena.Arm(arena.Left, 0);

        // The owner spawns the pickup (networked) on the generator
        Assert.True(Play.Until(() => generator.GetComponentInChildren<HealthPickup>(), 2));
        HealthPickup pickup = generator.GetComponentInChildren<HealthPickup>();
        Assert.Equal(new Vector3(0, 1.2f, 1), pickup.transform.position);
        Assert.True(arena.Crosses("spawn Prefabs/Arena/Health Pickup"));

        // A touch heals 25 at once and 25 more over its duration, 2.5 each tenth of a second while still touched, then it goes and the timer restarts on both peers
        pickup.Duration = 1;
        touch.ForceTouch(pickup.gameObject);
        Assert.Equal(40 + 25 + 2.5f, me.HP);
        Assert.True(Play.Until(() => !pickup, 3));
        Assert.Equal(90, me.HP, 0.01);
        Assert.True(generator.Timer.Value > NetworkTime.timeSinceLevelLoad);
        Assert.True(arena.Until(() => copy.Timer.Value == generator.Timer.Value, 2));

        // After the respawn time another; this one wants a grab, and heals at once
        Assert.True(Play.Until(() => generator.GetComponentInChildren<HealthPickup>(), 2));
        pickup = generator.GetComponentInChildren<HealthPickup>();
        pickup.GrabToPickup = true;
        pickup.DoHealOverTime = false;
        touch.ForceTouch(pickup.gameObject);
        Assert.Equal(90, me.HP, 0.01);
        arena.LeftController.GetComponent<VRTK_InteractGrab>().AttemptGrab();
        Assert.Equal(100, me.HP);
        Play.Frames(1);
        Assert.False(pickup);
    }
}
