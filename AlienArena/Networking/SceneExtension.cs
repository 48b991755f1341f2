/*
 * Writes and reads the active scene's build index as one byte in a network message.
 */
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.Events;
using Lidgren.Network;

namespace Networking
{
  public static class SceneExtension
  {
    public static void WriteCurrentSceneIndex(this NetOutgoingMessage msg)
    {
      msg.Write((byte)(SceneManager.GetActiveScene().buildIndex));
    }

    public static byte ReadSceneIndex(this NetIncomingMessage msg)
    {
      return msg.ReadByte();
    }

    public static bool IsCurrentScene(this NetIncomingMessage msg)
    {
      // Reads and consumes the byte, then compares it with the active scene's index.
      return (byte)(SceneManager.GetActiveScene().buildIndex) == msg.ReadByte();
    }
  }
}
