/*
 * Class attribute that registers weapon types by string id. At load, a background thread scans the
 * assembly's exported types for this attribute, fills the id and type lookups, then sets a
 * volatile flag. Every lookup first spins until that flag is set, and starts the scan itself if it
 * never began. Selectable registrations are gathered once, sorted by id, and indexed with
 * wraparound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class WeaponRegistration : Attribute
{
    private static List<WeaponRegistration> _selectableWeapons;

    private static bool hasStartedInit = false;
    /// <summary>
    /// Volatile so the spin loop in wait_for_init sees the scan thread's write.
    /// </summary>
    private static volatile bool hasFinishedInit = false;
    /// <summary>
    /// Filled only by the scan thread; a repeated id keeps the last registration seen.
    /// </summary>
    private static Dictionary<string, WeaponRegistration> WeaponTypes = new Dictionary<string, WeaponRegistration>();
    private static Dictionary<Type, WeaponRegistration> TypeToRegistry = new Dictionary<Type, WeaponRegistration>();

    public string DisplayName
    { get; set; }
    public string ID
    { get; internal set; }
    public Type WeaponType
    { get; internal set; }
    public bool Selectable
    { get; internal set; }

    /// <summary>
    /// Instantiates a new weapon registration attribute
    /// </summary>
    /// <param name="id">The unique id attached to the weapon by the user, eg "pistol.cal50"</param>
    /// <param name="selectable">Whether or not this weapon is directly selectable by the user</param>
    public WeaponRegistration(string id, bool selectable = true)
    {
        ID = id;
        Selectable = selectable;
    }

    /// <summary>
    /// Runs when Unity loads, so the scan usually starts before the first lookup.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void loadWeaponTypes()
    {
        run_init_thread();
    }

    private static void run_init_thread()
    {
        hasStartedInit = true;

        // this is "asynch" because reflection gets slow as fuck in the unity build
        System.Threading.Thread initThread = new System.Threading.Thread(() => 
        {
            // init all crap
            Assembly assembly = typeof(WeaponRegistration).Assembly;

            foreach (Type t in assembly.GetExportedTypes())
            {
                foreach (object attr in t.GetCustomAttributes(false))
                {
                    if (attr is WeaponRegistration)
                    {
                        WeaponRegistration reg = (attr as WeaponRegistration);

                        // Records which type carries the attribute, since the constructor only
                        // receives the id and flag.
                        reg.WeaponType = t;

                        WeaponTypes[reg.ID] = reg;
                        TypeToRegistry[t] = reg;
                    }
                }
            }

            // Set last so waiting readers see both dictionaries complete.
            hasFinishedInit = true;
        });
        initThread.Start();
    }

    private static void wait_for_init()
    {
        if(!hasStartedInit)
        {
            run_init_thread();
        }
        // Spins on the calling thread until the scan finishes.
        while(!hasFinishedInit)
        {

        }
    }

    public static int NumSelectableWeapons {
        get
        {
            return SelectableWeapons.Count;
        }
    }

    private static List<WeaponRegistration> SelectableWeapons
    {
        get
        {
            // Built on first use: registrations are filtered to Selectable and sorted by ID with
            // string.CompareTo, so indices do not depend on reflection order; each ID is logged.
            if(_selectableWeapons == null)
            {
                wait_for_init();

                _selectableWeapons = new List<WeaponRegistration>();

                foreach (WeaponRegistration reg in TypeToRegistry.Values)
                {
                    if (reg.Selectable)
                        _selectableWeapons.Add(reg);
                }

                _selectableWeapons.Sort((a, b) => a.ID.CompareTo(b.ID));
                foreach (WeaponRegistration reg in _selectableWeapons)
                {
                    Debug.Log(reg.ID);
                }
            }
            return _selectableWeapons;
        }
    }

    public static int IndexOfWeaponID(string id)
    {
        // Returns -1 when no selectable weapon has that id.
        return SelectableWeapons.FindIndex((a) => a.ID == id);
    }

    /// <summary>
    /// Wraps any index into range: with 4 selectable weapons, -1 becomes 3 and 5 becomes 1.
    /// </summary>
    public static WeaponRegistration GetSelectableRegistration(int id)
    {
        while (id < 0) id += SelectableWeapons.Count;
        return SelectableWeapons[id % SelectableWeapons.Count];
    }

    public static WeaponRegistration GetRegistration(string id)
    {
        wait_for_init();

        // Returns null for an unknown id instead of throwing.
        return WeaponTypes.ContainsKey(id) ? WeaponTypes[id] : null;
    }

    public static WeaponRegistration GetRegistration(Type id)
    {
        wait_for_init();

        return TypeToRegistry.ContainsKey(id) ? TypeToRegistry[id] : null;
    }

    /// <summary>
    /// An iterator that yields every registration, including non-selectable ones; the wait runs on
    /// the first MoveNext, not at the call.
    /// </summary>
    public static IEnumerable<WeaponRegistration> GetAll()
    {
        wait_for_init();

        foreach (KeyValuePair<Type, WeaponRegistration> pair in TypeToRegistry)
            yield return pair.Value;
    }
}
