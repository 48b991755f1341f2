/*
 * Grows this object's scale from zero to (1,1,1) over 0.6 seconds each time GrowGrenade is called.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GrenadeInHand : MonoBehaviour
{
	private IEnumerator GrowGrenadeRoutine()
	{
		float startTime = Time.time;
		float duration = 0.6f;
		float progress = 0.0f;

		while(progress < 1.0f) {
			// At 0.3 s, progress is 0.5, so the scale is (0.5, 0.5, 0.5).
			progress = Mathf.Clamp01((Time.time - startTime) / duration);
			transform.localScale = Vector3.one * progress;
			yield return null;
		}
	}

	public void GrowGrenade()
	{
		StartCoroutine(GrowGrenadeRoutine());
	}
}
