/*
 * Steps Unity physics by hand at a fixed timestep, keeping a tick counter aligned with
 * NetworkTime. Automatic simulation is off while the component is enabled, and each Update runs as
 * many ticks as needed for sim time to catch up, raising PrePhysicsTick before and OnPhysicsTick
 * after each step, then PostPhysicsProcess once per frame. SetTime snaps the tick and sim time to
 * a tick boundary and is called by the time-sync component on level load and when remote time
 * arrives.
 */
using System;
using Networking;
using UnityEngine;

public class PhysicsController : MonoBehaviour
{
	private static PhysicsController _inst;
	public static PhysicsController Instance { get { if (!_inst) _inst = FindObjectOfType<PhysicsController>(); return _inst; } }

	public int Tick = 0;
	public float Timestep = 0;

	/// <summary>
	/// The sim time, synchronized from the network as it should be.
	/// </summary>
	[SerializeField]
	float _simTime;

	public bool Simulate = true;
	
	int _lastServerSyncTick = -1;

	public event Action PrePhysicsTick;
	public event Action OnPhysicsTick;
	public event Action PostPhysicsProcess;

	/// <summary>
	/// Floors to a whole tick: with Timestep 1/60, time 1.02 gives Tick 61 and _simTime about
	/// 1.0167.
	/// </summary>
	public void SetTime(float time)
	{
		Tick = TimeToTick(time);
		_lastServerSyncTick = Tick;
		_simTime = TickToTime(Tick);
	}

	public static float timeSinceLevelLoad
	{
		get { return Instance != null ? Instance.SimTime : NetworkTime.timeSinceLevelLoad; }
	}
	public static int ticksSinceLevelLoad
	{
		get { return Instance != null ? Instance.Tick : -1; }
	}
	public static bool moreTicksThisFrame
	{
		get { return Instance != null ? Instance.InstanceMoreTicks : false; }
	}

	public bool InstanceMoreTicks
	{
		get { return _simTime < NetworkTime.timeSinceLevelLoad; }
	}
	public float SimTime
	{
		get
		{
			return TickToTime(Tick);
		}
	}

	public float TickToTime(int tick)
	{
		return tick * Timestep;
	}
	public int TimeToTick(float time)
	{
		return Mathf.FloorToInt(time / Timestep);
	}

	/// <summary>
	/// Fractional part of a tick: time 0.025 at 1/60 is 1.5 ticks, floored to 1, leaving 0.5.
	/// </summary>
	public float TimeToTickRemainder(float time)
	{
		return (time / Timestep) - TimeToTick(time);
	}

	void Start()
	{
		// An unset or zero Timestep defaults to 60 ticks per second.
		if (Timestep < float.Epsilon)
			Timestep = 1f / 60f;
	}

	void Update()
	{
		int _ticksThisFrame = 0;

		// Don't be lower than a millisecond
		Timestep = Mathf.Max(Timestep, 0.001f);

		if (Simulate)
		{
			// With no peer or as server, stepping always runs; a client steps only after time sync
			// has set PhysicsInit.
			if (NetworkManager.Instance.Peer == null || NetworkManager.Instance.IsServer || NetworkManager.Instance.PhysicsInit)
			{
				// Too far ahead of the network time? Reset it to what it should be.
				if ((_simTime - NetworkTime.timeSinceLevelLoad) > 1)
					SetTime(NetworkTime.timeSinceLevelLoad);

				float timestep = Timestep;

				while (InstanceMoreTicks)
				{
				
					if (PrePhysicsTick != null)
						PrePhysicsTick();
				
					_simTime += timestep;
					Physics.Simulate(timestep);
					_ticksThisFrame++;
					Tick++;

					if (OnPhysicsTick != null)
						OnPhysicsTick();

					// Stops runaway catch-up: at 1/60 this allows 900 ticks in one frame before
					// snapping to network time and leaving the loop.
					if (_ticksThisFrame > TimeToTick(15))
					{
						SetTime(NetworkTime.timeSinceLevelLoad);
						Debug.LogError("Physics sim ran for " + 15f + " seconds - check timestep, it might be way too high...", this);
						break;
					}
				}
			}

		}

		if (PostPhysicsProcess != null)
			PostPhysicsProcess();
	}

	void OnEnable()
	{
		// Physics.Simulate stepping needs automatic simulation off; disabling the component
		// restores it.
		Physics.autoSimulation = false;
	}
	void OnDisable()
	{
		Physics.autoSimulation = true;
	}
}
