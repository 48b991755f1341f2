/*
 * Switches the grapple's look between a gooball and an animated hand model that borrows the
 * gooball's shared material. OnUnholster picks the mode. In VR the hand is used and the gooball is
 * hidden; otherwise the gooball is shown and the hand is switched off for good. While the hand is
 * in use, OnGrappleReady and OnGrappleNotReady each start one of two morph coroutines, first
 * stopping the opposite one. Update meanwhile sets the hand animator's squeeze or push flags from
 * the grip button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRTK;

public class GrappleModel : WeaponModel
{
	public GameObject HandModel;

	private SkinnedMeshRenderer _HandRenderer;
	private HandAnimator _HandAnimatorInstance;
	private VRTK_ControllerEvents _ControllerEventsInstance;

	private Coroutine _GooToHand;
	private Coroutine _HandToGoo;

	private bool _HandEnabled = true;
	private float _OriginalMaxCurviness = 16.5f;
	private float _OriginalDistance = 0.03f;

	/// <summary>
	/// Finds the HandAnimator on HandModel on first use and caches it; it is looked up again only
	/// while the cache is null or destroyed.
	/// </summary>
	private HandAnimator _HandAnimator {
		get {
			if(!_HandAnimatorInstance) {
				_HandAnimatorInstance = HandModel.GetComponent<HandAnimator>();
			}
			return _HandAnimatorInstance;
		}
	}

	/// <summary>
	/// Found on whatever controller _Hand returns at the time of the call, and cached once a
	/// component is found.
	/// </summary>
	private VRTK_ControllerEvents _ControllerEvents {
		get {
			if(!_ControllerEventsInstance) {
				_ControllerEventsInstance = _Hand.GetComponent<VRTK_ControllerEvents>();
			}
			return _ControllerEventsInstance;
		}
	}

	private void Start()
	{
		// Calling the base Start keeps the left-hand X mirroring from WeaponModel, which this
		// private Start would otherwise hide.
		base.Start();
		_HandRenderer = HandModel.GetComponentInChildren<SkinnedMeshRenderer>();
	}

	public void OnUnholster(bool isVR)
	{
		if(isVR) {
			_HandEnabled = true;
			Gooball.Renderer.enabled = false;
			_HandRenderer.sharedMaterial = Gooball.Renderer.sharedMaterial;
			Gooball.Material.SetFloat("_Distance", 108 / 1000000f);
			Gooball.MaxCurviness = 108;
		}
		else {
			_HandEnabled = false;
			Gooball.Renderer.enabled = true;
			HandModel.SetActive(false);
		}
	}

	private void Update()
	{
		if(_HandEnabled) {
			// The null check covers the case where no controller has been found yet; with the grip
			// released, both flags are cleared.
			if(_ControllerEvents && _ControllerEvents.gripPressed) {
				// An empty hand squeezes; a hand that is holding something plays the push pose.
				if(_InteractGrab.emptyHanded) {
					_HandAnimator.ForcePush = false;
					_HandAnimator.Squeezing = true;
				}
				else {
					_HandAnimator.ForcePush = true;
					_HandAnimator.Squeezing = false;
				}
			}
			else {
				_HandAnimator.ForcePush = false;
				_HandAnimator.Squeezing = false;
			}
		}
	}

	public void OnGrappleReady()
	{
		if(_HandEnabled) {
			// The coroutine reference is not cleared when the morph finishes, so repeat ready
			// calls are ignored until OnGrappleNotReady clears it.
			if(_GooToHand != null) {
				return;
			}
			else {
				if(_HandToGoo != null) {
					StopCoroutine(_HandToGoo);
					_HandToGoo = null;
				}
				_GooToHand = StartCoroutine(MorphGooToHand());
			}
		}
	}

	public void OnGrappleNotReady()
	{
		if(_HandEnabled) {
			if(_HandToGoo != null) {
				return;
			}
			else {
				if(_GooToHand != null) {
					StopCoroutine(_GooToHand);
					_GooToHand = null;
				}
				_HandToGoo = StartCoroutine(MorphHandToGoo());
			}
		}
	}

	private IEnumerator MorphGooToHand()
	{
		float	startTime	= Time.time;
		float	duration	= 0.18f;
		float	morphAmount	= 0.0f;

		Gooball.Renderer.enabled = false;
		HandModel.SetActive(true);

		// The current distance is saved only if it differs from the value written below. A second
		// morph therefore cannot overwrite the saved value with this routine's own setting;
		// MorphHandToGoo restores it at the end.
		if(Gooball.Material.GetFloat("_Distance") != 108 / 1000000f) {
			_OriginalDistance = Gooball.Material.GetFloat("_Distance");
		}
		_HandRenderer.sharedMaterial = Gooball.Renderer.sharedMaterial;
		Gooball.Material.SetFloat("_Distance", 108 / 1000000f);
		Gooball.MaxCurviness = 108;

		Gooball.Material.SetFloat("_Radius", Gooball.transform.localScale.x / 2f);

		while(morphAmount < 1.0f) {
			morphAmount = Mathf.Clamp01((Time.time - startTime) / duration);
			// The morph amount is written in reverse, from 1 down to 0 over 0.18 s. For example,
			// at 0.09 s morphAmount is 0.5 and the shader gets 0.5.
			Gooball.Material.SetFloat("_MorphAmount", 1f - morphAmount);
			Gooball.Material.SetVector("_MorphPosition", Gooball.transform.position);
			yield return null;
		}
	}

	private IEnumerator MorphHandToGoo()
	{
		float	startTime	= Time.time;
		float	duration	= 0.27f;
		float	morphAmount	= 0.0f;

		Gooball.MaxCurviness = _OriginalMaxCurviness;
		Gooball.Material.SetFloat("_Radius", Gooball.transform.localScale.x / 2f);

		while(morphAmount < 1.0f) {
			morphAmount = Mathf.Clamp01((Time.time - startTime) / duration);
			// Here the amount rises from 0 to 1 over 0.27 s, and the position is refreshed each
			// frame so the effect follows the moving ball.
			Gooball.Material.SetFloat("_MorphAmount", morphAmount);
			Gooball.Material.SetVector("_MorphPosition", Gooball.transform.position);
			yield return null;
		}

		// The amount is reset to 0 at the same moment the gooball renderer comes back and the hand
		// is switched off.
		Gooball.Material.SetFloat("_MorphAmount", 0f);
		Gooball.Renderer.enabled = true;
		HandModel.SetActive(false);
		Gooball.Material.SetFloat("_Distance", _OriginalDistance);
	}
}
