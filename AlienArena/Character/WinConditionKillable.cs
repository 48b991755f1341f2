/*
 * Ends the match when this character dies. The dying owner's client freezes its body, flashes the
 * screen, turns off the vignette and destroys its local weapons, and every client ragdolls the
 * body and plays death audio. On the authoritative side, Die picks shared start and end times,
 * runs Win or Lose locally and sends the opposite RPC, so both sides set the victory flags on
 * PodVictoryText and PostGame and spawn a GameEndTransition with the same times.
 */
using Networking;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.PostProcessing;
using VRTK;
using Random = UnityEngine.Random;

public class WinConditionKillable : Killable
{
	public WinConditionKillable()
	{
		
	}

	[ObjectRPC("_Win")]
	private void Win(float startTime, float endTime)
	{
		// Random.Range with int arguments excludes the maximum, so the suffix is 1, 2 or 3.
		SoundManager.PlayOnce("Sounds/VO/Announcer/Death_Victory" + Random.Range(1, 4));
		PodVictoryText.ExitingGame = true;
		PodVictoryText.DidWin = true;
		PostGame.DidWin = true;
		Transition(startTime, endTime);
	}

	[ObjectRPC("_Lose")]
	private void Lose(float startTime, float endTime)
	{
		SoundManager.PlayOnce("Sounds/VO/Announcer/Death_Defeated" + Random.Range(1, 4));
		PodVictoryText.ExitingGame = true;
		PodVictoryText.DidWin = false;
		PostGame.DidWin = false;
		Transition(startTime, endTime);
	}

	private void Transition(float start, float end)
	{
		Debug.Log("Running transition: c:" + NetworkTime.timeSinceLevelLoad + ", s:" + start + ", e:" + end);
		var transition = new GameObject("endgameTransition");
		var gameEndTransition = transition.AddComponent<GameEndTransition>();
		gameEndTransition.BeginTransition(start, end);
	}
	
	public override void Die()
	{
		if (NetID.Owned)
		{
			VRTK_BodyPhysics.bodyRigidbody.isKinematic = true;
			VRTK_BodyPhysics.bodyRigidbody.constraints = RigidbodyConstraints.FreezeAll;
			VR_UI_Overlay.Flash(Color.white, 1);
			var post = (HealthIndicator.Instance) ? HealthIndicator.Instance.PostProc : null;

			if (post)
			{
				var profile = post.profile;
				profile.vignette.enabled = false;
				post.profile = profile;
			}

			foreach (WeaponController weapon in WeaponController.LocalWeapons)
			{
				if (weapon != null)
				{
					weapon.DestroyController();
				}
			}

			WeaponController.LocalWeapons.Clear();
		}

		AudioClip endDrum = SoundManager.LoadSound("Sounds/Music/EndDrums");
		SoundManager.PlayOnce(endDrum);

		RagdollTrigger rag = GetComponent<RagdollTrigger>();
		if (rag)
		{
			rag.EnableRagdoll();

			rag.Ragdoll.Renderer.gameObject.SetLayerRecursive(LayerMask.NameToLayer("Default"));

			if (NetID.Owned)
			{
				var playerHead = VRTK_DeviceFinder.HeadsetTransform();
				var playArea = FindObjectOfType<VRTK_CollisionTracker>();
				// Turns the play area by the rotation that takes the headset's forward onto the
				// ragdoll's velocity, so the owner's view swings toward where the body is flung.
				var momentum = Quaternion.FromToRotation(playerHead.forward, rag.currentVelocity);
				playArea.transform.rotation *= momentum;
			}

			var mixer = SoundManager.GetMixerGroup(NetID.Owned
				? "Master/Characters/LocalPlayerSounds"
				: "Master/Characters/EnemySounds");
			SoundManager.PlaySpatialSound(rag.Ragdoll.Renderer.rootBone.position,
										  "Sounds/Character/Death/Death_" + Random.Range(1, 11),
										  rag.Ragdoll.Renderer.rootBone,
										  mixer,
										  volume: 0.8f);


		}

		if (NetworkManager.IsAuthoritative)
		{
			const float delay = 3.0f;
			const int duration = 5;
			// Both times are on the network clock: dying at 100 gives start 103 and end 108.
			float start = NetworkTime.timeSinceLevelLoad + delay;
			float end = start + duration;
			// When this character is owned here, this side runs Lose and sends _Win; otherwise it
			// runs Win and sends _Lose.
			if (NetID.Owned)
			{
				Lose(start, end);
				SendRPC("_Win", start, end);
			}
			else
			{
				Win(start, end);
				SendRPC("_Lose", start, end);
			}
		}
	}
}
