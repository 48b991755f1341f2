/*
 * Base class for scripted tutorial sequences run as coroutines on the TutorialSystem singleton.
 * Subclasses override TutorialImplementation. RunTutorial waits for it, marks the tutorial
 * completed and stops every helper coroutine started through this class's StartCoroutine. The
 * remaining members are polling queries for step conditions, each searching the scene on every
 * call: controller buttons, grabbed objects, grapple state, equipped weapons and player speed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR.InteractionSystem;
using Weapons;

public class BaseTutorial
{
	public bool IsCompleted { get; internal set; }

	private List<Coroutine> activeCoroutines = new List<Coroutine>();

	/// <summary>
	/// Yielding the nested enumerator makes Unity run the whole implementation before completion is
	/// set.
	/// </summary>
	public IEnumerator RunTutorial()
	{
		yield return TutorialImplementation();

		IsCompleted = true;

		// Only coroutines started through this class's StartCoroutine are tracked; null handles
		// are skipped.
		foreach(Coroutine c in activeCoroutines)
		{
			if(c != null) { TutorialSystem.Instance.StopCoroutine(c); }
		}

		activeCoroutines.Clear();
	}

	public virtual bool BlockWeaponSpawns()
	{
		return false;
	}

	protected virtual IEnumerator TutorialImplementation()
	{
		Debug.Log("Base tutorial was run");
		yield break;
	}

	public virtual bool ShouldStopOnLevelLoad(int level)
	{
		return false;
	}

	/// <summary>
	/// Checks the predicate once per frame until it returns true.
	/// </summary>
	protected IEnumerator WaitFor(System.Func<bool> f)
	{
		while(!f())
		{
			yield return null;
		}
	}

	public Coroutine StartCoroutine(IEnumerator en)
	{
		Coroutine c = TutorialSystem.Instance.StartCoroutine(en);
		activeCoroutines.Add(c);
		return c;
	}

	protected void TutorialSay(string text)
	{
		Debug.Log("[Tutorial] " + text, TutorialSystem.Instance);
	}


	protected Rigidbody playerRig
	{
		get
		{
			return VRTK.VRTK_BodyPhysics.bodyRigidbody;
		}
	}

	/// <summary>
	/// Counts active left and right controllers, so the result is 0, 1 or 2.
	/// </summary>
	protected int ConnectedHandCount
	{
		get
		{
			int ret = 0;
			GameObject leftHand = VRTK.VRTK_DeviceFinder.GetActualController(VRTK.VRTK_DeviceFinder.GetControllerLeftHand(false));
			GameObject rightHand = VRTK.VRTK_DeviceFinder.GetActualController(VRTK.VRTK_DeviceFinder.GetControllerRightHand(false));
			if(leftHand && leftHand.activeInHierarchy)
			{
				ret++;
			}
			if(rightHand && rightHand.activeInHierarchy)
			{
				ret++;
			}
			return ret;
		}
	}

	public Vector3 PlayerVelocity
	{
		get
		{
			return playerRig.velocity;
		}
	}

	/// <summary>
	/// Compares squared values to avoid a square root, for example speed 3 gives 9, and velocity
	/// (2, 2, 1) has squared length 9, so it returns true because the test is inclusive.
	/// </summary>
	public bool PlayerMovingFasterThan(float speed)
	{
		return PlayerVelocity.sqrMagnitude >= (speed * speed);
	}

	public bool IsAnyTriggerPressed
	{
		get
		{
			VRTK.VRTK_ControllerEvents[] events = Object.FindObjectsOfType<VRTK.VRTK_ControllerEvents>();
			foreach(VRTK.VRTK_ControllerEvents e in events)
			{
				if(e.IsButtonPressed(VRTK.VRTK_ControllerEvents.ButtonAlias.TriggerPress))
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool IsAnyHairTriggerHeld
	{
		get
		{
			VRTK.VRTK_ControllerEvents[] events = Object.FindObjectsOfType<VRTK.VRTK_ControllerEvents>();
			foreach(VRTK.VRTK_ControllerEvents e in events)
			{
				if(e.IsButtonPressed(VRTK.VRTK_ControllerEvents.ButtonAlias.TriggerHairline))
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool IsAnyMenuButtonHeld
	{
		get
		{
			VRTK.VRTK_ControllerEvents[] events = Object.FindObjectsOfType<VRTK.VRTK_ControllerEvents>();
			foreach(VRTK.VRTK_ControllerEvents e in events)
			{
				if(e.IsButtonPressed(VRTK.VRTK_ControllerEvents.ButtonAlias.ButtonTwoPress))
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool IsAnyTriggerClicked
	{
		get
		{
			VRTK.VRTK_ControllerEvents[] events = Object.FindObjectsOfType<VRTK.VRTK_ControllerEvents>();
			foreach(VRTK.VRTK_ControllerEvents e in events)
			{
				if(e.IsButtonPressed(VRTK.VRTK_ControllerEvents.ButtonAlias.TriggerClick))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// True when a grapple owned by this client shows an enabled aiming line with at least one
	/// point.
	/// </summary>
	public bool IsAnyGrapplePreviewing
	{
		get
		{
			GrappleRenderer[] grappleRenderers = Object.FindObjectsOfType<GrappleRenderer>();
			foreach(GrappleRenderer gr in grappleRenderers)
			{
				if(gr.NetID.Owned && gr.Pointer && gr.Pointer.enabled && gr.Pointer.positionCount > 0)
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Counts grab components holding an object on the Asteroid layer and returns as soon as a
	/// second one is found.
	/// </summary>
	public bool AreBothHandsGrabbing
	{
		get
		{
			int grabbedobjs = 0;
			VRTK.VRTK_InteractGrab[] grabs = Object.FindObjectsOfType<VRTK.VRTK_InteractGrab>();
			foreach(VRTK.VRTK_InteractGrab grab in grabs)
			{
				GameObject grabbed = grab.GetGrabbedObject();
				if(!grabbed) { continue; }
				if(grabbed.layer == LayerMask.NameToLayer("Asteroid"))
				{
					grabbedobjs++;
				}
				if (grabbedobjs > 1)
				{
					return true;
				}
			}

			return grabbedobjs > 1;
		}
	}

	public bool IsAnyHandGrabbing
	{
		get
		{
			VRTK.VRTK_InteractGrab[] grabs = Object.FindObjectsOfType<VRTK.VRTK_InteractGrab>();
			foreach(VRTK.VRTK_InteractGrab grab in grabs)
			{
				GameObject grabbed = grab.GetGrabbedObject();
				if(!grabbed) { continue; }
				if(grabbed.layer == LayerMask.NameToLayer("Asteroid"))
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool IsAnyGrappleTethered
	{
		get
		{
			GrappleRenderer[] grappleRenderers = Object.FindObjectsOfType<GrappleRenderer>();
			foreach(GrappleRenderer gr in grappleRenderers)
			{
				if(gr.NetID.Owned && gr.RenderGrapple && gr.Renderer && gr.Renderer.PositionCount > 0)
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Finds the play area by hierarchy path; false when it or its VelocityInverter is absent.
	/// </summary>
	public bool PlayerInArena
	{
		get
		{
			var arena = GameObject.Find("[VRTK_Scripts]/PlayArea");
			VelocityInverter invert;
			if(arena && (invert = arena.GetComponent<VelocityInverter>()))
			{
				return invert.IsEnabled;
			}
			return false;
		}
	}

	public bool IsAGrappleEquipped
	{
		get
		{
			return GetEquippedWeapons().Find(a => a.WeaponId == "WEAP_GRAPPLE") != null;
		}
	}

	/// <summary>
	/// Distance between the first two line points of each owned, visible grapple; Mathf.Infinity
	/// when none qualify.
	/// </summary>
	public float ShortestDistanceToGrappleTarget
	{
		get
		{
			float sd = Mathf.Infinity;
			GrappleRenderer[] grappleRenderers = Object.FindObjectsOfType<GrappleRenderer>();
			foreach(GrappleRenderer gr in grappleRenderers)
			{
				if(gr.NetID.Owned && gr.RenderGrapple && gr.Renderer && gr.Renderer.PositionCount > 0)
				{
					sd = Mathf.Min(sd, Vector3.Distance(gr.Renderer.GetPosition(0), gr.Renderer.GetPosition(1)));
				}
			}
			return sd;
		}
	}

	public bool IsEitherTouchpadPressed
	{
		get
		{
			VRTK.VRTK_ControllerEvents[] events = Object.FindObjectsOfType<VRTK.VRTK_ControllerEvents>();
			foreach(VRTK.VRTK_ControllerEvents e in events)
			{
				if(e.IsButtonPressed(VRTK.VRTK_ControllerEvents.ButtonAlias.TouchpadPress))
				{
					return true;
				}
			}
			return false;
		}
	}

	public List<BaseWeapon> GetEquippedWeapons()
	{
		List<BaseWeapon> retlist = new List<BaseWeapon>();

		List<WeaponController> controllers = WeaponController.LocalWeapons;
		foreach(WeaponController wc in controllers)
		{
			BaseWeapon wepn = wc.ActiveWeapon;
			if(wepn != null)
			{
				retlist.Add(wepn);
			}
		}

		return retlist;
	}

	/// <summary>
	/// Waits one frame, then always reports false through the callback.
	/// </summary>
	protected IEnumerator UIYesNoPrompt(System.Action<bool> result)
	{
		yield return null;
		result(false);
	}
}
