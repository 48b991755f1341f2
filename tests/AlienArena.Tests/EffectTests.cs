using Networking;
using UnityEngine;
using Xunit;

/// <summary>Effects (job 10): particles here and on the other peer, forces that reach a body's owner, impact sounds by material.</summary>
public class EffectTests
{
    // A body: nobody's (no id), this peer's (owned) or the other peer's (a copy answering to remoteId)
    static Rigidbody Body(string name, bool networked, int remoteId = 0)
    {
        Rigidbody rb = networked ? WeaponArena.Networked<Rigidbody>(name, Vector3.zero, remoteId) : new GameObject(name).AddComponent<Rigidbody>();
        rb.gameObject.AddComponent<SphereCollider>();
        rb.useGravity = false;
        rb.mass = 2;
        return rb;
    }

    static PhysicsSound Sound(Rigidbody body, PhysicsSound.MaterialType material)
    {
        body.mass = 1000;
        var sound = body.gameObject.AddComponent<PhysicsSound>();
        sound.Material = material;
        return sound;
    }

    static void Collide(PhysicsSound a, PhysicsSound b, Vector3 impulse)
    {
        var contact = new ContactPoint { point = new Vector3(0, 1, 0), normal = Vector3.up };
        Engine.Send(a, "OnCollisionEnter", new Collision { collider = b.GetComponent<Collider>(), impulse = impulse, contacts = new[] { contact } });
    }

    [Fact]
    public void ParticlesPlayOnBothPeersForcesReachTheBodysOwnerAndCollisionsSoundByMaterial()
    {
        using var arena = new WeaponArena(wire: true);
        arena.Run.UnionWith(new[] { "____sRPCSpawnParticle", "___rigidbodyNetworkedAddForceAtPositionRPC" });

        // A particle effect here, facing its direction, not looping; the same on the other peer; each gone after its lifetime
        EffectSpawner.SpawnParticleNetworked("Effects/ParticleSystems/Collisions/PS_OnHit", new Vector3(1, 2, 3), Vector3.right);
        Transform hit = WeaponArena.Named("PS_OnHit(Clone)");
        Assert.Equal(new Vector3(1, 2, 3), hit.position);
        WeaponArena.Near(Vector3.right, hit.forward);
        Assert.False(hit.GetComponent<ParticleSystem>().main.loop);
        Assert.True(arena.Crosses("____sRPCSpawnParticle"));
        Assert.Equal(2, WeaponArena.Count("PS_OnHit(Clone)"));
        Assert.True(Play.Until(() => WeaponArena.Count("PS_OnHit(Clone)") == 0, 2));
        EffectSpawner.SpawnParticleLocal("Effects/Nothing", Vector3.zero, Quaternion.identity, Vector3.one);
        Assert.Contains("Received particle spawn for unknown resource Effects/Nothing", arena.Log);

        // A force on nobody's or this peer's body applies here; on the other peer's body it goes to its owner, there
        Rigidbody loose = Body("Loose", false), mine = Body("Mine", true);
        Rigidbody theirs = Body("Theirs", true, 9400), theirsThere = Body("TheirsAtTheirOwner", true);
        arena.Mirror(theirs.GetComponent<NetworkId>(), theirsThere.GetComponent<NetworkId>());
        loose.NetworkedAddForce(Vector3.up * 2, ForceMode.Impulse);
        mine.NetworkedAddForceAtPosition(Vector3.up * 2, Vector3.zero, ForceMode.Impulse);
        theirs.NetworkedAddForceAtPosition(Vector3.up * 2, Vector3.zero, ForceMode.Impulse);
        Assert.Equal(Vector3.up, loose.velocity);
        Assert.Equal(Vector3.up, mine.velocity);
        Assert.Equal(Vector3.zero, theirs.velocity);
        Assert.True(arena.Until(() => theirsThere.velocity == Vector3.up, 2));

        // Rock on rock: the sound by the impact's weight (networked, once for the pair) and dust; a character on a rock: a hit
        PhysicsSound rockA = Sound(Body("RockA", false), PhysicsSound.MaterialType.Rock);
        PhysicsSound rockB = Sound(Body("RockB", false), PhysicsSound.MaterialType.Rock);
        Collide(rockA, rockB, Vector3.right);
        Collide(rockB, rockA, Vector3.right);
        Collide(rockA, rockB, Vector3.right);
        Assert.Single(Object.FindObjectsOfType<SoundManagerSpawnedAudioSource>(), s => s.Source.clip.name == "RockOnRockL");
        Assert.True(arena.Crosses("__sndmgrPlaySound"));
        Assert.Equal(new Vector3(0, 1, 0), WeaponArena.Named("PS_RockCollision(Clone)").position);
        Collide(rockA, rockB, 30 * Vector3.right);
        Assert.True(WeaponArena.Sounding("RockOnRockVH"));
        PhysicsSound body = Sound(Body("Body", false), PhysicsSound.MaterialType.Character);
        Collide(rockA, body, Vector3.right);
        Assert.True(WeaponArena.Sounding("Hit01"));
    }
}
