/*
 * One entry in the weapon picker. It shows a weapon's display name and tints green when its ID
 * matches the picker's shared SelectedID. It becomes non-interactable when its ID is in the shared
 * Excludes list. On click it passes its ID to the parent LoadoutWeaponSelect.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoadoutWeaponButton : MonoBehaviour
{
    private LoadoutWeaponSelect _select;
    public LoadoutWeaponSelect Select {
        get {
            if (!_select)
            {
                _select = GetComponentInParent<LoadoutWeaponSelect>();
            }

            return _select;
        }
    }

    public bool IsSelected => WeaponID == LoadoutWeaponSelect.SelectedID;
    public string WeaponID;

    public TextMeshProUGUI Name;
    public TMP_FontAsset m_font;

    public void SetData(WeaponRegistration reg)
    {
        WeaponID = reg.ID;
        SetupVisual();
    }

    public void SetupVisual()
    {
        // An unknown ID logs an error and returns before the colours and interactable state are
        // touched.
        if (WeaponRegistration.GetRegistration(WeaponID) != null)
        {
            Name.text = WeaponRegistration.GetRegistration(WeaponID).DisplayName;
            Name.font = m_font;
        } else
        {
            Debug.LogError("Failed to load weapon registration for " + WeaponID);
            return;
        }

        var button = GetComponentInChildren<Button>();

        var colorBlock = button.colors;
        colorBlock.normalColor = IsSelected ? Color.green : Color.white;
        colorBlock.highlightedColor = colorBlock.normalColor;
        colorBlock.pressedColor = colorBlock.normalColor + Color.gray;

        button.colors = colorBlock;

        // With no Excludes list, the interactable flag is left as it was.
        if (LoadoutWeaponSelect.Excludes != null)
        {
            button.interactable = !LoadoutWeaponSelect.Excludes.Contains(WeaponID);
        }
    }

    private void OnEnable()
    {
        // Skips buttons whose ID has not yet been set by SetData.
        if (WeaponID != null && WeaponID != string.Empty)
        {
            SetupVisual();
        }
    }

    public void Click()
    {
        Select.Select(WeaponID);
        SetupVisual();
    }
}
