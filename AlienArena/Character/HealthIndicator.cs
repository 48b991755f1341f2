/*
 * Shows this character's lost health in one of two ways, chosen by network ownership. On copies
 * this client does not own, Update tints every cached skinned mesh renderer from the first
 * renderer's starting color toward enemyHurtTint. On the owned copy, Start publishes the component
 * as Instance, and Update raises the vignette on the headset camera's post-processing profile
 * while the player is alive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;
using VRTK;
using Networking;


/// <summary>
/// Change aliens to more bloody (clientside) as we lose health.
/// Change view with player to more bloody as we lose health.
/// </summary>
public class HealthIndicator : NetworkedComponent
{
    public Color enemyHurtTint;

    Health _health;
    Health _Health
    {
        get
        {
            if(_health == null)
            {
                _health = GetComponent<Health>();
            }
            return _health;
        }
    }

    List<SkinnedMeshRenderer> _Renderers;
    Color _OriginalColor;
    PostProcessingBehaviour _behavior;

    protected override void Start ()
    {
        if (!NetID.Owned)
        {
            StartBloodyRenderer();
        }
        else
        {
            Instance = this;
        }
    }

    void StartBloodyRenderer()
    {
        _Renderers = GetComponent<AlienRenderer>().Renderers;
        if (_Renderers.Count > 0)
            _OriginalColor = _Renderers[0].material.color;
    }
	
	// Update is called once per frame
	void Update ()
    {
        if (!NetID.Owned)
        {
            BloodyRenderer();
        }
        else if(_Health.Alive)   // Either the player hasn't spawned or their dead, either way.
        {
            PostProcess();
        }
	}

    void BloodyRenderer()
    {
        if (_Renderers.Count > 0)
        {
            // Tint weight runs from 0 at full health to 0.8 at zero HP, so the tint never fully
            // replaces the original color; when HP/MaxHP evaluates to 0.5, blood is 0.4.
            float blood = .8f - (.8f * (_Health.HP / Health.MaxHP));

            for (int i = 0; i < _Renderers.Count; ++i)
            {
                // Destroyed renderers test false and are skipped.
                if (_Renderers[i])
                {
                    _Renderers[i].material.color = Color.Lerp(_OriginalColor, enemyHurtTint, blood);
                }
            }
        }
    }

    public PostProcessingBehaviour PostProc
    {
        get
        {
            if(!_behavior)
            {
                // With no headset camera yet, this returns null without caching anything, so the
                // lookup is tried again on the next call.
                if (VRTK_DeviceFinder.HeadsetCamera() == null)
                    return null;
                _behavior = VRTK_DeviceFinder.HeadsetCamera().GetComponent<PostProcessingBehaviour>();
            }
            return _behavior;
        }
    }

    public static HealthIndicator Instance
    {
        get;
        internal set;
    }

    void PostProcess()
    {
        PostProcessingBehaviour pp = PostProc;
        if (pp == null)
            return;

        PostProcessingProfile prof = pp.profile;
        prof.vignette.enabled = true;

        // The settings are copied out, changed and assigned back so that the new intensity reaches
        // the profile; intensity goes from 0 at full health to 2 at zero HP, and a ratio of 0.5
        // gives 1.
        VignetteModel.Settings sett = prof.vignette.settings;
        sett.intensity = 2 - (2 * (_Health.HP/Health.MaxHP));
        prof.vignette.settings = sett;
    }
}
