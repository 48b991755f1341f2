// Stand-in for VRTK (the VR toolkit) and the members the project added to it: plain components holding what is
// set on them. Touch and grab are real between VRTK_InteractTouch, VRTK_InteractGrab and VRTK_InteractableObject;
// controller buttons and events come from a device, so no one presses them or raises those events here.
// The rig that VRTK_DeviceFinder reports is what VRTK_SDKManager and its loadedSetup are given.
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 67

namespace VRTK
{
    public abstract class SDK_BaseController
    {
        public enum ControllerElements { Trigger, GripLeft, GripRight, Touchpad, ButtonTwo }
        public enum ControllerHand { None, Left, Right }
    }

    public class VRTK_SDKSetup : MonoBehaviour
    {
        public GameObject actualBoundaries, actualHeadset, actualLeftController, actualRightController;
        public GameObject modelAliasLeftController, modelAliasRightController;
    }

    public class VRTK_SDKManager : MonoBehaviour
    {
        static VRTK_SDKManager current;
        public static VRTK_SDKManager instance
        {
            get
            {
                if (!current) current = FindObjectOfType<VRTK_SDKManager>();
                return current;
            }
        }
        public GameObject scriptAliasLeftController, scriptAliasRightController;
        public VRTK_SDKSetup loadedSetup;
    }

    public static class VRTK_DeviceFinder
    {
        static VRTK_SDKSetup Setup { get { VRTK_SDKManager m = VRTK_SDKManager.instance; return m ? m.loadedSetup : null; } }
        static Transform Of(GameObject g) { return g ? g.transform : null; }

        public static Transform PlayAreaTransform() { VRTK_SDKSetup s = Setup; return s ? Of(s.actualBoundaries) : null; }
        public static Transform HeadsetTransform() { VRTK_SDKSetup s = Setup; return s ? Of(s.actualHeadset) : null; }
        public static Transform HeadsetCamera() { return HeadsetTransform(); }

        static GameObject Hand(bool left, bool getActual)
        {
            VRTK_SDKManager m = VRTK_SDKManager.instance;
            if (!m) return null;
            if (!getActual) return left ? m.scriptAliasLeftController : m.scriptAliasRightController;
            return m.loadedSetup ? (left ? m.loadedSetup.actualLeftController : m.loadedSetup.actualRightController) : null;
        }
        public static GameObject GetControllerLeftHand(bool getActual = false) { return Hand(true, getActual); }
        public static GameObject GetControllerRightHand(bool getActual = false) { return Hand(false, getActual); }

        // Which hand a controller (its script alias, actual object or model) belongs to: 1 left, 2 right, 0 none.
        static int HandOf(GameObject controller)
        {
            VRTK_SDKManager m = VRTK_SDKManager.instance;
            if (!controller || !m) return 0;
            VRTK_SDKSetup s = m.loadedSetup;
            if (controller == m.scriptAliasLeftController || s && (controller == s.actualLeftController || controller == s.modelAliasLeftController)) return 1;
            if (controller == m.scriptAliasRightController || s && (controller == s.actualRightController || controller == s.modelAliasRightController)) return 2;
            return 0;
        }
        public static GameObject GetActualController(GameObject givenController)
        {
            VRTK_SDKSetup s = Setup;
            int hand = HandOf(givenController);
            return !s || hand == 0 ? null : hand == 1 ? s.actualLeftController : s.actualRightController;
        }
        public static GameObject GetModelAliasController(GameObject givenController)
        {
            VRTK_SDKSetup s = Setup;
            int hand = HandOf(givenController);
            return !s || hand == 0 ? null : hand == 1 ? s.modelAliasLeftController : s.modelAliasRightController;
        }

        // Controller velocity comes from the tracked device.
        public static Vector3 GetControllerVelocity(VRTK_ControllerReference controllerReference) { return Vector3.zero; }
    }

    public class VRTK_ControllerReference
    {
        internal GameObject scriptAlias;
        public GameObject model { get { return VRTK_DeviceFinder.GetModelAliasController(scriptAlias); } }

        public static VRTK_ControllerReference GetControllerReference(GameObject controller)
        {
            return new VRTK_ControllerReference { scriptAlias = controller };
        }
    }

    public static class VRTK_ControllerHaptics
    {
        // The pulse is felt on the device; here each pulse is kept with the controller it was sent to.
        public static readonly List<KeyValuePair<GameObject, float>> pulses = new List<KeyValuePair<GameObject, float>>();
        public static void TriggerHapticPulse(VRTK_ControllerReference controllerReference, float strength)
        {
            pulses.Add(new KeyValuePair<GameObject, float>(controllerReference.scriptAlias, strength));
        }
    }

    public static class VRTK_ObjectAppearance
    {
        public static void ToggleRenderer(bool state, GameObject obj, GameObject ignoredObject = null)
        {
            if (!obj) return;
            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
                if (!ignoredObject || !r.transform.IsChildOf(ignoredObject.transform))
                    r.enabled = state;
        }
        public static void SetRendererVisible(GameObject model, GameObject ignoredObject = null) { ToggleRenderer(true, model, ignoredObject); }
        public static void SetRendererHidden(GameObject model, GameObject ignoredObject = null) { ToggleRenderer(false, model, ignoredObject); }
    }

    public struct ControllerInteractionEventArgs { }

    public delegate void ControllerInteractionEventHandler(object sender, ControllerInteractionEventArgs e);

    public class VRTK_ControllerEvents : MonoBehaviour
    {
        public enum ButtonAlias { TriggerHairline, TriggerPress, TriggerClick, TouchpadTouch, TouchpadPress, ButtonTwoPress }

        public bool triggerHairlinePressed, triggerPressed, triggerClicked, gripPressed, touchpadPressed, touchpadTouched, buttonTwoPressed;
        public bool controllerVisible = true;
        public Vector2 touchpadAxis;

        public event ControllerInteractionEventHandler TriggerPressed, TriggerReleased, TouchpadReleased, ButtonTwoPressed, ButtonTwoReleased;
        public event ControllerInteractionEventHandler ControllerEnabled, ControllerDisabled, ControllerHidden;

        public Vector2 GetTouchpadAxis() { return touchpadAxis; }

        public bool IsButtonPressed(ButtonAlias button)
        {
            switch (button)
            {
                case ButtonAlias.TriggerHairline: return triggerHairlinePressed;
                case ButtonAlias.TriggerPress: return triggerPressed;
                case ButtonAlias.TriggerClick: return triggerClicked;
                case ButtonAlias.TouchpadTouch: return touchpadTouched;
                case ButtonAlias.TouchpadPress: return touchpadPressed;
                case ButtonAlias.ButtonTwoPress: return buttonTwoPressed;
                default: return false;
            }
        }
    }

    public class VRTK_ControllerTooltips : MonoBehaviour
    {
        public enum TooltipButtons { None, TriggerTooltip, GripTooltip, TouchpadTooltip, ButtonTwoTooltip }

        public readonly Dictionary<TooltipButtons, string> texts = new Dictionary<TooltipButtons, string>();
        public readonly HashSet<TooltipButtons> shown = new HashSet<TooltipButtons>();

        public void ResetTooltip() { shown.Clear(); }
        public void UpdateText(TooltipButtons element, string newText) { texts[element] = newText; }
        public void ToggleTips(bool state, TooltipButtons element = TooltipButtons.None)
        {
            if (element != TooltipButtons.None)
            {
                if (state) shown.Add(element); else shown.Remove(element);
                return;
            }
            shown.Clear();
            if (state)
                foreach (TooltipButtons b in System.Enum.GetValues(typeof(TooltipButtons)))
                    if (b != TooltipButtons.None) shown.Add(b);
        }
    }

    public class VRTK_ControllerHighlighter : MonoBehaviour
    {
        public readonly Dictionary<SDK_BaseController.ControllerElements, Color> highlighted = new Dictionary<SDK_BaseController.ControllerElements, Color>();
        public readonly HashSet<SDK_BaseController.ControllerElements> hidden = new HashSet<SDK_BaseController.ControllerElements>();

        public void HighlightElement(SDK_BaseController.ControllerElements elementType, Color color) { highlighted[elementType] = color; }
        public void UnhighlightElement(SDK_BaseController.ControllerElements elementType) { highlighted.Remove(elementType); }
        public void UnhighlightController() { highlighted.Clear(); }

        // Added by the project: highlight an element and show it, or unhighlight it and hide it.
        public void HighlightElementAndMakeVisible(SDK_BaseController.ControllerElements elementType, Color color)
        {
            HighlightElement(elementType, color);
            hidden.Remove(elementType);
        }
        public void UnhighlightElementAndMakeHidden(SDK_BaseController.ControllerElements elementType)
        {
            UnhighlightElement(elementType);
            hidden.Add(elementType);
        }
    }

    public struct InteractableObjectEventArgs
    {
        public GameObject interactingObject;
    }

    public delegate void InteractableObjectEventHandler(object sender, InteractableObjectEventArgs e);

    public class VRTK_InteractableObject : MonoBehaviour
    {
        public bool isGrabbable = true;
        readonly List<GameObject> touchingObjects = new List<GameObject>();
        GameObject grabbingObject;

        public event InteractableObjectEventHandler InteractableObjectTouched;
        public event InteractableObjectEventHandler InteractableObjectGrabbed, InteractableObjectUngrabbed, InteractableObjectUsed;
        public event InteractableObjectEventHandler InteractableObjectSnappedToDropZone, InteractableObjectUnsnappedFromDropZone;

        public bool IsTouched() { return touchingObjects.Count > 0; }
        public bool IsGrabbed() { return grabbingObject != null; }

        InteractableObjectEventArgs Args(GameObject interacting) { return new InteractableObjectEventArgs { interactingObject = interacting }; }

        internal void StartTouching(VRTK_InteractTouch currentTouchingObject)
        {
            if (touchingObjects.Contains(currentTouchingObject.gameObject)) return;
            touchingObjects.Add(currentTouchingObject.gameObject);
            InteractableObjectTouched?.Invoke(this, Args(currentTouchingObject.gameObject));
        }
        internal void StopTouching(VRTK_InteractTouch previousTouchingObject) { touchingObjects.Remove(previousTouchingObject.gameObject); }
        public virtual void Grabbed(VRTK_InteractGrab currentGrabbingObject)
        {
            grabbingObject = currentGrabbingObject ? currentGrabbingObject.gameObject : null;
            InteractableObjectGrabbed?.Invoke(this, Args(grabbingObject));
        }
        public virtual void Ungrabbed(VRTK_InteractGrab previousGrabbingObject = null)
        {
            GameObject previous = previousGrabbingObject ? previousGrabbingObject.gameObject : grabbingObject;
            grabbingObject = null;
            InteractableObjectUngrabbed?.Invoke(this, Args(previous));
        }
    }

    public class VRTK_InteractTouch : MonoBehaviour
    {
        GameObject touched;
        internal GameObject Touched { get { return touched; } }

        public void ForceTouch(GameObject obj)
        {
            VRTK_InteractableObject io = obj ? obj.GetComponentInParent<VRTK_InteractableObject>() : null;
            if (!io) return;
            ForceStopTouching();
            touched = io.gameObject;
            io.StartTouching(this);
        }
        public void ForceStopTouching()
        {
            VRTK_InteractableObject io = touched ? touched.GetComponent<VRTK_InteractableObject>() : null;
            touched = null;
            if (io) io.StopTouching(this);
        }
    }

    public class VRTK_InteractGrab : MonoBehaviour
    {
        public VRTK_ControllerEvents controllerEvents;
        GameObject grabbedObject;

        // Added by the project: true while this hand holds nothing.
        public bool emptyHanded { get { return !grabbedObject; } }

        public GameObject GetGrabbedObject() { return grabbedObject; }

        public void AttemptGrab()
        {
            if (grabbedObject) return;
            VRTK_InteractTouch touch = GetComponent<VRTK_InteractTouch>();
            GameObject touched = touch ? touch.Touched : null;
            VRTK_InteractableObject io = touched ? touched.GetComponent<VRTK_InteractableObject>() : null;
            if (!io || !io.isGrabbable || io.IsGrabbed()) return;
            grabbedObject = touched;
            io.Grabbed(this);
        }

        public void ForceRelease(bool applyGrabbingObjectVelocity = false)
        {
            GameObject held = grabbedObject;
            grabbedObject = null;
            VRTK_InteractableObject io = held ? held.GetComponent<VRTK_InteractableObject>() : null;
            if (io) io.Ungrabbed(this);
        }

        // Added by the project: shows the controller model see-through (or solid again) while it holds a weapon.
        // Only the look changes; the stand-in draws nothing.
        public void ToggleControllerSemiVisibility(bool semiVisible, GameObject ignoredObject) { }
    }

    public struct SnapDropZoneEventArgs
    {
        public GameObject snappedObject;
    }

    public delegate void SnapDropZoneEventHandler(object sender, SnapDropZoneEventArgs e);

    public class VRTK_SnapDropZone : MonoBehaviour
    {
        public event SnapDropZoneEventHandler ObjectSnappedToDropZone, ObjectUnsnappedFromDropZone;
    }

    public class VRTK_BodyPhysics : MonoBehaviour
    {
        // Added by the project: the rigidbody that carries the player's body.
        public static Rigidbody bodyRigidbody;
        public GameObject bodyColliderContainer;
        public GameObject GetBodyColliderContainer() { return bodyColliderContainer; }
    }

    public class VRTK_PlayerClimb : MonoBehaviour
    {
        // Added by the project: the climbing component of the rig, and a flag that lets a grab swap hands.
        public static VRTK_PlayerClimb Instance;
        public bool swapOverride;
        void Awake() { Instance = this; }
    }

    public class VRTK_TrackedHeadset : MonoBehaviour { }
    public class VRTK_CollisionTracker : MonoBehaviour { }
    public class VRTK_UIPointer : MonoBehaviour { }
    public class VRTK_Pointer : MonoBehaviour { }
    public class VRTK_StraightPointerRenderer : MonoBehaviour { }
}

namespace VRTK.SecondaryControllerGrabActions
{
    public abstract class VRTK_BaseGrabAction : MonoBehaviour
    {
        protected VRTK_InteractableObject grabbedObject;
        protected VRTK_InteractGrab primaryGrabbingObject, secondaryGrabbingObject;
        protected Transform primaryInitialGrabPoint, secondaryInitialGrabPoint;
        protected bool initialised;

        public virtual void Initialise(VRTK_InteractableObject currentGrabbedObject, VRTK_InteractGrab currentPrimaryGrabbingObject, VRTK_InteractGrab currentSecondaryGrabbingObject, Transform primaryGrabPoint, Transform secondaryGrabPoint)
        {
            grabbedObject = currentGrabbedObject;
            primaryGrabbingObject = currentPrimaryGrabbingObject;
            secondaryGrabbingObject = currentSecondaryGrabbingObject;
            primaryInitialGrabPoint = primaryGrabPoint;
            secondaryInitialGrabPoint = secondaryGrabPoint;
            initialised = true;
        }
        public virtual void ResetAction()
        {
            grabbedObject = null;
            primaryGrabbingObject = secondaryGrabbingObject = null;
            primaryInitialGrabPoint = secondaryInitialGrabPoint = null;
            initialised = false;
        }
        public virtual void OnDropAction() { }
        public virtual void ProcessUpdate() { }
        public virtual void ProcessFixedUpdate() { }
    }
}
