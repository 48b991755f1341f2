/*
 * Base class for menu screens with four lifecycle hooks that do nothing by default; subclasses
 * override the ones they need.
 */
using UnityEngine;

public class BaseShitUI : MonoBehaviour {
    public virtual void OnRestored() {
    }

    public virtual void OnSuspended() {
    }

    public virtual void OnOpened() {
    }

    public virtual void OnClosed() {
    }
}
