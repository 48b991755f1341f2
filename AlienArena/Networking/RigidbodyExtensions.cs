/*
 * Extension methods that apply forces to a Rigidbody across the network. Each public method
 * returns on a null body. If the body has a NetworkId this machine does not own, it broadcasts a
 * named static RPC with the id, the arguments and the ForceMode packed as a byte; otherwise it
 * applies the force here. Each RPC handler resolves the id and calls the same extension method, so
 * the ownership check runs again on the receiving machine. Bodies with CharacterStats are
 * redirected to VRTK's body physics rigidbody.
 */
using UnityEngine;

using Networking;

namespace Networking
{
	/// <summary>

	/// transfor extension methods to network certain 

	/// </summary>

	public static class RigidbodyExtensions 
    {
		/// <summary>
		/// Each name must match the StaticRPC attribute on its handler below, and the names must
		/// differ so the right handler is dispatched.
		/// </summary>
		private const string addForceAtPosRPCName = "___rigidbodyNetworkedAddForceAtPositionRPC";
		private const string addForceRPCName = "___rigidbodyNetworkedAddForceRPC";
		private const string addRelForceRPCName = "___rigidbodyNetworkedAddRelForceRPC";
		private const string addExplForceRPCName = "___rigidbodyNetworkedAddExplForceRPC";

		/// <summary>

		/// networked version of rb.addForceAtPos

		/// </summary>

		public static void NetworkedAddForceAtPosition(this Rigidbody rig, Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
			// Unity's overloaded null check, so a destroyed Rigidbody also returns here.
			if (!rig)
				return;

			NetworkId rigId = rig.GetComponent<NetworkId>();

			// Bodies without a NetworkId, or owned here, are simulated locally; only networked
			// bodies owned elsewhere forward the force.
			if (rigId && !rigId.Owned)
            {
				NetworkManager.Instance.BroadcastStaticRPC(addForceAtPosRPCName, rigId.ID, force, position, (byte)mode);

            }
			else
            {
				// A player body is identified by CharacterStats, and its force goes to the VRTK
				// body rigidbody rather than this one.
				CharacterStats cStats = rig.GetComponent<CharacterStats>();

				if (cStats)
                {
                    VRTK.VRTK_BodyPhysics.bodyRigidbody.AddForceAtPosition(force, position, mode);
                }
				else
					rig.AddForceAtPosition(force, position, mode);

            }

		}
		
		/// <summary>

		/// networked version of rb.addForce

		/// </summary>

		public static void NetworkedAddForce(this Rigidbody rig, Vector3 force, ForceMode mode = ForceMode.Force)
        {
			if (!rig)
				return;

			NetworkId rigId = rig.GetComponent<NetworkId>();

			// Sends the id, force and mode byte; receiveRigAddForce casts the byte back to
			// ForceMode.
			if (rigId && !rigId.Owned)
            {
				NetworkManager.Instance.BroadcastStaticRPC(addForceRPCName, rigId.ID, force, (byte)mode);
            }
			else
            {
				CharacterStats cStats = rig.GetComponent<CharacterStats>();

				if (cStats)
                {
                    VRTK.VRTK_BodyPhysics.bodyRigidbody.AddForce(force, mode);
                }
				else
					rig.AddForce(force, mode);
            }
        }

		/// <summary>

		/// networked version of rb.addExplosionForce

		/// </summary>

		public static void NetworkedAddExplosionForce(this Rigidbody rig, float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
		{
			if (!rig)
				return;

			NetworkId rigId = rig.GetComponent<NetworkId>();

			// All five explosion arguments go out in the order receiveRigidbodyExplosiveRPC
			// declares its parameters.
			if (rigId && !rigId.Owned)
			{
				NetworkManager.Instance.BroadcastStaticRPC(addExplForceRPCName, rigId.ID, explosionForce, explosionPosition, explosionRadius, upwardsModifier, (byte)mode);

			}
			else
			{
				CharacterStats cStats = rig.GetComponent<CharacterStats>();

				if (cStats)
                {
                    VRTK.VRTK_BodyPhysics.bodyRigidbody.AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, mode);
                }
				else
					rig.AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, mode);


			}
		}

		/// <summary>

		/// networked versio of rb.addRelativeForce

		/// </summary>

		public static void NetworkedAddRelativeForce(this Rigidbody rig, Vector3 force, ForceMode mode = ForceMode.Force)
		{
			if (!rig)
				return;

			NetworkId rigId = rig.GetComponent<NetworkId>();

			// The force stays in local axes, and the receiver applies it against its own copy of
			// the body's rotation.
			if (rigId && !rigId.Owned)
			{
				NetworkManager.Instance.BroadcastStaticRPC(addRelForceRPCName, rigId.ID, force, (byte)mode);
			}
			else
			{
				CharacterStats cStats = rig.GetComponent<CharacterStats>();

				if (cStats)
                {
                    VRTK.VRTK_BodyPhysics.bodyRigidbody.AddRelativeForce(force, mode);
                }
				else
					rig.AddRelativeForce(force, mode);
			}
		}

		//// RPCs ////

		[StaticRPC(addForceRPCName)]
        private static void receiveRigAddForce(NetIdType idVal, Vector3 force, byte modeByte)
        {
			// Parameter order must match the broadcast in NetworkedAddForce: id, force, mode byte.
			ForceMode mode = (ForceMode)modeByte;

			NetworkId id = NetworkId.GetObjectByID(idVal);

			// An id with no live object logs and drops the force.
			if(!id)
            {
				Debug.LogError("Received force for invalid id " + idVal);
				return;
            }

			Rigidbody rig = id.GetComponent<Rigidbody>();

			// A missing Rigidbody is logged but the call goes on; the extension's null check then
			// returns without applying anything.
			if (!rig)
				Debug.LogError("Received force for id " + id + " with no rigidbody!");

			NetworkedAddForce(rig, force, mode);
        }

		[StaticRPC(addRelForceRPCName)]
		private static void receiveRigAddRelForce(NetIdType idVal, Vector3 force, byte modeByte)
		{
			// Ends in NetworkedAddRelativeForce, which repeats the ownership check on this
			// machine.
			ForceMode mode = (ForceMode)modeByte;

			NetworkId id = NetworkId.GetObjectByID(idVal);

			if (!id)
			{
				Debug.LogError("Received force for invalid id " + idVal);
				return;
			}

			Rigidbody rig = id.GetComponent<Rigidbody>();

			if (!rig)
				Debug.LogError("Received force for id " + id + " with no rigidbody!");

			NetworkedAddRelativeForce(rig, force, mode);
		}

		[StaticRPC(addExplForceRPCName)]
		private static void receiveRigidbodyExplosiveRPC(NetIdType idVal, float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, byte modeByte)
		{
			// Arguments arrive in the order NetworkedAddExplosionForce sent them.
			ForceMode mode = (ForceMode)modeByte;

			NetworkId id = NetworkId.GetObjectByID(idVal);

			if (!id)
			{
				Debug.LogError("Received force for invalid id " + idVal);
				return;
			}

			Rigidbody rig = id.GetComponent<Rigidbody>();

			if (!rig)
				Debug.LogError("Received force for id " + id + " with no rigidbody!");

			NetworkedAddExplosionForce(rig, explosionForce, explosionPosition, explosionRadius, upwardsModifier, mode);
		}

		[StaticRPC(addForceAtPosRPCName)]
		private static void receiveRigidobyForceRPC(NetIdType idVal, Vector3 force, Vector3 pos, byte modeByte)
		{
			// Counterpart of NetworkedAddForceAtPosition; the world-space position passes through
			// unchanged.
			ForceMode mode = (ForceMode)modeByte;

			NetworkId id = NetworkId.GetObjectByID(idVal);

			if (!id)
			{
				Debug.LogError("Received force for invalid id " + idVal);
				return;
			}

			Rigidbody rig = id.GetComponent<Rigidbody>();

			if (!rig)
				Debug.LogError("Received force for id " + id + " with no rigidbody!");

			NetworkedAddForceAtPosition(rig, force, pos, mode);
		}
	}

}
