using System.Linq;
using UnityEngine;
using VRTK;
using Weapons;
using Xunit;

/// <summary>The grapple (job 7): aim, a miss, attaching to a Grappleable, the tether's pull and length, detaching, the renderer on the other peer.</summary>
public class WeaponGrappleTests
{
    [Fact]
    public void GrappleAimsAttachesPullsTheBodyControlsItsLengthDetachesAndTheOtherPeerDrawsTheTether()
    {
        using var arena = new WeaponArena(wire: true);
        WeaponController hand = arena.Left;
        WeaponArena.Arm(hand, 0);
        var grapple = (Grapple)hand.ActiveWeapon;
        var settings = hand.GetComponent<GrappleSettings>();
        var events = arena.LeftController.GetComponent<VRTK_ControllerEvents>();
        var tips = arena.LeftController.GetComponent<VRTK_ControllerTooltips>();
        var lights = arena.LeftController.GetComponent<VRTK_ControllerHighlighter>();
        const SDK_BaseController.ControllerElements touchpad = SDK_BaseController.ControllerElements.Touchpad;
        GrappleRenderer tether = Object.FindObjectsOfType<GrappleRenderer>().First(r => r.LocalController.IsChildOf(arena.LeftController.transform));
        Assert.True(arena.Crosses("spawn Prefabs/Arena/GrappleRenderer", 2));
        GrappleRenderer copy = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Arena/GrappleRenderer")).GetComponent<GrappleRenderer>();
        copy.NetID.ID = 9100;
        copy.NetID.ClientInit();
        arena.Mirror(tether, copy);
        var rock = new GameObject("Rock");
        rock.transform.position = new Vector3(-0.3f, 1.2f, 6);
        rock.AddComponent<SphereCollider>().radius = 1;

        // Aiming at what is not Grappleable: the pointer shows the invalid colour, and letting go is a miss
        WeaponArena.Raise(events, "TriggerPressed");
        Play.Frames(2);
        Assert.True(tether.Pointer.enabled);
        WeaponArena.Near(new Vector3(-0.3f, 1.2f, 5), tether.Pointer.GetPosition(1));
        Assert.Equal(settings.Invalid, tether.Pointer.startColor);
        WeaponArena.Raise(events, "TriggerReleased");
        Assert.True(WeaponArena.Sounding("GrappleMiss"));

        // At a Grappleable: the valid colour; letting go fires the tether, which reaches the rock and holds on
        rock.AddComponent<Grappleable>();
        WeaponArena.Raise(events, "TriggerPressed");
        Play.Frames(2);
        Assert.Equal(settings.Valid, tether.Pointer.startColor);
        Assert.Equal(settings.Valid, grapple.Model.Gooball.FullColor);
        WeaponArena.Raise(events, "TriggerReleased");
        Assert.True(WeaponArena.Sounding("GrappleFire"));
        Assert.True(Play.Until(() => WeaponArena.Sounding("GrappleAttach"), 1));
        Assert.True(tether.RenderGrapple.Value);
        WeaponArena.Near(new Vector3(-0.3f, 1.2f, 5), tether.Endpoint.Value);
        // The hand has morphed back into the goo, at the goo's own distance (the quick miss above cut a morph short)
        Assert.True(Play.Until(() => grapple.Model.Gooball.Renderer.enabled, 1));
        Assert.Equal(0.03f, grapple.Model.Gooball.Material.GetFloat("_Distance"));
        Play.Frames(1);
        Assert.Equal("Untether", tips.texts[VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip]);
        Assert.Equal("Retract/Extend", tips.texts[VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip]);
        Assert.False(grapple.AllowWeaponSwitch());

        // The other peer draws the tether to the same point, its flying sound half way along it
        Assert.True(arena.Until(() => copy.RenderGrapple.Value && copy.Endpoint.Value == tether.Endpoint.Value, 2));
        Play.Frames(1);
        Assert.True(copy.Renderer.enabled);
        WeaponArena.Near(tether.Endpoint.Value, copy.Renderer.GetPosition(copy.Renderer.PositionCount - 1));
        Vector3 middle = (copy.Renderer.GetPosition(0) + copy.Renderer.GetPosition(copy.Renderer.PositionCount - 1)) / 2;
        WeaponArena.Near(middle, ((Transform)WeaponArena.Field(copy, "_audioTrans")).position);

        // Moving 2 m away stretches the tether: its spring pulls the body toward the rock
        arena.PlayArea.transform.position = new Vector3(0, 0, -2);
        Play.Frames(2);
        Assert.True(arena.Body.velocity.z > 1);

        // Touching the touchpad forward retracts: a shorter rest length, "Retracting", the touchpad lit green
        float length = (float)WeaponArena.Field(grapple, "_GrapplingLength");
        events.touchpadTouched = true;
        events.touchpadAxis = new Vector2(0, 1);
        Play.Frames(3);
        Assert.True((float)WeaponArena.Field(grapple, "_GrapplingLength") < length);
        Assert.Equal(1, tether.ForwardSpeed);
        Assert.Equal("Retracting", tips.texts[VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip]);
        Assert.Equal(Color.green, lights.highlighted[touchpad]);
        events.touchpadTouched = false;
        Play.Frames(2);
        Assert.Equal(Color.yellow, lights.highlighted[touchpad]);

        // The trigger again detaches: the tether returns, the grapple is ready, on both peers
        WeaponArena.Raise(events, "TriggerPressed");
        Assert.True(WeaponArena.Sounding("GrappleReturn"));
        WeaponArena.Raise(events, "TriggerReleased");
        Assert.True(Play.Until(() => !tether.RenderGrapple.Value, 1));
        Assert.True(grapple.AllowWeaponSwitch());
        Assert.True(arena.Until(() => !copy.RenderGrapple.Value, 2));

        // Given one point the tube shows nothing; given two again, a tube again
        Mesh Tube() { return tether.Renderer.GetComponent<MeshFilter>().sharedMesh; }
        tether.Renderer.SetPositions(new[] { Vector3.zero });
        Assert.Equal(0, Tube().vertexCount);
        tether.Renderer.SetPositions(new[] { Vector3.zero, Vector3.forward });
        Assert.Equal(96, Tube().triangles.Length);
    }
}
