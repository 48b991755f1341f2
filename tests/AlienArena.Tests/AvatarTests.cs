using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Networking;
using UnityEngine;
using UnityEngine.PostProcessing;
using VRTK;
using Weapons;
using Xunit;

public class AvatarTests
{
    /// <summary>The local player's avatar, on the character GameRules spawns.</summary>
    internal static AlienRenderer Local(PodRig rig)
    {
        return rig.Rules(Vector3.zero, spawned: true).LocalCharacterRenderer.GetComponent<AlienRenderer>();
    }

    [Fact]
    public void Avatar_LocalFollowsHeadAndHands_HidesItsMesh_IKReachesForTheTargets()
    {
        using var rig = new PodRig();
        AlienRenderer alien = Local(rig);
        SkinnedMeshRenderer mesh = alien.GetComponentInChildren<SkinnedMeshRenderer>();
        var ik = new GameObject("Model").AddComponent<AlienIK>();
        ik.rend = alien;
        ik.Anim = ik.gameObject.AddComponent<Animator>();
        rig.Head.transform.localRotation = Quaternion.Euler(10, 40, 0);
        Play.Frames(2);
        Assert.Same(alien, AlienRenderer.Local);
        Assert.False(mesh.enabled);
        Assert.Equal(Vector3.zero, alien.NeckBone.localScale);
        PodRig.Near(rig.Head.transform.position, alien.CameraTrans.position);
        PodRig.Near(rig.LeftGrab.transform.position, alien.LeftHandTarget.position);
        PodRig.Near(rig.RightGrab.transform.position, alien.RightHandTarget.position);
        Assert.True(Quaternion.Angle(rig.Head.transform.rotation, alien.CameraTrans.rotation) < 0.01f);
        Assert.True(Vector3.Angle(Quaternion.Euler(0, 40, 0) * Vector3.forward, alien.transform.forward) < 0.1f);
        Engine.Send(ik, "OnAnimatorIK", 0);
        Assert.Equal(alien.RightHandTarget.rotation, ik.Anim.GetIKRotation(AvatarIKGoal.RightHand));
        Assert.Equal(alien.LeftHandTarget.position, ik.Anim.GetIKPosition(AvatarIKGoal.LeftHand));
    }

    [Fact]
    public void RemoteAvatar_ShowsItsMesh_TintsTowardTheHurtColour_LocalVignetteFollowsHP()
    {
        using var rig = new PodRig();
        PostProcessingBehaviour view = rig.Head.AddComponent<PostProcessingBehaviour>();
        AlienRenderer local = Local(rig);
        var localHealth = local.GetComponent<Health>();
        NetworkManager.Instance.InitializeClient();
        GameObject remote = WeaponArena.OtherCharacter(903);
        var remoteHealth = remote.GetComponent<Health>();
        SkinnedMeshRenderer skin = remote.GetComponentInChildren<SkinnedMeshRenderer>();
        skin.enabled = false;
        Play.Frames(1);
        Assert.True(skin.enabled);
        Assert.Equal(Vector3.one, remote.GetComponent<AlienRenderer>().NeckBone.localScale);
        Assert.Same(local, AlienRenderer.Local);
        Color unhurt = skin.material.color;
        localHealth.TakeDamage(30);
        // the owner's HP as the sync brings it to the remote copy
        ((NetworkedComponent.SyncVar<float>)typeof(Health).GetField("_hp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(remoteHealth)).Value = 25;
        Play.Frames(1);
        Assert.Same(local.GetComponent<HealthIndicator>(), HealthIndicator.Instance);
        Assert.True(view.profile.vignette.enabled);
        Assert.Equal(0.6f, view.profile.vignette.settings.intensity, 4);
        Assert.Equal(Color.Lerp(unhurt, remote.GetComponent<HealthIndicator>().enemyHurtTint, 0.6f), skin.material.color);
        NetworkManager.Instance.Shutdown();
    }

    [Fact]
    public void CharacterStats_TheOwnersCharacterDropsItsRigidbodyAndCollider_TheOtherPlayersCopyKeepsThem()
    {
        using var rig = new PodRig();
        GameObject mine = Local(rig).gameObject, theirs = WeaponArena.OtherCharacter(904);
        Play.Frames(2);
        Assert.False(mine.GetComponent<Rigidbody>() || mine.GetComponent<Collider>());
        Assert.True(theirs.GetComponent<Rigidbody>() && theirs.GetComponent<Collider>());
    }

    [Fact]
    public void HandAnimator_SetsTheAnimatorParameters_HoldsTheRigScale()
    {
        using var rig = new PodRig();
        var hand = new GameObject("HandModel");
        var anim = hand.AddComponent<Animator>();
        Transform bone = PodRig.Child(PodRig.Child(hand, "HandRig", Vector3.zero), "Root", Vector3.zero).transform;
        Transform mesh = PodRig.Child(bone.gameObject, "Mesh", Vector3.zero).transform;
        var animator = hand.AddComponent<HandAnimator>();
        animator.Squeezing = true;
        animator.Twitchiness = 0.3f;
        Play.Frames(1);
        Assert.True(anim.GetBool("Squeezing"));
        Assert.False(anim.GetBool("ForcePushing"));
        Assert.Equal(0.3f, anim.GetFloat("Twitchiness"));
        Assert.Equal(Vector3.one * 0.025f, bone.localScale);
        Assert.Equal(Vector3.one * 40, mesh.localScale);
    }

    [Fact]
    public void GrabHaptics_PulsesWhenAnEmptyHandGrabs_OffWithoutHandInput()
    {
        using var rig = new PodRig();
        GameObject hand = rig.RightGrab.gameObject;
        hand.AddComponent<ControlPromptManager>().ControllerTooltips = hand.AddComponent<VRTK_ControllerTooltips>();
        hand.AddComponent<WeaponControllerInputVR>();
        hand.AddComponent<GrabHaptics>();
        var lone = PodRig.Child(rig.PlayArea, "NoInput", Vector3.zero).AddComponent<GrabHaptics>();
        GameObject rock = PodRig.Rock(Vector3.zero, 0.2f);
        Play.Frames(1);
        PodRig.Grab(rig.RightGrab, rock);
        Play.Frames(3);
        Assert.Equal(new[] { new KeyValuePair<GameObject, float>(hand, 1f) }, VRTK_ControllerHaptics.pulses);
        rig.RightGrab.ForceRelease();
        Play.Frames(1);
        PodRig.Grab(rig.RightGrab, rock);
        Play.Frames(1);
        Assert.Equal(2, VRTK_ControllerHaptics.pulses.Count);
        Assert.False(lone.enabled);
    }

    class MorphingWeapon : BaseWeapon
    {
        internal static WeaponModel Next;
        public override WeaponModel SpawnWeaponModel(Transform controllerTransform, SDK_BaseController.ControllerHand hand = SDK_BaseController.ControllerHand.None) { return Next; }
    }

    static BaseWeapon Weapon(WeaponController hand, string name, out Renderer renderer)
    {
        var model = new GameObject(name);
        renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        MorphingWeapon.Next = model.AddComponent<WeaponModel>();
        return BaseWeapon.CreateWeapon<MorphingWeapon>(hand);
    }

    [Fact]
    public void Morpher_BlobsTheOldModelOut_AndTheNewOneIn_AlsoWithNoOldModel()
    {
        using var rig = new PodRig();
        var go = new GameObject("LeftHand");
        WeaponController hand = null;
        var morpher = PodRig.Add<WeaponMorpher>(go, m =>
        {
            go.AddComponent<NetworkId>().ServerInit();
            hand = go.AddComponent<WeaponController>();
            hand.enabled = false;
            hand.Hand = SDK_BaseController.ControllerHand.Left;
            m.MorphMaterial = new Material(Shader.Find("Morph"));
            m.Curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
        });
        Engine.Frame(0.1f);
        BaseWeapon shotgun = Weapon(hand, "Shotgun", out Renderer before), sniper = Weapon(hand, "Sniper", out Renderer after);
        var events = new List<string>();
        morpher.OnHalfMorphed += (a, b) => events.Add("half " + after.sharedMaterial.name);
        morpher.OnMorphed += (a, b) => events.Add("done " + morpher.Morphing);

        morpher.MorphWeaponFromTo(shotgun, sniper);
        Engine.Frame(0.25f);
        Assert.Same(morpher.MorphMaterial, before.sharedMaterial);
        Assert.Equal(0.5f, before.sharedMaterial.GetFloat("_MorphAmount"), 2);
        Engine.Frame(0.3f);
        Assert.Equal("Shotgun", before.sharedMaterial.name);
        Assert.Same(morpher.MorphMaterial, after.sharedMaterial);
        Assert.True(after.sharedMaterial.GetFloat("_MorphAmount") > 0.9f);
        Engine.Frame(0.6f);
        Assert.Equal("Sniper", after.sharedMaterial.name);
        Assert.Equal(new[] { "half Sniper", "done False" }, events);

        morpher.MorphWeaponFromTo(null, shotgun);
        Engine.Frame(0.1f);
        Assert.Same(morpher.MorphMaterial, before.sharedMaterial);
        Assert.True(before.sharedMaterial.GetFloat("_MorphAmount") > 0.8f);
    }

    [Fact]
    public void Gooball_TakesItsOwnMaterial_GlowsByFullness_Wobbles()
    {
        using var rig = new PodRig();
        var ball = new GameObject("Gooball");
        var renderer = ball.AddComponent<MeshRenderer>();
        Material shared = renderer.sharedMaterial;
        shared.SetFloat("_Amount", 4f);
        var goo = ball.AddComponent<Gooball>();
        goo.Fullness = 0.25f;
        Engine.Frame(0.1f);
        Engine.Frame(0.1f);
        Assert.NotSame(shared, goo.Material);
        Assert.Same(goo.Material, renderer.sharedMaterial);
        Assert.Equal(Color.Lerp(Color.red, Color.green, 0.25f), goo.Material.GetColor("_EmissionColor"));
        Assert.InRange(goo.Material.GetFloat("_Amount"), 1f, 16f);
        Assert.Equal(0.6f, goo.Material.mainTextureOffset.x, 3);
        Assert.NotEqual(Quaternion.identity, ball.transform.localRotation);
    }

    [Fact]
    public void Tube_RingsOfItsSidesAroundEachPoint_AtItsRadius()
    {
        using var rig = new PodRig();
        var tube = new GameObject("Tether").AddComponent<TubeRenderer>();
        Engine.Send(tube, "OnValidate");
        tube.SetRadius(0.1f);
        var points = new[] { Vector3.zero, new Vector3(1, 0, 0), new Vector3(2, 1, 0) };
        tube.SetPositions(points);
        Mesh mesh = tube.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(9, mesh.vertexCount);
        Assert.Equal(54, mesh.triangles.Length);
        Vector3[] v = mesh.vertices;
        for (int i = 0; i < 9; i++) Assert.Equal(0.1f, Vector3.Distance(points[i / 3], v[i]), 4);
        Assert.Equal(new Vector3(2, 1, 0), tube.GetPosition(2));
        tube.enabled = false;
        Assert.False(tube.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void GrenadeInHand_GrowsFromNothingToFullIn0_6Seconds()
    {
        using var rig = new PodRig();
        var grenade = new GameObject("Grenade").AddComponent<GrenadeInHand>();
        grenade.GrowGrenade();
        Assert.Equal(Vector3.zero, grenade.transform.localScale);
        Engine.Frame(0.3f);
        Assert.Equal(0.5f, grenade.transform.localScale.x, 3);
        Engine.Frame(0.4f);
        Assert.Equal(Vector3.one, grenade.transform.localScale);
    }

    [Fact]
    public void RefreshAudio_AtStart_ResetsTheAudioWhenTheOutputDeviceChanges()
    {
        using var rig = new PodRig();
        PodRig.Raise(typeof(AudioSettings), "OnAudioConfigurationChanged", true);
        Assert.Equal(new[] { "Device was changed", "Reset was called" }, rig.Log.Where(l => l.Contains(" was ")));
    }
}
