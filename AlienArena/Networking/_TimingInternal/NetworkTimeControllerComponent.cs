using UnityEngine;
using Networking;
using Lidgren.Network;

namespace Networking._TimingInternal
{
	public class NetworkTimeControllerComponent : SingletonBehaviour<NetworkTimeControllerComponent>
	{
		/// <summary>Since level load on the host</summary>
		public static double _levelLoadTime;

		/// <summary>
		/// When playing as a client, the remote host's level load time. <see cref="_levelLoadTime"/>.
		/// <para>This is synchronized when joining the level</para>
		/// </summary>
		public static double _remoteLevelLoadTime;

		/// <summary>
		/// Snaps physics to network time first, then sets PhysicsInit so PhysicsController begins
		/// stepping on this client.
		/// </summary>
		public static void SetupRemote(double rawRemoteLevelLoadTime, NetConnection conn)
		{
			_remoteLevelLoadTime = rawRemoteLevelLoadTime;

			if (PhysicsController.Instance)
				PhysicsController.Instance.SetTime(NetworkTime.timeSinceLevelLoad);

			NetworkManager.Instance.PhysicsInit = true;
		}

		void Update()
		{
			// One timestamp per frame, shared by everything reading _frameStartTime this frame.
			_frameStartTime = NetTime.Now;
		}

		public static double _frameStartTime = 0;

		public static void SetupLocal(int level)
		{
			_levelLoadTime = NetTime.Now;

			if (PhysicsController.Instance)
			{
				// The host starts at tick 0. An unsynced client waits for SetupRemote.
				if (NetworkManager.Instance.IsServer)
					// Host mode - sync by default
					PhysicsController.Instance.SetTime(0f);
				else if (NetworkManager.Instance.IsClient)
				{
					// Client - if the physics system hasn't synchronized yet, send it back in time.
					if (!NetworkManager.Instance.PhysicsInit)
						PhysicsController.Instance.SetTime(float.PositiveInfinity);
				}
			}

			if (NetworkManager.Instance.IsServer)
			{
				// The value is written as a double and broadcast reliably and in order, so every
				// client gets the host's load time.
				var _msg = NetworkManager.Instance.CreateMessage(NetworkPacketType.SynchronizeTime);
				_msg.Write(_levelLoadTime);
				NetworkManager.Instance.Broadcast(_msg, NetDeliveryMethod.ReliableOrdered);
			}
		}

		/// <summary>
		/// Unity calls this after each scene load, so timing resets per level.
		/// </summary>
		void OnLevelWasLoaded(int level)
		{
			SetupLocal(level);
		}
	}
}
