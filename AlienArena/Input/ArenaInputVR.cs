using UnityEngine;
using UnityEngine.UI;

// Arena input for VR HUD buttons (resume and forfeit)
// and the lock rotation toggle
public class ArenaInputVR : SingletonBehaviour<ArenaInputVR>
{

	public GameObject pauseMenu;
	public Button ResumeButton = null;
	public Toggle LockRotation = null;
	public Button ForfeitButton = null;
	private float startTime;
	public float bufferTime = .5f;
	public event System.Action OnForfeit = null;

	private void OnEnable()
	{
		SetDefaultSettings();
		ResumeButton.onClick.AddListener(() => { Resume(); });
		LockRotation.onValueChanged.AddListener((value) => { ToggleRot(); });
		ForfeitButton.onClick.AddListener(() => { Forfeit(); });
	}

	private void OnDisable()
	{
		ResumeButton.onClick.RemoveAllListeners();
		LockRotation.onValueChanged.RemoveAllListeners();
		ForfeitButton.onClick.RemoveAllListeners();
	}

	// Sets actual default settings
	private void SetDefaultSettings()
	{
		LockRotation.isOn = CharacterSettings.ArenaRigidbodyConstraints != RigidbodyConstraints.None;
	}

	// Resumes the game
	public void Resume()
	{
		GameRules.Instance.Resume();
	}

	// Toggles rotation
	public void ToggleRot()
	{
		CharacterSettings.ToggleArenaRigidbodyConstraintModes(true);
	}

	// Exits rank match (goes to evac)
	public void Forfeit()
	{
		GameRules.Instance.Resume();
		if (OnForfeit != null)
		{
			OnForfeit.Invoke();
		}
	}
}
