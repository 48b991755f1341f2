/*
 * Drives one pooled audio source: Setup plays a clip on it, follows an optional transform each
 * frame and hands the object back to SoundManager after the clip's length. SoundTestSphere only
 * looks for a SoundManager on its own object and logs when there is none.
 */
using System.Collections;
using UnityEngine;

public class SoundManagerSpawnedAudioSource : MonoBehaviour
{
	Transform _trans;

	public Transform Track;

	public Transform trans
	{
		get
		{
			if(!_trans)
			{
				_trans = transform;
			}
			return _trans;
		}
	}

	AudioSource _source;

	public AudioSource Source
	{
		get
		{
			if(!_source)
			{
				_source = GetComponent<AudioSource>();
			}
			return _source;
		}
	}

	/// <summary>
	/// Waits in scaled time, then returns this object to SoundManager's pool.
	/// </summary>
	IEnumerator _recycleCoroutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		SoundManager.RecycleAudioSource(this);
	}

	public void Setup(AudioClip clip, float spatialBlend, Transform follow, float volume, float pitch)
	{
		Source.spatialize = true;
		Source.playOnAwake = false;
		Source.clip = clip;
		Source.Play();
		Source.spatialBlend = spatialBlend;
		Source.volume = volume;
		Source.pitch = pitch;
		Track = follow;
		// A null clip would throw here before the recycle timer starts.
		StartCoroutine(_recycleCoroutine(clip.length));
	}

	/// <summary>
	/// Recycling disables the object, which stops the pending timer, so a reused source is never
	/// recycled by an earlier play's timer.
	/// </summary>
	void OnDisable()
	{
		StopAllCoroutines();
	}

	/// <summary>
	/// Runs after regular Update movement, so the sound sits on the tracked transform's final
	/// position for the frame.
	/// </summary>
	void LateUpdate()
	{
		if(Track)
		{
			trans.position = Track.position;
		}
	}
}

public class SoundTestSphere : MonoBehaviour
{
	SoundManager soundManager;
	bool sounded;

	void Start()
	{
		soundManager = GetComponent<SoundManager>();
		if(soundManager == null)
		{
			Debug.Log("Sound Manager not found?");
		}
	}

	void Update()
	{
		if(!sounded)
		{
			sounded = true;
		}
	}
}
