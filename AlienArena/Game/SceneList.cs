/*
 * Holds scene paths and build indices for scene loading; MainMenuScene is a mutable static field,
 * unlike the constants.
 */
using UnityEngine;

public static class SceneList
{
    public const string PodScene = "Content/Scenes/Podv3";
    public const string ArenaScene = "Content/Scenes/ArenaScene";
    public static string MainMenuScene = "Content/Scenes/Podv3";
    public const string ShitUI = "Content/Scenes/Test/ShitUI";

    public const int LoadSceneID = 0;
    public const int PodID = 1;
    public const int ArenaID = 2;
    public const int ShitUIID = 3;
}
