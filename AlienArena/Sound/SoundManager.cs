/*
 * Plays sound effects through one shared 2D source or through pooled, positioned audio sources,
 * and sends positioned sounds to other players over the network. Clips and mixer groups are loaded
 * from Resources and cached in both directions, so a clip or group can be turned back into the
 * path string that travels in a SoundCommand. A networked play stamps the command with the local
 * physics tick. Receivers play it once their own tick has caught up, or queue it and re-check it
 * every frame in Update. Spawned sources come from a queue of disabled objects and return to it
 * when their clip ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Networking;
using UnityEngine;
using UnityEngine.Audio;

public class SoundManager : MonoBehaviour
{
	#region Gameplay Streamlining

	/// <summary>
	/// Loaded lazily by GameplayMixer; Unity's null check also reloads it if the asset was
	/// unloaded.
	/// </summary>
	private static AudioMixer _gameplayMixer;

	/// <summary>
	/// Path-to-group lookups, so FindMatchingGroups runs once per path.
	/// </summary>
	private static Dictionary<string, AudioMixerGroup> _mixerCache = new Dictionary<string, AudioMixerGroup>();
	/// <summary>
	/// Reverse lookup used by networked playback to send a group as its path; only groups resolved
	/// through GetMixerGroup appear here.
	/// </summary>
	private static Dictionary<AudioMixerGroup, string> _invMixerCache = new Dictionary<AudioMixerGroup, string>();

	public static AudioMixer GameplayMixer
	{
		get
		{
			if(!_gameplayMixer)
			{
				_gameplayMixer = Resources.Load<AudioMixer>("Mixers/Gameplay");
			}
			return _gameplayMixer;
		}
	}

	/// <summary>
	/// Resolves a group path against the gameplay mixer and caches the result both ways. An unknown
	/// path logs an error and returns null without caching, so each later call searches again.
	/// </summary>
	public static AudioMixerGroup GetMixerGroup(string path)
	{
		if(_mixerCache.ContainsKey(path))
		{
			return _mixerCache[path];
		}

		AudioMixerGroup[] results = GameplayMixer.FindMatchingGroups(path);

		if(results.Length == 0)
		{
			Debug.LogError("[GetMixerGroup] Attempted to use unknown mixer group \"" + path +"\"");
			return null;
		}
		else if(results.Length > 1)
		{
			for(int i = 0;i < results.Length;i++)
			{
				if(path.EndsWith(results[i].name))
				{
					_invMixerCache[results[i]] = path;
					return (_mixerCache[path] = results[i]);
				}
			}
			// When no match ends the path, the error is logged and the code falls through to cache
			// the first match.
			Debug.LogError("[GetMixerGroup] Found multiple paths for mixer at \"" + path + "\", could not resolve correctly...");
		}

		_invMixerCache[results[0]] = path;

		return (_mixerCache[path] = results[0]);
	}

	#endregion

	[Serializable]
	public struct Sound
	{
		public string name;
		public AudioClip clip;
	}

	public Sound[] sounds;

	/// <summary>
	/// Name or path to clip; filled by Start from the inspector list and by LoadSound from
	/// Resources.
	/// </summary>
	private Dictionary<string, AudioClip> soundDict = new Dictionary<string, AudioClip>();
	/// <summary>
	/// Clip back to name, so PlaySoundRemote can send a clip as a string the receiver can load.
	/// </summary>
	private Dictionary<AudioClip, string> invSoundDict = new Dictionary<AudioClip, string>();

	private static SoundManager _inst;

	private AudioSource _source;

	/// <summary>
	/// Finds an existing manager in the scene, or creates one on a new GameObject on first use.
	/// </summary>
	public static SoundManager Instance
	{
		get
		{
			if (!_inst)
			{
				_inst = FindObjectOfType<SoundManager>();

				if (!_inst)
				{
					GameObject go = new GameObject("(Singleton) SoundManager");
					_inst = go.AddComponent<SoundManager>();
				}
			}

			return _inst;
		}
	}

	/// <summary>
	/// Uses the AudioSource on this object, adding one if there is none; PlayOnce plays through it.
	/// </summary>
	public AudioSource Source
	{
		get
		{
			if(!_source)
			{
				_source = this.GetComponentNoAlloc<AudioSource>();
				if(!_source)
				{
					_source = gameObject.AddComponent<AudioSource>();
				}
			}

			return _source;
		}
	}

	/// <summary>
	/// Loads a clip from Resources once per path. A missing clip is stored as null, so later calls
	/// return null without loading again.
	/// </summary>
	public static AudioClip LoadSound(string path)
	{
		if(!Instance.soundDict.ContainsKey(path))
		{
			AudioClip clip = Resources.Load<AudioClip>(path);

			Instance.soundDict[path] = clip;

			if(clip != null)
			{
				Instance.invSoundDict[clip] = path;
			}
		}

		return Instance.soundDict[path];
	}

	private void Start()
	{
		if(sounds != null)
		{
			foreach(var sound in sounds)
			{
				// On a duplicate name the first entry wins, as does any path LoadSound already
				// cached under that name.
				if(!soundDict.ContainsKey(sound.name))
				{
					soundDict.Add(sound.name, sound.clip);
					if(sound.clip != null)
					{
						invSoundDict[sound.clip] = sound.name;
					}
				}
			}
		}
	}

	public static void PlayOnce(string name)
	{
		Instance.Source.PlayOneShot(LoadSound(name));
	}

	public static void PlayOnce(AudioClip clip)
	{
		Instance.Source.PlayOneShot(clip);
	}

	public struct SoundCommand
	{
		public Vector3 worldspaceOrigin;
		public string path, mixerName;
		public float spatialBlend, volume, pitch;
		public int tick;
	}

	/// <summary>
	/// Disabled sources waiting for reuse, capped at 64 by RecycleAudioSource.
	/// </summary>
	private static Queue<SoundManagerSpawnedAudioSource> _objectPool = new Queue<SoundManagerSpawnedAudioSource>();
	private static SoundManagerSpawnedAudioSource LeaseAudioSource()
	{
		// Skips entries whose objects were destroyed while pooled, and reactivates the first live
		// one.
		while(_objectPool.Count > 0)
		{
			SoundManagerSpawnedAudioSource smsas = _objectPool.Dequeue();
			if(!smsas) { continue; }
			else
			{
				smsas.gameObject.SetActive(true);
				return smsas;
			}
		}

		if(!SoundPoolRoot) { SoundPoolRoot = new GameObject("[SoundPool] Root"); }

		GameObject soundSource = new GameObject("[SoundPool] Audio Source");
		soundSource.transform.parent = SoundPoolRoot.transform;
		soundSource.AddComponent<AudioSource>();
		return soundSource.AddComponent<SoundManagerSpawnedAudioSource>();
	}

	private static GameObject SoundPoolRoot;

	public static void RecycleAudioSource(SoundManagerSpawnedAudioSource src)
	{
		// Once 64 sources are pooled, further returns are destroyed instead of kept.
		if(!src) { return; }
		else if(_objectPool.Count >= 64)
		{
			Destroy(src.gameObject);
			return;
		}
		src.gameObject.SetActive(false);
		_objectPool.Enqueue(src);
	}

	/// <summary>
	/// Plays locally on a leased source and, when networked, broadcasts the same sound. The group
	/// is sent by its cached path unless networkedMixerOverride is given, in which case that string
	/// is sent even for an uncached group.
	/// </summary>
	public static AudioSource PlaySpatialSound(Vector3 worldspaceOrigin, AudioClip sound, Transform toTrack = null, AudioMixerGroup group = null, float spatialBlend = 0.8f, float volume = 1f, float pitch = 1f, bool networked = false, string networkedMixerOverride = null)
	{
		SoundManagerSpawnedAudioSource srcManager = LeaseAudioSource();
		srcManager.trans.position = worldspaceOrigin;
		srcManager.Setup(sound, spatialBlend, toTrack, volume, pitch);
		srcManager.Source.outputAudioMixerGroup = group;

		if(networked)
		{
			if(group == null || _invMixerCache.ContainsKey(group))
			{
				PlaySoundRemote(worldspaceOrigin, sound, networkedMixerOverride == null ? (group == null ? null : _invMixerCache[group]) : networkedMixerOverride, spatialBlend, volume, pitch);
			}
			else
			{
				Debug.LogError("[PlaySpatialSound(networked=true)] Attempted to play networked sound with uncached mixer!");
			}
		}

		return srcManager.Source;
	}

	public static AudioSource PlaySpatialSound(Vector3 worldspaceOrigin, string name, Transform toTrack = null, AudioMixerGroup group = null, float spatialBlend = 0.8f, float volume = 1f, float pitch = 1f, bool networked = false, string networkedMixerOverride = null)
	{
		AudioClip clip;
		// The bool cast uses Unity's object test, so a missing or destroyed clip takes the error
		// branch and null is returned.
		if((bool)(clip = LoadSound(name)))
		{
			return PlaySpatialSound(worldspaceOrigin, clip, toTrack, group, spatialBlend, volume, pitch, networked, networkedMixerOverride);
		}
		else
		{
			Debug.LogError("Attempted to play invalid sound " + name);
			return null;
		}
	}

	private static void PlaySoundFromCommand(SoundCommand cmd)
	{
		// Plays with networked left false, so a received sound is not broadcast again.
		PlaySpatialSound(cmd.worldspaceOrigin, cmd.path, null, cmd.mixerName == null ? null : GetMixerGroup(cmd.mixerName), cmd.spatialBlend, cmd.volume, cmd.pitch);
	}

	List<SoundCommand> _queuedSounds = new List<SoundCommand>();

	void CheckForSounds()
	{
		if(_queuedSounds.Count == 0) { return; }

		// Sounds stamped at a tick the local simulation hasn't reached yet stay queued. For
		// example, at tick 100 a command for 98 plays and one for 103 waits.
		int currTick = PhysicsController.Instance.Tick;

		_queuedSounds.Sort((a, b) => a.tick.CompareTo(b.tick));

		// The list is copied and cleared first so the loop can re-add pending commands without
		// changing the collection it walks.
		SoundCommand[] cmds = _queuedSounds.ToArray();
		_queuedSounds.Clear();

		for(int i = 0;i < cmds.Length;i++)
		{
			if(cmds[i].tick <= currTick)
			{
				PlaySoundFromCommand(cmds[i]);
			}
			else
			{
				_queuedSounds.Add(cmds[i]);
			}
		}
	}

	private const string PlaySoundRPCName = "__sndmgrPlaySound";

	[StaticRPC(PlaySoundRPCName)]
	private static void _playSoundRPC(SoundCommand cmd)
	{
		// Commands from a sender that is ahead of this client are held until the local tick
		// reaches theirs.
		if(PhysicsController.Instance.Tick >= cmd.tick)
		{
			PlaySoundFromCommand(cmd);
		}
		else
		{
			Instance._queuedSounds.Add(cmd);
		}
	}

	public static void PlaySoundRemote(Vector3 position, AudioClip clip, string mixerName, float spatialBlend, float volume, float pitch)
	{
		// The clip must already be known by name, from the inspector list or LoadSound, so the
		// receiver can load it by that string.
		if(Instance.invSoundDict.ContainsKey(clip))
		{
			PlaySoundRemote(position, Instance.invSoundDict[clip], mixerName, spatialBlend, volume, pitch);
		}
		else
		{
			 Debug.LogError("[PlaySoundRemote] Attempted to play uncached remote audio clip!");
		}
	}

	public static void PlaySoundRemote(Vector3 position, string path, string mixerName, float spatialBlend, float volume, float pitch)
	{
		SoundCommand scmd = new SoundCommand
		{
			tick = PhysicsController.Instance.Tick,
			worldspaceOrigin = position,
			path = path,
			mixerName = mixerName,
			spatialBlend = spatialBlend,
			volume = volume,
			pitch = pitch
		};

		NetworkManager.Instance.BroadcastStaticRPC(PlaySoundRPCName, scmd);
	}

	void Update()
	{
		CheckForSounds();
	}
}
