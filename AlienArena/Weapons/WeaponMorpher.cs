/*
 * Plays a two-phase change from one weapon model to another. The outgoing model's renderers are
 * blobified for half the duration, OnHalfMorphed is raised, the incoming model is unblobified for
 * the other half, and then OnMorphed is raised. Renderers whose shader is named "Standard" are
 * swapped to a per-instance copy of MorphMaterial for their phase. While _Morphing is set,
 * LateUpdate writes the curve-driven morph amount and the hand position into all affected
 * materials each frame. A request made during a morph waits for it to end before starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Weapons
{
	public class WeaponMorpher : MonoBehaviour
	{
		/// <summary>
		/// The first argument is the outgoing weapon and the second the incoming one; either may be
		/// null.
		/// </summary>
		public delegate void DoOnMorphed(BaseWeapon weapon1, BaseWeapon weapon2);

		public Material MorphMaterial;
		public AnimationCurve Curve;

		[Range(0.2f, 2.7f)]
		public float Duration = 1f;

		private bool _Morphing;
		private Coroutine _MorphRoutine;

		private WeaponController _Controller;
		private Renderer[] _CurrentAffectedRenderers;
		private float _StartTime;
		private float _HalftimeValue;

		public event DoOnMorphed OnMorphed;
		public event DoOnMorphed OnHalfMorphed;

		public bool Morphing {
			get {
				return _Morphing;
			}
		}

		public void MorphWeaponFromTo(BaseWeapon weapon1, BaseWeapon weapon2)
		{
			MorphWeaponFromTo(weapon1, weapon2, Duration);
		}

		public void MorphWeaponFromTo(BaseWeapon weapon1, BaseWeapon weapon2, float duration)
		{
			if(_Morphing) {
				StartCoroutine(WaitToFinishMorphThenMorph(weapon1, weapon2, duration));
			}
			else {
				_MorphRoutine = StartCoroutine(Morph(weapon1, weapon2, duration));
			}
		}

		private IEnumerator WaitToFinishMorphThenMorph(BaseWeapon weapon1, BaseWeapon weapon2, float duration)
		{
			while(_Morphing) {
				yield return null;
			}
			_MorphRoutine = StartCoroutine(Morph(weapon1, weapon2, duration));
		}

		private IEnumerator Morph(BaseWeapon weapon1, BaseWeapon weapon2, float duration)
		{
			WeaponModel model1 = null;
			if(weapon1 != null) {
				model1 = weapon1.Model;
			}
			WeaponModel model2 = null;
			if(weapon2 != null) {
				model2 = weapon2.Model;
			}

			// Each phase gets half of the duration; with the default Duration of 1, each half
			// lasts 0.5 s.
			float halftime = duration/2f;
			// The curve's value at the halfway point is used to normalize it in LateUpdate, so the
			// amount reaches 1 exactly at the half. For example, curve(0.5)/curve(0.5) equals 1.
			_HalftimeValue = Curve.Evaluate(halftime);
			_Morphing = true;

			// If both weapons share a model, or both have none, neither phase runs. Both events
			// then fire in the same frame.
			bool differentModels = (model1 != model2);
			if(model1 && differentModels) {
				// Yielding the nested enumerator makes Morph wait until the blobify phase has
				// finished.
				yield return BlobifyModel(model1, halftime);
			}

			if(OnHalfMorphed != null) {
				OnHalfMorphed(weapon1, weapon2);
			}

			if(model2 && differentModels) {
				yield return UnblobifyModel(model2, halftime);
			}

			_Morphing = false;

			if(OnMorphed != null) {
				OnMorphed(weapon1, weapon2);
			}

			_MorphRoutine = null;
		}

		private IEnumerator BlobifyModel(WeaponModel model, float duration)
		{
			List<Material> prevMats = new List<Material>();

			_CurrentAffectedRenderers = model.GetComponentsInChildren<Renderer>();

			if(_CurrentAffectedRenderers.Length > 0) {
				foreach(Renderer renderer in _CurrentAffectedRenderers) {
					prevMats.Add(renderer.sharedMaterial);
					// Only renderers using the Standard shader get the morph material. Others,
					// such as the gooball, keep their own material, but LateUpdate still writes
					// the morph values into it.
					if(renderer.sharedMaterial.shader.name == "Standard") {
						renderer.sharedMaterial = MorphMaterial;
					}
				}

				_StartTime = Time.time;
				// Textures and colours come only from the first renderer's previous material, so
				// every swapped renderer shows that one material's look.
				CopyStandardPropertiesFromMaterial(prevMats[0], MorphMaterial);

				yield return new WaitForSeconds(duration);

				// After the wait, original materials go back on; gooball renderers instead have
				// their morph amount reset to 0.
				for(int i = 0; i < _CurrentAffectedRenderers.Length; ++i) {
					// if it's our gooball, leave it on its morph material
					if(!_CurrentAffectedRenderers[i].GetComponent<Gooball>()) {
						_CurrentAffectedRenderers[i].sharedMaterial = prevMats[i];
					}
					else {
						_CurrentAffectedRenderers[i].sharedMaterial.SetFloat("_MorphAmount", 0f);
					}
				}
			}
		}

		private IEnumerator UnblobifyModel(WeaponModel model, float duration)
		{
			List<Material> prevMats = new List<Material>();

			_CurrentAffectedRenderers = model.GetComponentsInChildren<Renderer>();

			if(_CurrentAffectedRenderers.Length > 0) {
				foreach(Renderer renderer in _CurrentAffectedRenderers) {
					prevMats.Add(renderer.sharedMaterial);
					if(renderer.sharedMaterial.shader.name == "Standard") {
						renderer.sharedMaterial = MorphMaterial;
					}
				}

				// Backdating the start by one phase samples the curve over the second half. With a
				// duration of 0.5, the elapsed time runs from 0.5 to 1.0, so the amount starts at
				// 1.
				_StartTime = Time.time - duration;
				CopyStandardPropertiesFromMaterial(prevMats[0], MorphMaterial);

				yield return new WaitForSeconds(duration);

				for(int i = 0; i < _CurrentAffectedRenderers.Length; ++i) {
					// if it's our gooball, leave it on its morph material
					if(!_CurrentAffectedRenderers[i].GetComponent<Gooball>()) {
						_CurrentAffectedRenderers[i].sharedMaterial = prevMats[i];
					}
					else {
						_CurrentAffectedRenderers[i].sharedMaterial.SetFloat("_MorphAmount", 0f);
					}
				}
			}
		}

		private void CopyStandardPropertiesFromMaterial(Material from, Material to)
		{
			to.mainTexture = from.mainTexture;
			to.color = from.color;
			to.SetTexture("_MetallicGlossMap", from.GetTexture("_MetallicGlossMap"));
			to.SetFloat("_GlossMapScale", from.GetFloat("_GlossMapScale"));
			// The Standard _Metallic value is copied into the morph shader's _MetallicFactor only
			// when the source has it.
			if(from.HasProperty("_Metallic")) {
				to.SetFloat("_MetallicFactor", from.GetFloat("_Metallic"));
			}
			to.SetTexture("_BumpMap", from.GetTexture("_BumpMap"));
			to.SetFloat("_BumpScale", from.GetFloat("_BumpScale"));
			to.SetTexture("_DetailAlbedoMap", from.GetTexture("_DetailAlbedoMap"));
			to.SetTexture("_EmissionMap", from.GetTexture("_EmissionMap"));
			to.SetColor("_EmissionColor", from.GetColor("_EmissionColor"));
		}

		private void Start()
		{
			// Copying the assigned material keeps the per-frame writes off the shared asset.
			MorphMaterial = new Material(MorphMaterial);
			_Controller = GetComponent<WeaponController>();
		}

		private void LateUpdate()
		{
			if(_Morphing) {
				// The amount is curve(elapsed) divided by curve(halftime), so it is not clamped
				// and follows whatever shape the curve has.
				float amt = Curve.Evaluate(Time.time - _StartTime)/_HalftimeValue;
				MorphMaterial.SetFloat("_MorphAmount", amt);

				Vector3 morphPos = _Controller.HandTransform.position;
				MorphMaterial.SetVector("_MorphPosition", morphPos);

				if(_CurrentAffectedRenderers != null) {
					for(int i = 0; i < _CurrentAffectedRenderers.Length; ++i) {
						_CurrentAffectedRenderers[i].sharedMaterial.SetVector("_MorphPosition", morphPos);
						_CurrentAffectedRenderers[i].sharedMaterial.SetFloat("_MorphAmount", amt);
					}
				}
			}
		}
	}
}
