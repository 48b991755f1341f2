/*
 * Places the VR play area once so the player's headset stands at SpawnPosition, facing its forward
 * direction. Update polls until VRTK reports both the play area and headset transforms. It then
 * rotates and moves the play area, and disables itself. Re-enabling resets the flag, so the
 * placement runs again.
 */
using UnityEngine;
using VRTK;

public class PodSpawnPlayer : SingletonBehaviour<MonoBehaviour> {
    public Transform SpawnPosition;

    bool _Initialized;

    void OnEnable() {
        this._Initialized = false;
    }

    // Update is called once per frame
    void Update() {
        if (!this._Initialized) {
            var playArea = VRTK_DeviceFinder.PlayAreaTransform();
            var head = VRTK_DeviceFinder.HeadsetTransform();
            if (playArea && head) {
                var playAreaForward = playArea.forward;
                // Only the horizontal heading counts, so looking up or down does not tilt the
                // result.
                var headForwardFlat = Vector3.ProjectOnPlane(head.forward, Vector3.up);
                // This rotation undoes the headset's yaw relative to the play area. Applying it to
                // the spawn forward makes the headset, not the play area, face the spawn
                // direction.
                var secondaryRot = Quaternion.FromToRotation(headForwardFlat, playAreaForward);


                playArea.rotation = Quaternion.LookRotation(secondaryRot * this.SpawnPosition.forward, this.SpawnPosition.up);

                // Measured after the rotation, and with height dropped, so the play area stays at
                // the spawn height. For example, a head 0.5 m east of the play area centre and a
                // spawn at (10,0,5) put the play area at (9.5,0,5).
                var diff = head.position - playArea.position;
                diff.y = 0;
                playArea.position = this.SpawnPosition.position - diff;
                this._Initialized = true;
                this.enabled = false;
            }
        }
    }
}
