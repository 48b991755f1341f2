using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lidgren.Network;
using UnityEngine;
using Xunit;

namespace AlienArena.Tests
{
	/// <summary>Serializer.NetworkSerializer (003 Core/Serializer): the object graph serializer that SyncVars and RPC arguments ride on.</summary>
	public class SerializerNetworkTests
	{
		// The shape of NetworkedComponent.NetComponentSerializerState.DataEntry (NetworkedComponent.cs:39-44), private and nested like it.
		private struct DataEntry { public object Data; public bool Dirty; }

		// Look-alikes of the RPC payloads that are private to GrenadeThrower and Sniper/Shotgun.
		private struct CreateProjectileArgs { public Vector3 position; public Weapons.WeaponShootArgs weaponArgs; public Vector3 velocity; }
		private struct DrawLineArgs { public Vector3 endPos; public int endID; public bool isLocalized; }

		public enum Kind { A, B = 7 }
		public class Base { public int B1; }
		public class Derived : Base { public string D1; }
		public class Node
		{
			public int Id; public string Name; public Node Next; public List<Node> Children; public int[] Arr;
			public Dictionary<string, int> Map; public Kind K; public int? Maybe; public double Dbl; public long L; public byte By;
			public char Ch; public decimal Dec; public IPEndPoint End; public Base Poly; public object Boxed; public object[] Mixed;
			public readonly int ReadOnly = 5;
		}

		internal static Node MakeGraph()
		{
			var n = new Node { Id = 1, Name = "root", Arr = new[] { 1, 2, 3 }, Map = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, K = Kind.B,
				Maybe = 9, Dbl = 1.25, L = 1L << 40, By = 200, Ch = 'x', Dec = 12.345m, End = new IPEndPoint(IPAddress.Loopback, 32378),
				Poly = new Derived { B1 = 3, D1 = "d" }, Boxed = 42 };
			var child = new Node { Id = 2, Name = null, Next = n };
			n.Next = child;
			n.Children = new List<Node> { child, n, null };
			n.Mixed = new object[] { 1, "s", 2.5, null, new Vector3(1, 2, 3), child };
			return n;
		}

		internal static void AssertGraph(Node n)
		{
			Assert.Equal(1, n.Id); Assert.Equal("root", n.Name); Assert.Equal(new[] { 1, 2, 3 }, n.Arr);
			Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, n.Map);
			Assert.Equal(Kind.B, n.K); Assert.Equal(9, n.Maybe); Assert.Equal(1.25, n.Dbl); Assert.Equal(1L << 40, n.L); Assert.Equal(200, n.By);
			Assert.Equal('x', n.Ch); Assert.Equal(12.345m, n.Dec); Assert.Equal(new IPEndPoint(IPAddress.Loopback, 32378), n.End);
			var d = Assert.IsType<Derived>(n.Poly); Assert.Equal(3, d.B1); Assert.Equal("d", d.D1);
			Assert.Equal(42, Assert.IsType<int>(n.Boxed));
			Assert.Null(n.Next.Name); Assert.Same(n, n.Next.Next);
			Assert.Same(n.Next, n.Children[0]); Assert.Same(n, n.Children[1]); Assert.Null(n.Children[2]);
			Assert.Equal(new object[] { 1, "s", 2.5, null, new Vector3(1, 2, 3) }, n.Mixed[..5]);
			Assert.Same(n.Next, n.Mixed[5]);
		}

		[Fact]
		public void GraphRoundTripsThroughStreamAndBytes()
		{
			using (var ms = new MemoryStream())
			{
				Serializer.NetworkSerializer.Serialize(MakeGraph(), ms);
				ms.Position = 0;
				AssertGraph((Node)Serializer.NetworkSerializer.Deserialize(ms));
			}
			AssertGraph((Node)Serializer.NetworkSerializer.Deserialize(Serializer.NetworkSerializer.Serialize(MakeGraph())));
		}

		[Fact]
		public void SyncVarDictionaryKeepsEachValuesTypeAndValue()
		{
			var data = new Dictionary<int, DataEntry>
			{
				{ 1, new DataEntry { Data = 2.5f, Dirty = true } }, { 2, new DataEntry { Data = "hi" } },
				{ 3, new DataEntry { Data = true, Dirty = true } }, { 4, new DataEntry { Data = new Vector3(1, 2, 3) } }, { 5, new DataEntry() },
			};
			var back = (Dictionary<int, DataEntry>)Serializer.NetworkSerializer.Deserialize(Serializer.NetworkSerializer.Serialize(data));
			Assert.Equal(2.5f, Assert.IsType<float>(back[1].Data));
			Assert.Equal("hi", Assert.IsType<string>(back[2].Data));
			Assert.True(Assert.IsType<bool>(back[3].Data));
			Assert.Equal(new Vector3(1, 2, 3), Assert.IsType<Vector3>(back[4].Data));
			Assert.Null(back[5].Data);
			Assert.Equal(new[] { true, false, true, false, false }, new[] { back[1].Dirty, back[2].Dirty, back[3].Dirty, back[4].Dirty, back[5].Dirty });
		}

		public static IEnumerable<object[]> Payloads()
		{
			yield return new object[] { new SoundManager.SoundCommand { worldspaceOrigin = new Vector3(1, 2, 3), path = "Sounds/shot", mixerName = null, spatialBlend = 1, volume = 0.5f, pitch = 1.1f, tick = 77 } };
			yield return new object[] { new CreateProjectileArgs { position = new Vector3(1, 1, 1), weaponArgs = new Weapons.WeaponShootArgs { Time = 3.5f, ShootPos = new Vector3(0, 1, 0), ShootDir = new Vector3(0, 0, 1) }, velocity = new Vector3(4, 5, 6) } };
			yield return new object[] { new DrawLineArgs { endPos = new Vector3(9, 8, 7), endID = 12, isLocalized = true } };
			yield return new object[] { new List<string> { "Shotgun", null, "Sniper" } };
			yield return new object[] { null };
		}

		[Theory]
		[MemberData(nameof(Payloads))]
		public void CloneGivesBackEachRpcPayload(object payload)
		{
			Assert.Equal(payload, Serializer.NetworkSerializer.Clone(payload));
		}

		// Sends the message to itself through a loopback peer of the Lidgren replacement and gives back what arrives.
		static NetIncomingMessage Loop(Action<NetOutgoingMessage> write)
		{
			var config = new NetPeerConfiguration("SerializerTests");
			config.EnableMessageType(NetIncomingMessageType.UnconnectedData);
			var peer = new NetPeer(config);
			peer.Start();
			try
			{
				var msg = peer.CreateMessage();
				write(msg);
				peer.SendUnconnectedMessage(msg, new IPEndPoint(IPAddress.Loopback, peer.Port));
				NetIncomingMessage inc = null;
				Assert.True(SpinWait.SpinUntil(() => (inc = peer.ReadMessage()) != null && inc.MessageType == NetIncomingMessageType.UnconnectedData, 10000));
				return inc;
			}
			finally { peer.Shutdown("done"); }
		}

		[Fact]
		public void GenericObjectAndTypeReadBackInPlaceAfterBools()
		{
			var sound = (SoundManager.SoundCommand)Payloads().First()[0];
			var inc = Loop(msg =>
			{
				msg.Write(true); msg.Write(false); msg.Write(true);
				msg.WriteGenericObject(sound);
				msg.Write(true);
				msg.WriteType(typeof(Dictionary<int, DataEntry>));
				msg.WriteGenericObject(new List<string> { "Shotgun", null });
				msg.Write("end");
			});
			Assert.Equal(new[] { true, false, true }, new[] { inc.ReadBoolean(), inc.ReadBoolean(), inc.ReadBoolean() });
			Assert.Equal(sound, inc.ReadGenericObject());
			Assert.True(inc.ReadBoolean());
			Assert.Equal(typeof(Dictionary<int, DataEntry>), inc.ReadType());
			Assert.Equal(new List<string> { "Shotgun", null }, inc.ReadGenericObject());
			Assert.Equal("end", inc.ReadString());
		}

		[Fact]
		public void ReadTypeFindsNamesNeverWrittenHereAndThrowsOnUnknownOnes()
		{
			var inc = Loop(msg => { msg.Write(typeof(Kind).FullName); msg.Write(typeof(Vector3).FullName); msg.Write("No.Such.Type"); });
			Assert.Equal(typeof(Kind), inc.ReadType());
			Assert.Equal(typeof(Vector3), inc.ReadType());
			var e = Assert.Throws<InvalidOperationException>(() => inc.ReadType());
			Assert.Equal("Failed to load type No.Such.Type", e.Message);
		}

		[Fact]
		public void UnknownTypeNameInTheStreamThrows()
		{
			var bytes = Serializer.NetworkSerializer.Serialize(new Derived());
			var name = Encoding.UTF8.GetBytes(typeof(Derived).FullName);
			int at = bytes.AsSpan().IndexOf(name);
			bytes[at + name.Length - 1] = (byte)'X';
			var e = Assert.Throws<InvalidOperationException>(() => Serializer.NetworkSerializer.Deserialize(bytes));
			Assert.Contains("Failed to load type", e.Message);
		}

		[Fact]
		public void TypeOutsideTheGameOrLengthPastTheEndIsRefusedBeforeAllocating()
		{
			var ms = new MemoryStream(); var w = new BinaryWriter(ms);
			w.Write((byte)1); w.Write(typeof(FileInfo).FullName); w.Write((byte)1); w.Write((byte)3); w.Write(0);
			var e = Assert.Throws<InvalidOperationException>(() => Serializer.NetworkSerializer.Deserialize(ms.ToArray()));
			Assert.Equal("Failed to load type System.IO.FileInfo", e.Message);
			ms.SetLength(0);
			w.Write((byte)1); w.Write(typeof(byte[]).FullName); w.Write((byte)1); w.Write((byte)3); w.Write(0); w.Write(10000000);
			long before = GC.GetAllocatedBytesForCurrentThread();
			Assert.Throws<EndOfStreamException>(() => Serializer.NetworkSerializer.Deserialize(ms.ToArray()));
			Assert.True(GC.GetAllocatedBytesForCurrentThread() - before < 1000000);
		}

		[Fact]
		public void TypeValuesAndNullDictionaryValuesReadBack()
		{
			var map = new Dictionary<string, string> { { "a", null }, { "b", "x" } };
			var back = (object[])Serializer.NetworkSerializer.Clone(new object[] { typeof(Vector3), typeof(Vector3), map });
			Assert.Equal(new object[] { typeof(Vector3), typeof(Vector3) }, back[..2]);
			Assert.Equal(map, back[2]);
		}
	}
}
