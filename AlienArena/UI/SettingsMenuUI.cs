/*
 * Settings panel: each time it is enabled, it copies the current CharacterSettings into its
 * controls and then wires listeners that write changes back. Disabling removes those runtime
 * listeners so they do not stack on the next enable.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;

public class SettingsMenuUI : BaseShitUI
{
    public Toggle LockRotationSetting;
    public Toggle InvertYSetting;
    public Slider MouseSensitivitySetting;
    public TextMeshProUGUI SensitivityInputDisplay;
    public TextMeshProUGUI SensitivityInputPlaceholder;
    public TMP_InputField SensitivityInput;

    private void OnEnable()
    {
        // Must run before the listeners are added. The toggle handlers flip a setting rather than
        // set it, so firing them while loading values would invert the stored settings.
        SetDefaultSettings();

        LockRotationSetting.onValueChanged.AddListener(value => {
            ToggleArenaRotationSettings();
        });

        InvertYSetting.onValueChanged.AddListener(value => {
            ToggleInvertYSetting();
        });

        MouseSensitivitySetting.onValueChanged.AddListener(value => {
            SetMouseSensitivity(value);
        });

        SensitivityInput.onEndEdit.AddListener(value => {
            float parsed;
            // Text that does not parse as a float is ignored.
            if (float.TryParse(value, out parsed))
            {
                SetMouseSensitivity(parsed);
            }
        });

        SensitivityInputPlaceholder.text = string.Empty;

    }

    private void OnDisable()
    {
        LockRotationSetting.onValueChanged.RemoveAllListeners();
        InvertYSetting.onValueChanged.RemoveAllListeners();
        MouseSensitivitySetting.onValueChanged.RemoveAllListeners();
        SensitivityInput.onEndEdit.RemoveAllListeners();
    }

    private void SetDefaultSettings()
    {
        LockRotationSetting.isOn = CharacterSettings.ArenaRigidbodyConstraints != RigidbodyConstraints.None;
        InvertYSetting.isOn = CharacterSettings.invertY;
        SetMouseSensitivity(CharacterSettings.mouseSensitivity);
    }

    public void ToggleArenaRotationSettings()
    {
            CharacterSettings.ToggleArenaRigidbodyConstraintModes();
    }

    public void ToggleInvertYSetting()
    {
        CharacterSettings.ToggleInvertY();
    }

    public void SetMouseSensitivity(float value)
    {
        // Clamps to the range 0.1 through 10; for example, 25 becomes 10 and is shown as "10.00".
        // Writing the slider value re-enters this method through its listener with the same
        // clamped value, which leaves it unchanged.
        if (value > 10f) value = 10f;
        if (value < 0.1f) value = 0.1f;

        MouseSensitivitySetting.GetComponent<Slider>().value = value;
        SensitivityInput.text = string.Format("{0:N2}", value);
        SensitivityInputDisplay.text = string.Format("{0:N2}", value);
        CharacterSettings.SetMouseSensitivity(value);
    }
}
