/*
 * Holds the left- and right-hand weapon ID lists in static fields, so every caller reads and
 * changes the same two lists.
 */
using System.Collections.Generic;
using UnityEngine;

public class Loadout
{
    public static List<string> LeftWeaponIDs = new List<string>();
    public static List<string> RightWeaponIDs = new List<string>();

    public static void ClearWeapons()
    {
        LeftWeaponIDs.Clear();
        RightWeaponIDs.Clear();
    }

    /// <summary>
    /// Replaces the list's contents with "WEAP_GRAPPLE" always at index 0, so SetLeftWeapons("A",
    /// "B") yields [WEAP_GRAPPLE, A, B].
    /// </summary>
    public static void SetWeapons(List<string> target, params string[] args)
    {
        target.Clear();
        target.Add("WEAP_GRAPPLE");

        for (int i = 0; i < args.Length; i++)
        {
            target.Add(args[i]);
        }
    }

    public static void SetLeftWeapons(params string[] args)
    {
        SetWeapons(LeftWeaponIDs, args);
    }

    public static void SetRightWeapons(params string[] args)
    {
        SetWeapons(RightWeaponIDs, args);
    }
}
