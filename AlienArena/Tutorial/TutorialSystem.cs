/*
 * Holds at most one active tutorial and its coroutine in static fields, running it on the
 * singleton instance. A new tutorial starts only when none is running or the last one completed.
 * KillTutorial clears the tutorial and stops every coroutine on the instance, tutorial helpers
 * included. After a level load the active tutorial decides whether it is killed.
 */
using UnityEngine;

public class TutorialSystem : SpawningDontDestroySingletonBehaviour<TutorialSystem>
{
	private static BaseTutorial activeTutorial;
	private static Coroutine activeTutorialCoroutine;

	public static bool IsTutorialRunning
	{
		get
		{
			// False after KillTutorial as well, since that nulls the tutorial.
			return activeTutorial != null && activeTutorialCoroutine != null && !activeTutorial.IsCompleted;
		}
	}

	public static bool BlockWeaponSpawns
	{
		get
		{
			if(activeTutorial == null) { return false; }
			if(activeTutorial.IsCompleted) { return false; }
			return activeTutorial.BlockWeaponSpawns();
		}
	}

	/// <summary>
	/// A completed tutorial can be replaced; an unfinished one blocks the start and logs an error.
	/// </summary>
	public static void RunTutorial<T>() where T : BaseTutorial, new()
	{
		if(activeTutorial != null && !activeTutorial.IsCompleted)
		{
			Debug.LogError("Error: Attempted to start a tutorial while another was already running");
			return;
		}

		activeTutorial = new T();
		activeTutorialCoroutine = Instance.StartCoroutine(activeTutorial.RunTutorial());
	}

	public static void KillTutorial()
	{
		if(activeTutorial != null)
		{
			activeTutorial = null;
		}

		Instance.StopAllCoroutines();
	}

	void OnLevelWasLoaded(int level)
	{
		if(activeTutorial != null && !activeTutorial.IsCompleted && activeTutorial.ShouldStopOnLevelLoad(level))
		{
			KillTutorial();
		}
	}
}
