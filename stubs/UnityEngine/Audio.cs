// Stand-in for Unity's audio module (AudioClip, AudioSource, AudioSettings, and UnityEngine.Audio's mixer):
// plain objects holding what is set on them; nothing is heard. Play and Stop set isPlaying. A mixer is art,
// so the blank placeholder mixer answers every group path it is asked for with a group named after the path.
// PlayOneShot keeps the clips it was given, in order (oneShots), and the source is playing.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, spatialize, playOnAwake = true;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public readonly List<AudioClip> oneShots = new List<AudioClip>();
        public void PlayOneShot(AudioClip clip) { oneShots.Add(clip); isPlaying = true; }
    }

    public struct AudioConfiguration { }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        static AudioConfiguration configuration;

        public static AudioConfiguration GetConfiguration() { return configuration; }
        public static bool Reset(AudioConfiguration config)
        {
            configuration = config;
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, AudioMixerGroup> groups = new Dictionary<string, AudioMixerGroup>();

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (!groups.TryGetValue(subPath, out AudioMixerGroup g))
                groups[subPath] = g = new AudioMixerGroup { name = subPath.Substring(subPath.LastIndexOf('/') + 1) };
            return new[] { g };
        }
    }
}
