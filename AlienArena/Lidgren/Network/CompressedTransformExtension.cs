using System;
using Networking;
using UnityEngine;

namespace Lidgren.Network
{
	/// <summary>
	/// Extension methods that pack vectors and quaternions into messages. Each Read method must
	/// consume fields in exactly the order and with exactly the ranges and bit counts its Write
	/// counterpart used.
	/// </summary>
	public static class CompressedTransformExtension
	{
		private enum QuatSmallThree : byte
		{
			X = 0,
			Y,
			Z,
			W
		}

		/// <summary>
		/// This is 1/sqrt(2). In a unit quaternion, every component except the largest lies within
		/// this range, because two components above it would have squares summing to more than 1.
		/// </summary>
		private const float quatMin = -0.7071068f;
		private const float quatMax = + 0.7071068f;
		/// <summary>
		/// Over a span of 1.414, 10 bits give steps of about 1.414 / 1023 ≈ 0.0014.
		/// </summary>
		private const int quatNumBits = 10;
		
		/// <summary>
		/// Written in x, y, z order. The reader must pass the same minRange, maxRange and numBits.
		/// </summary>
		public static void WriteCompressedVector(this NetOutgoingMessage msg, Vector3 vec, float minRange, float maxRange, int numBits)
		{
			msg.WriteRangedSingle(vec.x, minRange, maxRange, numBits);
			msg.WriteRangedSingle(vec.y, minRange, maxRange, numBits);
			msg.WriteRangedSingle(vec.z, minRange, maxRange, numBits);
		}

		public static Vector3 ReadCompressedVector(this NetIncomingMessage msg, float minRange, float maxRange, int numBits)
		{
			Vector3 vec = new Vector3();
			vec.x = msg.ReadRangedSingle(minRange, maxRange, numBits);
			vec.y = msg.ReadRangedSingle(minRange, maxRange, numBits);
			vec.z = msg.ReadRangedSingle(minRange, maxRange, numBits);
			return vec;
		}

		private static void WriteQuatFloat(this NetOutgoingMessage msg, float value)
		{
			msg.WriteRangedSingle(value, quatMin, quatMax, quatNumBits);
		}
		private static float ReadQuatFloat(this NetIncomingMessage msg)
		{
			return msg.ReadRangedSingle(quatMin, quatMax, quatNumBits);
		}

		public static void WriteCompressedQuaternion(this NetOutgoingMessage msg, Quaternion quaternion)
		{
			//we want to transmit the three values with the lowest magnitude, and discard/reconstruct the value with the greatest magnitude.
			//that way we only need to store 10 bits (with remaining range) out of the 32
			//keep track of which item in the quat we're storing
			QuatSmallThree index = 0;
			//find what the largest value is
			float current = Math.Abs(quaternion.x);
			// The strict < keeps the earlier component on ties, so equal magnitudes choose the
			// lowest index.
			float storey = 0;
			if (current < (storey = Math.Abs(quaternion.y)))
			{
				index = QuatSmallThree.Y;
				current = storey;
			}
			if (current < (storey = Math.Abs(quaternion.z)))
			{
				index = QuatSmallThree.Z;
				current = storey;
			}
			if (current < (storey = Math.Abs(quaternion.w)))
			{
				index = QuatSmallThree.W;
				current = storey;
			}

			//write which index we're storing
			msg.Write((byte)index);

			//write the other three out in the range -0.71f to 0.71f
			switch (index)
			{
				// q and -q describe the same rotation, so negating the other three is harmless.
				// The reader rebuilds the dropped component with Sqrt, which is never negative.
				// Mathf.Sign(0) is 1, so a zero component counts as positive.
				case QuatSmallThree.X:
				{
					//ensure the axis that we're ignoring is going to be a positive value
					if (Mathf.Sign(quaternion.x) < 0)
					{
						// The order y, z, w here must match the order ReadCompressedQuaternion
						// reads for index X.
						msg.WriteQuatFloat(-quaternion.y);
						msg.WriteQuatFloat(-quaternion.z);
						msg.WriteQuatFloat(-quaternion.w);
					}
					else
					{
						msg.WriteQuatFloat(quaternion.y);
						msg.WriteQuatFloat(quaternion.z);
						msg.WriteQuatFloat(quaternion.w);
					}
					break;
				}
				case QuatSmallThree.Y:
				{
					//ensure the axis that we're ignoring is going to be a positive value
					if (Mathf.Sign(quaternion.y) < 0)
					{
						msg.WriteQuatFloat(-quaternion.x);
						msg.WriteQuatFloat(-quaternion.z);
						msg.WriteQuatFloat(-quaternion.w);
					}
					else
					{
						msg.WriteQuatFloat(quaternion.x);
						msg.WriteQuatFloat(quaternion.z);
						msg.WriteQuatFloat(quaternion.w);
					}
					break;
				}
				case QuatSmallThree.Z:
				{
					//ensure the axis that we're ignoring is going to be a positive value
					if (Mathf.Sign(quaternion.z) < 0)
					{
						msg.WriteQuatFloat(-quaternion.x);
						msg.WriteQuatFloat(-quaternion.y);
						msg.WriteQuatFloat(-quaternion.w);
					}
					else
					{
						msg.WriteQuatFloat(quaternion.x);
						msg.WriteQuatFloat(quaternion.y);
						msg.WriteQuatFloat(quaternion.w);
					}
					break;
				}
				case QuatSmallThree.W:
				{
					//ensure the axis that we're ignoring is going to be a positive value
					if (Mathf.Sign(quaternion.w) < 0)
					{
						msg.WriteQuatFloat(-quaternion.x);
						msg.WriteQuatFloat(-quaternion.y);
						msg.WriteQuatFloat(-quaternion.z);
					}
					else
					{
						msg.WriteQuatFloat(quaternion.x);
						msg.WriteQuatFloat(quaternion.y);
						msg.WriteQuatFloat(quaternion.z);
					}
					break;
				}
			}
		}

		public static Quaternion ReadCompressedQuaternion(this NetIncomingMessage msg)
		{
			Quaternion quat = new Quaternion();
			// Only 0 to 3 are valid. Any other byte throws.
			switch ((QuatSmallThree)msg.ReadByte())
			{
				case QuatSmallThree.X:
				{
					quat.y = msg.ReadQuatFloat();
					quat.z = msg.ReadQuatFloat();
					quat.w = msg.ReadQuatFloat();
					// This assumes the quaternion was unit length when written. The rebuilt value
					// is only as normalised as the three quantised components allow.
					quat.x = Mathf.Sqrt(1.0f - (quat.y * quat.y + quat.z * quat.z + quat.w * quat.w));
					break;
				}

				case QuatSmallThree.Y:
				{
					quat.x = msg.ReadQuatFloat();
					quat.z = msg.ReadQuatFloat();
					quat.w = msg.ReadQuatFloat();
					quat.y = Mathf.Sqrt(1.0f - (quat.x * quat.x + quat.z * quat.z + quat.w * quat.w));
					break;
				}

				case QuatSmallThree.Z:
				{
					quat.x = msg.ReadQuatFloat();
					quat.y = msg.ReadQuatFloat();
					quat.w = msg.ReadQuatFloat();
					quat.z = Mathf.Sqrt(1.0f - (quat.y * quat.y + quat.x * quat.x + quat.w * quat.w));
					break;
				}

				case QuatSmallThree.W:
				{
					quat.x = msg.ReadQuatFloat();
					quat.y = msg.ReadQuatFloat();
					quat.z = msg.ReadQuatFloat();
					quat.w = Mathf.Sqrt(1.0f - (quat.y * quat.y + quat.z * quat.z + quat.x * quat.x));
					break;
				}
				default:
					throw new InvalidOperationException("Attempted to read invalid compressed quaternion");
			}
			return quat;
		}
	}
}
