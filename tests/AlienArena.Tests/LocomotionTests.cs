using System.Linq;
using System.Reflection;
using Networking;
using UnityEngine;
using VRTK;
using Weapons;
using Xunit;

public class LocomotionTests
{
    [Fact]
    public void RockCollision_BodyStopsOnTheRock_BouncesSoftly_LosesItsSlide_PushesTheRock_Sounds()
    {
        using var rig = new PodRig();
        GameObject hit = null;
        PodRig.Add<RockCollisionHandler>(rig.ScriptPlayArea, h => h.OnRockCollision += g => hit = g);
        GameObject rock = PodRig.Rock(new Vector3(0, 0.8f, 3), 1f);
        Assert.True(rig.Ticked(2));
        rig.Body.velocity = new Vector3(0.5f, 0, 5);
        Assert.True(Play.Until(() => hit));
        Assert.Same(rock, hit);
        Assert.InRange(rig.PlayArea.transform.position.z, 1.7f, 1.85f);
        Assert.InRange(rig.Body.velocity.z, -0.35f, -0.15f);
        Assert.InRange(rig.Body.velocity.x, -0.1f, 0.1f);
        Assert.True(rock.GetComponent<Rigidbody>().velocity.z > 5f);
        Assert.Equal("Rocks", PodRig.Sound("Hit01").outputAudioMixerGroup.name);
    }

    [Fact]
    public void Shield_StartsWhenThePlayerIsIn_TurnsTheBodyBack_HoldsOffTheGrappleOnlyWhileOutside()
    {
        using var rig = new PodRig();
        rig.Rules(Vector3.forward, spawned: true);
        int entered = 0;
        VelocityInverter shield = PodRig.Add<VelocityInverter>(rig.ScriptPlayArea, s =>
        {
            s.Mode = VelocityInverter.InversionMode.Sphere;
            s.Width = 20;
            s.WaitToEnable = true;
            s.DoOnEnabled += () => entered++;
        });
        void HeadAt(float z) { rig.PlayArea.transform.position = new Vector3(0, -1.6f, z); rig.Body.velocity = Vector3.zero; }
        HeadAt(-15);
        Assert.True(rig.Ticked(2));
        Assert.False(shield.IsEnabled);
        Assert.Equal(Vector3.zero, rig.Body.velocity);
        HeadAt(-5);
        Assert.True(rig.Ticked(2));
        Assert.True(shield.IsEnabled);
        Assert.Equal(1, entered);
        HeadAt(-9.99f);
        rig.Body.velocity = new Vector3(0, 0, -3);
        Assert.True(rig.Ticked(1));
        Assert.InRange(rig.Body.velocity.z, 2.9f, 3.2f);
        Assert.Equal("Physics", PodRig.Sound("ShieldBounce").outputAudioMixerGroup.name);
        Assert.NotNull(GameObject.Find("PS_ArenaShieldCollision(Clone)"));
        for (int i = 0; i < 20; i++, Play.Frames(1)) HeadAt(-12);
        Assert.True(Grapple.DisableForces);
        HeadAt(0);
        Assert.True(rig.Ticked(1));
        Assert.False(Grapple.DisableForces);
    }

    [Fact]
    public void Depenetrator_HeadInsideAGrabbedRock_PushesTheBodyOut_AndLetsGo()
    {
        using var rig = new PodRig();
        PodRig.Add<Depenetrator>(rig.ScriptPlayArea, d => { d.LeftGrab = rig.LeftGrab; d.RightGrab = rig.RightGrab; });
        Assert.True(rig.Ticked(1));
        GameObject rock = PodRig.Rock(new Vector3(0, 1.6f, 1.1f), 1f);
        PodRig.Grab(rig.LeftGrab, rock);
        Assert.True(Play.Until(() => !rig.LeftGrab.GetGrabbedObject()));
        Assert.Equal(-0.1f, rig.PlayArea.transform.position.z, 3);
        Assert.Equal(0f, rig.PlayArea.transform.position.y, 3);
    }

    [Fact]
    public void TwoHandClimb_SecondHandTurnsThePlayArea_DropHandsTheRockToTheGrippingHand()
    {
        using var rig = new PodRig();
        GameObject rock = PodRig.Rock(new Vector3(0, 1.2f, 0.6f), 0.5f);
        var action = rock.AddComponent<TwoHandClimbGrabAction>();
        PodRig.Grab(rig.LeftGrab, rock);
        rig.RightGrab.GetComponent<VRTK_InteractTouch>().ForceTouch(rock);
        Transform left = rig.LeftGrab.transform, right = rig.RightGrab.transform;
        Transform leftPoint = new GameObject("LeftPoint").transform, rightPoint = new GameObject("RightPoint").transform;
        leftPoint.position = left.position;
        rightPoint.position = right.position;
        action.Initialise(rock.GetComponent<VRTK_InteractableObject>(), rig.LeftGrab, rig.RightGrab, leftPoint, rightPoint);
        Assert.True(TwoHandClimbGrabAction.TwoHandGrabbing);
        right.parent.position = left.position + Quaternion.Euler(0, 20, 0) * (right.position - left.position);
        action.ProcessUpdate();
        Quaternion turned = rig.PlayArea.transform.rotation;
        Assert.True(Quaternion.Angle(Quaternion.identity, turned) > 1f);
        Assert.True(Vector3.Angle(Vector3.up, rig.PlayArea.transform.up) < 0.01f);
        Assert.Equal(right.position, rightPoint.position);
        rig.RightGrab.controllerEvents.gripPressed = true;
        rig.LeftGrab.ForceRelease();
        action.OnDropAction();
        Assert.Same(rock, rig.RightGrab.GetGrabbedObject());
        Assert.True(VRTK_PlayerClimb.Instance.swapOverride);
        Assert.False(TwoHandClimbGrabAction.TwoHandGrabbing);
    }

    [Fact]
    public void ClimbAutorotate_HoldingARock_TurnsTheBodyUpTowardItsSurface()
    {
        using var rig = new PodRig();
        PodRig.Add<ClimbingAutorotate>(rig.ScriptPlayArea, c => { c.LeftGrab = rig.LeftGrab; c.RightGrab = rig.RightGrab; });
        PodRig.Grab(rig.LeftGrab, PodRig.Rock(new Vector3(-0.3f, 0.7f, 0.8f), 0.5f));
        Assert.True(rig.Ticked(30));
        Vector3 up = rig.PlayArea.transform.up;
        Assert.True(up.z > 0.05f);
        Assert.Equal(0f, up.x, 3);
    }

    [Fact]
    public void RockGrab_GrabSound_BodyPassesThroughTheHeldRock_OtherPeerToldAndFollows()
    {
        using var rig = new PodRig();
        AvatarTests.Local(rig);
        NetworkManager.Instance.InitializeClient();
        GameObject rock = PodRig.Rock(new Vector3(-0.3f, 1.2f, 0.5f), 0.2f);
        rock.AddComponent<NetworkId>().ServerInit();
        var grab = rock.AddComponent<NetworkedRockGrab>();
        Play.Frames(1);
        Collider rockCollider = rock.GetComponent<Collider>();
        PodRig.Grab(rig.LeftGrab, rock);
        AudioSource sound = PodRig.Sound("GrabRock");
        Assert.Equal("LocalPlayerSounds", sound.outputAudioMixerGroup.name);
        Assert.False(sound.spatialize);
        Assert.True(Physics.GetIgnoreCollision(rockCollider, rig.BodyCollider));
        Assert.True(rig.Said("Sending RPC [NetRockGrabRemote]"));
        rig.LeftGrab.ForceRelease();
        Assert.False(Physics.GetIgnoreCollision(rockCollider, rig.BodyCollider));
        AlienRenderer remote = WeaponArena.OtherCharacter(777).GetComponent<AlienRenderer>();
        Collider remoteBody = remote.GetComponent<Collider>();
        typeof(NetworkedRockGrab).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(m => m.GetCustomAttribute<ObjectRPCAttribute>()?.Name == "NetRockGrabRemote").Invoke(grab, new object[] { remote.NetID, true });
        Assert.True(Physics.GetIgnoreCollision(rockCollider, remoteBody));
        NetworkManager.Instance.Shutdown();
    }

    [Fact]
    public void VelocityLimiter_CapsSpeedAndSpinUntilItsTimeIsUp()
    {
        using var rig = new PodRig();
        var player = new GameObject("Player");
        var body = PodRig.Child(player, "Body", Vector3.zero).AddComponent<Rigidbody>();
        body.useGravity = false;
        player.AddComponent<TimedVelocityLimiter>().TimeUntilDisable = 1;
        Engine.Frame(0.1f);
        Assert.Equal(0.7854f, body.maxAngularVelocity);
        body.velocity = new Vector3(3, 0, 4);
        Engine.Frame(0.1f);
        PodRig.Near(new Vector3(0.3f, 0, 0.4f), body.velocity);
        Engine.Frame(1f);
        Assert.Equal(7f, body.maxAngularVelocity);
        Assert.False(player.GetComponent<TimedVelocityLimiter>().enabled);
    }

    [Fact]
    public void SceneHelpers_Circle_Pan_ReversedNormals_FreeCursor_GoneOnKeyboard()
    {
        using var rig = new PodRig();
        var circle = new GameObject("Target").AddComponent<MoveInCircle>();
        circle.radius = 2;
        circle.slowMultiplier = 1;
        Engine.Frame(0.5f);
        PodRig.Near(new Vector3(2 * Mathf.Sin(0.5f), 0, 2 * Mathf.Cos(0.5f)), circle.transform.position);
        Assert.Equal(0.5f * Mathf.Rad2Deg, circle.transform.localEulerAngles.y, 2);
        var pan = new GameObject("Pan").AddComponent<SlowlyPanRight>();
        Engine.Frame(0.5f);
        Input.Press(KeyCode.Plus);
        Engine.Frame(0.5f);
        Input.Release(KeyCode.Plus);
        Engine.Frame(0.5f);
        Assert.Equal(6.25f, pan.transform.position.x, 3);
        Input.Press(KeyCode.R);
        Engine.Frame(0.5f);
        Input.Release(KeyCode.R);
        Assert.Equal(Vector3.zero, pan.transform.position);
        var mesh = new Mesh { vertices = new Vector3[3], normals = new[] { Vector3.forward, Vector3.forward, Vector3.up }, triangles = new[] { 0, 1, 2 } };
        var reversed = new GameObject("Inside").AddComponent<ReverseNormals>();
        reversed.GetComponent<MeshFilter>().sharedMesh = mesh;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        new GameObject("Menu").AddComponent<UnlockMouse>();
        var vrOnly = new GameObject("VROnly");
        vrOnly.AddComponent<SetInactiveIfKBM>();
        Engine.Frame(0.1f);
        Mesh flipped = reversed.GetComponent<MeshFilter>().mesh;
        Assert.Equal(new[] { Vector3.back, Vector3.back, Vector3.down }, flipped.normals);
        Assert.Equal(new[] { 1, 0, 2 }, flipped.triangles);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Assert.True(vrOnly.activeSelf);
        rig.KeyboardInput(rig.PlayArea).SetActive(true);
        Engine.Frame(0.1f);
        Assert.False(vrOnly.activeSelf);
    }
}
