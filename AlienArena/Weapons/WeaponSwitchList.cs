using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Weapons;

// The weapon list displayer
// Will show both the slots in the WeaponController presented
// With color indicating active and inactive weapons
// Ex:
// a red color indicates that weapon cannot be switched out of yet.
public class WeaponSwitchList : MonoBehaviour
{
    WeaponController current;
    List<GameObject> Children = new List<GameObject>();
    Dictionary<BaseWeapon, TextMeshProUGUI> TextMeshes = new Dictionary<BaseWeapon, TextMeshProUGUI>();

    /// <summary>
    /// For each slot provided in the target, display the values in slot order
    /// </summary>
    /// <param name="target"></param>
    public void InitializeList(WeaponController target, int start)
    {
        // start offsets the key number shown, e.g. start 1 labels slot 0 with KEY_1. Each call
        // adds buttons on top of any existing ones.
        current = target;
        for (int i=0; i<target.Weapons.Count;++i)
        {
            BaseWeapon weapon = target.Weapons[i];
            GameObject go = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI Things/KBM/KBM_WeaponBtn"), transform);
            Children.Add(go);
            TextMeshProUGUI text = go.GetComponentInChildren<TextMeshProUGUI>();
            Image img = go.GetComponentInChildren<Image>();
            if (text)
            {
                // Inlined sprite for keyboard input (when no button was provided)
                if (!img)
                {
                    text.text = string.Format("<size=32><sprite name=\"KEY_{0}\"></size>{1}", i + start, weapon.DisplayName);
                }
                // Otherwise just treat like normal text
                else
                {
                    text.text = weapon.DisplayName;
                }
                // Keyed by weapon, so two slots holding the same weapon share one entry and only
                // the last text is recolored.
                TextMeshes[weapon] = text;
            }
        }
        UpdateAlpha();
    }

    // Update the alpha if any of the weapons are active or not
    private void UpdateAlpha()
    {
        // Nothing to color until InitializeList has set a controller.
        if (!current)
        {
            return;
        }
        foreach (KeyValuePair<BaseWeapon, TextMeshProUGUI> kvp in TextMeshes)
        {
            // White means active
            if (kvp.Key == current.ActiveWeapon)
            {
                kvp.Value.color = Color.white;
                kvp.Value.alpha = 1.0f;
            }
            // While morphing all weapons are yellow
            else if (current.IsMorphing)
            {
                kvp.Value.color = Color.yellow;
                kvp.Value.alpha = 0.2f;
            }
            // Otherwise, color stuff done by the UI color mixer will change it
            else if (current.ActiveWeapon.AllowWeaponSwitch())
            {
                kvp.Value.color = Color.white;
                kvp.Value.alpha = 0.2f;
            } 
            else
            {
                // Alpha is left at whatever an earlier branch set.
                kvp.Value.color = Color.red;
            }
        }
    }

    private void Update()
    {
        UpdateAlpha();
    }

    private void OnDisable()
    {
        // Buttons are destroyed on disable, so InitializeList has to run again after re-enabling.
        foreach (GameObject child in Children)
        {
            Destroy(child);
        }

        Children.Clear();
        TextMeshes.Clear();
        current = null;
    }
}
