/*
 * Data a loadout item carries into a PodLoadoutBin: whether it fills the weapon or equipment slot,
 * plus its display name and two paths.
 */
using UnityEngine;

public class PodLoadoutSelect : MonoBehaviour {
    public enum LoadoutType {
        Equipment,
        Weapon
    }
    public LoadoutType Type = LoadoutType.Weapon;

    public string DisplayName;
    public string ResourcePath;
    public string RendererPath;
}
