/*
 * Hooks a static handler to audio configuration changes at runtime load, independent of any
 * RefreshAudio component in a scene. When the output device changes, the handler resets audio with
 * the current configuration; other notifications are only logged.
 */
using UnityEngine;

public class RefreshAudio : MonoBehaviour
{
	private static AudioSettings.AudioConfigurationChangeHandler cf;

	[RuntimeInitializeOnLoadMethodAttribute]
	static void Init()
	{
		AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
	}
	static void OnAudioConfigurationChanged(bool deviceWasChanged)
	{
		Debug.Log(deviceWasChanged ? "Device was changed" : "Reset was called");
		if (deviceWasChanged)
		{
			AudioConfiguration config = AudioSettings.GetConfiguration();
			// A Reset raises this event again with deviceWasChanged false, which only logs, so the
			// handler does not trigger itself repeatedly.
			AudioSettings.Reset(config);
		}
	}

	static int[] validSpeakerModes = new int[] { 1, 2, 3, 4, 5, 6 };
	static int[] validDSPBufferSizes = new int[] { 32, 64, 128, 256, 340, 480, 512, 1024, 2048, 4096, 8192 };
	static int[] validSampleRates = new int[] { 11025, 22050, 44100, 48000, 88200, 96000 };
	static int[] validNumRealVoices = new int[] { 1, 2, 4, 8, 16, 32, 50, 64, 100, 128, 256, 512 };
	static int[] validNumVirtualVoices = new int[] { 1, 2, 4, 8, 16, 32, 50, 64, 100, 128, 256, 512 };
}
