/*
 * Rotates this object between two local rotations depending on whether the local player is ready.
 * Three sources set the target rotation: the menu's local ready event, any PodClientState ready
 * event from an owned client, and the local connection dropping. Update turns the object toward
 * the target a little each frame.
 */
using UnityEngine;

public class RotateOnReady : SingletonBehaviour<RotateOnReady> {
    public Quaternion NotReadyRotation;
    public Quaternion ReadyRotation;
    Quaternion TargetRotation;
    public float Speed = 8;

    void LocalReadyStateChanged(bool ready) {
        if (ready) {
            this.Open();
        }
        else {
            this.Close();
        }
    }

    /// <summary>
    /// Ignores ready changes from non-owned client states, so only the local player's pod drives
    /// the rotation.
    /// </summary>
    void OnReady(PodClientState sender) {
        if (sender.NetID.Owned) {
            if (sender.IsReady.Value) {
                this.Open();
            }
            else {
                this.Close();
            }
        }
    }

    public void Open() {
        this.TargetRotation = this.ReadyRotation;
    }

    public void Close() {
        this.TargetRotation = this.NotReadyRotation;
    }

    void LocalConnStatChanged(Lidgren.Network.NetConnectionStatus status) {
        if (status == Lidgren.Network.NetConnectionStatus.Disconnected) {
            this.Close();
        }
    }

    void Start() {
        this.TargetRotation = this.NotReadyRotation;
    }

    /// <summary>
    /// Subscriptions are undone in OnDisable. There, the NetworkManager unsubscription is skipped
    /// when Instance no longer exists.
    /// </summary>
    void OnEnable() {
        NetworkController.Create();
        Networking.NetworkManager.Instance.OnLocalConnectionStatusChanged += LocalConnStatChanged;
        PodClientState.ClientReady += OnReady;
        ConnectedMenuUI.LocalPlayerReadyStateChanged += LocalReadyStateChanged;
    }

    void OnDisable() {
        PodClientState.ClientReady -= OnReady;
        if (Networking.NetworkManager.Instance) {
            Networking.NetworkManager.Instance.OnLocalConnectionStatusChanged -= LocalConnStatChanged;
        }
        ConnectedMenuUI.LocalPlayerReadyStateChanged -= LocalReadyStateChanged;
    }

    void Update() {
        // RotateTowards moves at most Time.deltaTime * Speed degrees per frame, so Speed is in
        // degrees per second; at the default 8, a 90-degree swing takes about 11 seconds.
        this.transform.localRotation = Quaternion.RotateTowards(this.transform.localRotation, this.TargetRotation, Time.deltaTime * this.Speed);
    }
}
