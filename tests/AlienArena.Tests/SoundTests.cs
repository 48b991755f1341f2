using System.Collections;
using UnityEngine;
using Xunit;

/// <summary>SoundManager (job 11): loading, one-shots, pooled spatial sounds, mixer groups, networked sounds on the physics tick.</summary>
public class SoundTests
{
    [Fact]
    public void SoundsLoadOncePlayFromAPoolFollowWhatTheyTrackAndPlayOnTheOtherPeerAtTheSendersPhysicsTick()
    {
        using var arena = new WeaponArena(wire: true);
        arena.Run.Add("__sndmgrPlaySound");
        // The scene's manager, with a sound given in its inspector
        var manager = new GameObject("Sounds").AddComponent<SoundManager>();
        var custom = new AudioClip { name = "custom" };
        manager.sounds = new[] { new SoundManager.Sound { name = "Custom", clip = custom } };
        AudioClip shot = SoundManager.LoadSound("Sounds/Weapons/Shotgun/Shot01");
        Assert.Equal("Shot01", shot.name);
        Assert.Same(shot, SoundManager.LoadSound("Sounds/Weapons/Shotgun/Shot01"));
        Play.Frames(1);
        Assert.Same(manager, SoundManager.Instance);
        Assert.Same(custom, SoundManager.LoadSound("Custom"));
        SoundManager.PlayOnce("Custom");
        Assert.True(manager.Source.isPlaying);

        // A spatial sound: a pooled source set up as asked, following what it tracks, back in the pool after the clip
        custom.length = 0.3f;
        var tracked = new GameObject("Tracked").transform;
        var group = SoundManager.GetMixerGroup("Master/WeaponSounds");
        Assert.Same(group, SoundManager.GetMixerGroup("Master/WeaponSounds"));
        Assert.Equal("WeaponSounds", group.name);
        AudioSource source = SoundManager.PlaySpatialSound(Vector3.one, custom, tracked, group, 0.5f, 0.7f, 1.1f);
        Assert.Equal(new object[] { Vector3.one, custom, group, 0.5f, 0.7f, 1.1f, true },
            new object[] { source.transform.position, source.clip, source.outputAudioMixerGroup, source.spatialBlend, source.volume, source.pitch, source.isPlaying });
        tracked.position = new Vector3(5, 0, 0);
        Play.Frames(1);
        Assert.Equal(tracked.position, source.transform.position);
        Assert.True(Play.Until(() => !source.gameObject.activeSelf, 1));
        Assert.Same(source, SoundManager.PlaySpatialSound(Vector3.zero, shot));

        // Networked: sent with the sender's physics tick; a peer whose simulation is behind holds it until its tick gets there
        PhysicsController physics = PhysicsController.Instance;
        SoundManager.PlaySpatialSound(Vector3.zero, shot, null, group, networked: true);
        physics.Simulate = false;
        physics.SetTime(0);
        Assert.True(arena.Crosses("__sndmgrPlaySound"));
        Assert.Equal(1, ((ICollection)WeaponArena.Field(manager, "_queuedSounds")).Count);
        Play.Frames(2);
        Assert.False(WeaponArena.Sounding("Shot01"));
        physics.Simulate = true;
        Assert.True(Play.Until(() => WeaponArena.Sounding("Shot01"), 1));
        Assert.Equal(0, ((ICollection)WeaponArena.Field(manager, "_queuedSounds")).Count);
        // A sound given in the inspector goes there by its name
        SoundManager.PlaySpatialSound(Vector3.zero, custom, null, group, networked: true);
        Assert.True(arena.Crosses("__sndmgrPlaySound", 2));
    }
}
