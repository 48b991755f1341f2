/*
 * Weapon picker panel: Awake builds one button per selectable weapon. Show stores the current
 * choice and the exclusions in static properties that every button reads, then activates the
 * panel. Select reports the choice through the callback and then repaints all buttons.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoadoutWeaponSelect : MonoBehaviour
{
    public GameObject Prefab;

    public static string SelectedID { get; internal set; }
    public static List<string> Excludes { get; internal set; }
    private System.Action<string> OnWeaponSelected;

    public void Show(string active, List<string> excludes, System.Action<string> onSelected)
    {
        Hide();

        // Set before SetActive(true), so if the panel starts inactive, its first activation runs
        // Awake and the new buttons already see these values.
        Excludes = excludes;

        SelectedID = active;
        OnWeaponSelected = onSelected;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        OnWeaponSelected = null;
        gameObject.SetActive(false);
    }

    public void Select(string selected)
    {
        // The callback runs before SelectedID changes, so it can still read the previous choice.
        // After Hide the callback is null and only the highlight changes.
        OnWeaponSelected?.Invoke(selected);
        SelectedID = selected;

        UpdateButtons();
    }

    public void Cancel()
    {
        Hide();
    }

    private List<LoadoutWeaponButton> buttons;

    public void UpdateButtons()
    {
        for (int i = 0; i < buttons.Count; ++i)
        {
            buttons[i].SetupVisual();
        }
    }

    private void Awake()
    {
        var root = transform;
        buttons = new List<LoadoutWeaponButton>();

        for (int i = 0; i < WeaponRegistration.NumSelectableWeapons; ++i)
        {
            var registration = WeaponRegistration.GetSelectableRegistration(i);

            GameObject buttonObject = GameObject.Instantiate(Prefab, root);
            LoadoutWeaponButton button = buttonObject.GetComponent<LoadoutWeaponButton>();
            button.SetData(registration);

            buttons.Add(button);
        }
    }
}
