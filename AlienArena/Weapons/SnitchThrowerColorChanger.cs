/*
 * Fades this renderer's emission colour between black and the colour it had at Start. Charging
 * runs over a duration the caller chooses, and uncharging always takes 0.2 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SnitchThrowerColorChanger : MonoBehaviour
{
	Color baseColor;

	private IEnumerator ChargeSnitchRoutine(float duration)
	{
		float startTime = Time.time;
		float progress = 0.0f;

		Renderer renderer = GetComponent<Renderer>();

		while(progress < 1.0f) {
			progress = Mathf.Clamp01((Time.time - startTime) / duration);
			// Renderer.material returns this renderer's own material instance, so other objects
			// using the same asset keep their emission.
			renderer.material.SetColor("_EmissionColor",Color.Lerp(Color.black,baseColor,progress));
			yield return null;
		}
	}

	private IEnumerator UnchargeSnitchRoutine(float duration)
	{
		float startTime = Time.time;
		float progress = 0.0f;

		Renderer renderer = GetComponent<Renderer>();

		while(progress < 1.0f) {
			progress = Mathf.Clamp01((Time.time - startTime) / duration);
			// This runs the reverse of charging: halfway through, the colour is the midpoint
			// between baseColor and black.
			renderer.material.SetColor("_EmissionColor", Color.Lerp(baseColor, Color.black, progress));
			yield return null;
		}
	}

	public void ChargeSnitch(float duration)
	{
		StartCoroutine(ChargeSnitchRoutine(duration));
	}

	public void UnchargeSnitch()
	{
		StartCoroutine(UnchargeSnitchRoutine(0.2f));
	}

	private void Start()
	{
		// The emission colour read here is the full-charge target, so it must be set on the
		// material before Start runs.
		baseColor = GetComponent<Renderer>().material.GetColor("_EmissionColor");
	}
}
