/*
 * Connects a VRTK snap drop zone to the pod's PodClientState. When an object with PodLoadoutSelect
 * snaps in, its name and paths become the client's weapon or equipment, depending on its type.
 * When it unsnaps, the remembered item's type decides which slot is reset to "None". The parent
 * client state and the zone are looked up lazily and cached.
 */
using UnityEngine;
using VRTK;

public class PodLoadoutBin : MonoBehaviour {
    PodClientState _parent;
    public PodClientState ClientState {
        get {
            if (!this._parent) {
                this._parent = GetComponentInParent<PodClientState>();
            }
            return this._parent;
        }
    }

    VRTK_SnapDropZone _zone;
    public VRTK_SnapDropZone Zone {
        get {
            if (!this._zone) {
                this._zone = GetComponent<VRTK_SnapDropZone>();
            }
            return this._zone;
        }
    }

    /// <summary>
    /// The item currently in the bin; unsnapping uses it to decide which slot to clear.
    /// </summary>
    public PodLoadoutSelect Active;

    void Snapped(object sender, SnapDropZoneEventArgs e) {
        var loadoutSelect = e.snappedObject.GetComponent<PodLoadoutSelect>();
        // Set even when the snapped object has no PodLoadoutSelect; Active is then null and no
        // slot changes.
        this.Active = loadoutSelect;
        Debug.Log("Object " + this.Active + " snapped", e.snappedObject);
        if (loadoutSelect) {
            if (loadoutSelect.Type == PodLoadoutSelect.LoadoutType.Weapon) {
                ClientState.SetWeapon(loadoutSelect.DisplayName, loadoutSelect.ResourcePath, loadoutSelect.RendererPath);
                return;
            }
            ClientState.SetEquipment(loadoutSelect.DisplayName, loadoutSelect.ResourcePath, loadoutSelect.RendererPath);
        }
    }

    void Unsnapped(object sender, SnapDropZoneEventArgs e) {
        // Only clears a slot if a loadout item was recorded at snap time.
        if (this.Active) {
            Debug.Log("Object " + this.Active + " unsnapped", e.snappedObject);
            var loadoutSelect = this.Active;
            if (loadoutSelect.Type == PodLoadoutSelect.LoadoutType.Weapon) {
                ClientState.SetWeapon("None", null, null);
            }
            else {
                ClientState.SetEquipment("None", null, null);
            }
        }
        this.Active = null;
    }

    void OnEnable() {
        this.Zone.ObjectSnappedToDropZone += Snapped;
        this.Zone.ObjectUnsnappedFromDropZone += Unsnapped;
    }

    void OnDisable() {
        this.Zone.ObjectSnappedToDropZone -= Snapped;
        this.Zone.ObjectUnsnappedFromDropZone -= Unsnapped;
    }
}
