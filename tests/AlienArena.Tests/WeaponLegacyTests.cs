using Networking;
using UnityEngine;
using VRTK;
using Xunit;

/// <summary>The first weapon set beside the current one (job 12): VRTK-used guns, the hook, the grenades, the old morpher; the avatar's hands on the current weapon's handle.</summary>
public class WeaponLegacyTests
{
    // A legacy gun as its prefab held it: the weapon on a usable interactable (WeaponInteractor), aiming along +z
    static T Gun<T>(Vector3 at) where T : Weapon
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<WeaponInteractor>();
        go.AddComponent<LineRenderer>();
        T gun = go.AddComponent<T>();
        go.SetActive(true);
        Play.Frames(1);
        return gun;
    }

    static void Use(Weapon gun) { WeaponArena.Raise(gun.GetComponent<WeaponInteractor>(), "InteractableObjectUsed"); }

    [Fact]
    public void LegacyGunsShootWhenUsedTheHookPullsItsHolderTheGrenadePullsAfterFourSeconds()
    {
        using var arena = new WeaponArena();
        Health target = WeaponArena.Target(new Vector3(0, 0, 4), 1);
        // The sniper: one shot of 50, then 5 s to wait
        Sniper sniper = Gun<Sniper>(Vector3.zero);
        Use(sniper);
        Use(sniper);
        Assert.Equal(50, target.HP);
        // The shotgun: eight pellets of 5 within 5 degrees, each drawn for 0.1 s, kicking the player back 4 once
        Shotgun shotgun = Gun<Shotgun>(Vector3.zero);
        Use(shotgun);
        Assert.Equal(10, target.HP);
        LineRenderer[] lines = shotgun.GetComponentsInChildren<LineRenderer>();
        Assert.Equal(9, lines.Length);
        Assert.All(lines[1..], l => Assert.InRange(l.GetPosition(1).z, 3, 3.1f));
        Assert.Equal(new Vector3(0, 0, -4), arena.Body.velocity);
        Assert.True(Play.Until(() => lines[1].positionCount == 0, 1));
        arena.Body.velocity = Vector3.zero;

        // The hook, held by the left controller: the line to what it hits, and a pull on the holder's body toward it
        GrapplingHook hook = Gun<GrapplingHook>(new Vector3(0, 0, 1));
        arena.LeftController.GetComponent<VRTK_InteractTouch>().ForceTouch(hook.gameObject);
        arena.LeftController.GetComponent<VRTK_InteractGrab>().AttemptGrab();
        Assert.Same(arena.LeftController, hook.GrabbingObject);
        Use(hook);
        Assert.Equal(2, hook.GetComponent<LineRenderer>().positionCount);
        Assert.Equal(target.transform.position, hook.GetComponent<LineRenderer>().GetPosition(1));
        Assert.True(arena.Body.velocity.z > 0);

        // The grenade thrower throws nothing; the old grenade sets what is within 4 m moving toward it at 4 m/s after 4 s, and goes
        Gun<GGrenadeThrower>(Vector3.zero);
        var grenade = new GameObject("OldGrenade").AddComponent<Legacy.GravityGrenade>();
        var ball = WeaponArena.Child(grenade.gameObject, "Ball", Vector3.zero);
        ball.transform.SetParent(null);
        ball.transform.position = new Vector3(3, 0, 0);
        ball.AddComponent<SphereCollider>();
        ball.AddComponent<Rigidbody>().useGravity = false;
        Play.Frames(1);
        for (int i = 0; i < 9; i++) Engine.Frame(0.5f);
        Assert.False(grenade);
        Assert.Equal(new Vector3(-4, 0, 0), ball.GetComponent<Rigidbody>().velocity);

        // Flying forward at 10 m/s, a shotgun shot kicks back 4 once
        arena.Body.velocity = new Vector3(0, 0, 10);
        Use(shotgun);
        Assert.Equal(new Vector3(0, 0, 6), arena.Body.velocity);
    }

    [Fact]
    public void OldMorpherGivesBackTheMeshsOwnMaterialAfterMorphsCutShortByDisablingOrAnotherMorph()
    {
        using var arena = new WeaponArena();
        var go = new GameObject("Morphing");
        go.SetActive(false);
        go.AddComponent<ParticleSystem>();
        go.AddComponent<MeshFilter>();
        var morpher = go.AddComponent<Morpher_OLD>();
        morpher.MeshRenderer = go.AddComponent<MeshRenderer>();
        morpher.MorphMaterial = new Material(morpher.MeshRenderer.sharedMaterial);
        Material own = morpher.MeshRenderer.material;
        // Enabling morphs for 1 s
        go.SetActive(true);
        Play.Frames(3);
        go.SetActive(false);
        go.SetActive(true);
        Play.Frames(3);
        morpher.MorphToMesh(new Mesh(), 0.2f);
        Assert.True(Play.Until(() => morpher.MeshRenderer.sharedMaterial == own, 1));
    }

    [Fact]
    public void TheLocalAvatarsHandsGoToTheCurrentWeaponModelsHandle()
    {
        using var arena = new WeaponArena();
        var avatar = arena.Character.GetComponent<AlienRenderer>();
        WeaponArena.Arm(arena.Left, 0);
        Transform handle = arena.Left.ActiveWeapon.Model.Handle;
        Play.Frames(1);
        Assert.Equal(handle.rotation, avatar.LeftHandTarget.rotation);
        Assert.NotEqual(arena.LeftController.transform.rotation, avatar.LeftHandTarget.rotation);
        // The shotgun has no handle: the hand goes to the controller
        arena.Left.SelectedIndex = 2;
        Assert.True(Play.Until(() => !arena.Left.IsMorphing, 3));
        Play.Frames(1);
        Assert.Equal(arena.LeftController.transform.rotation, avatar.LeftHandTarget.rotation);
        Assert.Equal(arena.RightController.transform.position, avatar.RightHandTarget.position);
    }
}
