/*
 * Base class for weapons held by a WeaponController, with virtual hooks that subclasses override
 * for firing, prompts, previews and model spawning. The factory methods build a weapon in a fixed
 * order: they set the controller, create sync vars, spawn a model and hide it, then call
 * Initialize. Holstering and unholstering toggle model visibility, and grab state too when the
 * weapon is locally owned. Networked behaviour goes through two paths, fixed RemoteWeaponFunctions
 * via CallFunction and HandleWeaponReceive, and per-instance integer events via a handler
 * dictionary. Both paths send through the controller first and then run the same handler locally.
 */
using Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRTK;
using static VRTK.SDK_BaseController;

namespace Weapons
{
    public class BaseWeapon
    {
        public WeaponController Controller { get; internal set; }
        /// <summary>
        /// Compares by reference against the controller's active weapon, so Controller must be set.
        /// </summary>
        public bool IsActiveWeapon { get { return Controller.ActiveWeapon == this; } }
        public bool HasFireAuthority { get { return IsLocalWeapon; } }
        public WeaponModel Model { get; internal set; }
        public GameObject PreviewModel { get; internal set; }

        /// <summary>
        /// Looked up by the runtime type on every access, so each subclass resolves its own
        /// registration.
        /// </summary>
        public WeaponRegistration WeaponInfo { get { return WeaponRegistration.GetRegistration(GetType()); } }
        public virtual bool ShouldPlayFailSound { get { return true; } }
        public virtual string DisplayName { get { return WeaponInfo.DisplayName; } }
        public string WeaponId { get { return WeaponInfo.ID; } }

        public NetworkId NetID { get { return Controller != null ? Controller.NetID : null; } }
        /// <summary>
        /// A weapon with no controller or no network id counts as local; otherwise ownership of the
        /// id decides.
        /// </summary>
        public bool IsLocalWeapon { get { return NetID == null || NetID.Owned; } }

        /// <summary>
        /// Sync vars are created through the controller, which is why the factories assign
        /// Controller before calling InitializeSyncVars.
        /// </summary>
        public NetworkedComponent.SyncVar<T> CreateReliableSyncVar<T>(T startValue = default(T))
        {
            return Controller.CreateReliableSyncVar(startValue);
        }

        public NetworkedComponent.SyncVar<T> CreateUnreliableSyncVar<T>(T startValue = default(T))
        {
            return Controller.CreateUnreliableSyncVar(startValue);
        }

        /// <summary>
        /// Starting point for automatically allocated event ids, raised by explicit registrations
        /// so new ids begin at or above them.
        /// </summary>
        private int lastAllocID;
        /// <summary>
        /// Maps each event id to one handler; an id is never registered twice.
        /// </summary>
        private Dictionary<int, Action<object>> _registeredEvents = new Dictionary<int, Action<object>>();

        public enum RemoteWeaponFunctions
        {
            Initialize,
            Fire,
            ReleaseFire
        }

        public virtual void InitializeSyncVars() { }

        /// <summary>
        /// Throws for any type not derived from BaseWeapon. The model is spawned and hidden before
        /// Initialize runs, so Initialize can rely on Model if the subclass made one, and the
        /// weapon stays invisible until it is unholstered.
        /// </summary>
        public static BaseWeapon CreateWeapon(Type weaponType, WeaponController controller)
        {
            if (!typeof(BaseWeapon).IsAssignableFrom(weaponType))
            {
                throw new InvalidOperationException("Attempted to instantiate non-weapon type");
            }
            BaseWeapon weapon = (BaseWeapon)FastActivator.CreateInstance(weaponType);
            weapon.Controller = controller;
            weapon.InitializeSyncVars();
            weapon.Model = weapon.SpawnWeaponModel(controller.HandTransform, controller.Hand);
            if (weapon.Model != null) weapon.Model.SetVisible(false);
            weapon.Initialize();
            return weapon;
        }

        /// <summary>
        /// Runs the same construction sequence as the Type-based overload, using new T() instead of
        /// the activator.
        /// </summary>
        public static T CreateWeapon<T>(WeaponController controller) where T : BaseWeapon, new()
        {
            BaseWeapon weapon = new T();
            weapon.Controller = controller;
            weapon.InitializeSyncVars();
            weapon.Model = weapon.SpawnWeaponModel(controller.HandTransform, controller.Hand);
            if (weapon.Model != null) weapon.Model.SetVisible(false);
            weapon.Initialize();
            return weapon as T;
        }


        /// <summary>
        /// The default spawns no model, so weapons without an override run with a null Model.
        /// </summary>
        public virtual WeaponModel SpawnWeaponModel(Transform controllerTransform, ControllerHand hand = ControllerHand.None)
        {
            return null;
        }
        public virtual void Initialize() { }
        public virtual void OnDestroy() { }

        /// <summary>
        /// Every copy shows the model, but only the owning side grabs it.
        /// </summary>
        public virtual void OnUnholster(BaseWeapon previous)
        {
            if (Model)
            {
                Model.SetVisible(true);
                if (IsLocalWeapon)
                {
                    Model.Grab();
                }
            }
        }

        /// <summary>
        /// Mirrors OnUnholster: the model is hidden, and it is ungrabbed only where the weapon is
        /// local.
        /// </summary>
        public virtual void OnHolster(BaseWeapon next)
        {
            if (Model)
            {
                Model.SetVisible(false);
                if (IsLocalWeapon)
                {
                    Model.Ungrab();
                }
            }
        }

        /// <summary>
        /// Default button labels; any tip not listed here gets null.
        /// </summary>
        public virtual string ControlPromptText(ControlPromptManager.Tip button)
        {
            switch (button)
            {
                case ControlPromptManager.Tip.Trigger:
                    return "Shoot";
                case ControlPromptManager.Tip.Grip:
                    return "CANNOT Grab";
                case ControlPromptManager.Tip.Touchpad:
                    return "Switch Weapon";
                case ControlPromptManager.Tip.Menu:
                    return "View Menu/Tooltips";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Colours pair with the labels above; unlisted tips fall back to grey.
        /// </summary>
        public virtual Color ControlPromptColor(ControlPromptManager.Tip button)
        {
            switch (button)
            {
                case ControlPromptManager.Tip.Trigger:
                    return Color.yellow;
                case ControlPromptManager.Tip.Grip:
                    return Color.red;
                case ControlPromptManager.Tip.Touchpad:
                    return Color.yellow;
                case ControlPromptManager.Tip.Menu:
                    return Color.yellow;
                default:
                    return Color.grey;
            }
        }

        public virtual bool AllowWeaponSwitch() { return true; }

        public virtual bool RocksPreventShooting { get { return true; } }
        public virtual bool CanFire() { return true; }
        public virtual void Fire(WeaponShootArgs args) { }
        public virtual void ReleaseFire(WeaponShootArgs args) { }
        public virtual void DisplayPreview(object arguments) { }
        public virtual void HidePreview(object arguments) { }

        public virtual void Update() { }

        /// <summary>
        /// Needs a Model with a Muzzle; unlike the aim getters below, it has no fallback for a null
        /// model.
        /// </summary>
        public virtual Vector3 GetMuzzlePos()
        {
            return Model.Muzzle.position;
        }

        public virtual Vector3 GetShootPos()
        {
            // Without a model, shooting starts at the world origin and points along +Z (see
            // GetShootDir).
            return Model != null ? Model.AimRoot.position : new Vector3();
        }

        public virtual Vector3 GetShootDir()
        {
            return Model != null ? Model.AimRoot.forward : new Vector3(0, 0, 1);
        }

        /// <summary>
        /// With no model, the method falls back to a very small capsule centred on the hand
        /// transform, with radius 0.00025 and height 0.0005.
        /// </summary>
        public void GetCapsuleData(out HandRockCollider.Capsule capsule)
        {
            if (Model)
            {
                Model.GetCapsuleData(out capsule);
            }
            else
            {
                capsule.Center = Controller.HandTransform;
                capsule.Radius = 0.00025f;
                capsule.Height = 0.000500f;
            }
        }

        /// <summary>
        /// Sends the call to remote peers first, then runs it here, so every side executes the same
        /// function.
        /// </summary>
        public void CallFunction(RemoteWeaponFunctions func, object args = null)
        {
            CallFunctionRemote(func, args);
            CallFunctionLocal(func, args);
        }

        public void CallFunctionRemote(RemoteWeaponFunctions function, object args)
        {
            Controller.SendWeaponMessage(function, this, args);
        }

        public void CallFunctionLocal(RemoteWeaponFunctions function, object args)
        {
            HandleWeaponReceive(this, function, args);
        }

        /// <summary>
        /// One dispatcher serves both local calls and calls received from the network. For Fire and
        /// ReleaseFire, args is cast to WeaponShootArgs. On the lag-compensated branch, transforms
        /// are rewound to fireArgs.Time around the call and reset afterward.
        /// </summary>
        public static void HandleWeaponReceive(BaseWeapon weapon, RemoteWeaponFunctions function, object args)
        {
            switch (function)
            {
                case RemoteWeaponFunctions.Initialize:
                    weapon.Initialize();
                    break;
                case RemoteWeaponFunctions.Fire:
                    WeaponShootArgs fireArgs = (WeaponShootArgs)args;
                    if (weapon.IsLocalWeapon)
                    {
                        weapon.Fire(fireArgs);
                    }
                    else if (weapon.HasFireAuthority)
                    {
                        TransformSyncManager.Instance.LagCompensation(fireArgs.Time);
                        weapon.Fire(fireArgs);
                        TransformSyncManager.Instance.ResetLagCompensation();
                    }
                    else
                    {
                        weapon.Fire(fireArgs);
                    }
                    break;
                case RemoteWeaponFunctions.ReleaseFire:
                    fireArgs = (WeaponShootArgs)args;
                    if (weapon.IsLocalWeapon)
                    {
                        weapon.ReleaseFire(fireArgs);
                    }
                    else if (weapon.HasFireAuthority)
                    {
                        TransformSyncManager.Instance.LagCompensation(fireArgs.Time);
                        weapon.ReleaseFire(fireArgs);
                        TransformSyncManager.Instance.ResetLagCompensation();
                    }
                    else
                    {
                        weapon.ReleaseFire(fireArgs);
                    }
                    break;
            }
        }

        /// <summary>
        /// Entry point for incoming user events, which are routed to the weapon's private handler
        /// table.
        /// </summary>
        public static void HandleWeaponUserEvent(BaseWeapon weapon, int eventID, object args)
        {
            weapon.HandleEventInternal(eventID, args);
        }

        /// <summary>
        /// An unknown id only logs an error; nothing is invoked and nothing is thrown.
        /// </summary>
        private void HandleEventInternal(int eventID, object arg)
        {
            if (_registeredEvents.ContainsKey(eventID))
            {
                _registeredEvents[eventID].Invoke(arg);
            }
            else
            {
                Debug.LogError("Weapon " + this + " (" + NetID + ") received unhandled event " + eventID, NetID);
            }
        }

        /// <summary>
        /// A duplicate id is logged, and the first handler stays in place. A new id raises
        /// lastAllocID so that later automatic ids start no lower than it.
        /// </summary>
        protected void RegisterEventHandler(int eventID, Action<object> function)
        {
            if (!_registeredEvents.ContainsKey(eventID))
            {
                _registeredEvents.Add(eventID, function);
                lastAllocID = Mathf.Max(lastAllocID, eventID);
            }
            else
            {
                Debug.LogError("Weapon " + this + " (" + NetID + ") attempted to overwrite event handler " + eventID, NetID);
            }
        }

        /// <summary>
        /// The method takes lastAllocID, bumps the field, then skips ids already taken. Example:
        /// after RegisterEventHandler(5), lastAllocID is 5; this call tries 5, finds it taken, uses
        /// 6 and returns 6 with lastAllocID at 6. The next call tries 6 and settles on 7. On an
        /// empty table, the first call returns 0.
        /// </summary>
        protected int AllocateEventHandler(Action<object> function)
        {
            int eventID = lastAllocID++;
            while (_registeredEvents.ContainsKey(eventID))
            {
                eventID++;
            }
            _registeredEvents.Add(eventID, function);
            return eventID;
        }

        /// <summary>
        /// Remote peers look the id up in their own tables, so the same id must map to the same
        /// handler on every side. Because automatic ids depend on the order in which handlers are
        /// registered, that order must match across peers.
        /// </summary>
        public void CallEvent(int eventID, object arg = null)
        {
            CallEventRemote(eventID, arg);
            CallEventLocal(eventID, arg);
        }

        public void CallEventLocal(int eventID, object arg)
        {
            HandleEventInternal(eventID, arg);
        }

        public void CallEventRemote(int eventID, object arg)
        {
            // Delivery to remote peers is handed to the controller along with this weapon.
            Controller.SendWeaponEvent(eventID, this, arg);
        }
    }
}
