using System;
using System.Collections.Generic;
using System.IO;
using ESerializer;
using UnityEngine;
using Xunit;
using ES = ESerializer.Serializer;

namespace AlienArena.Tests
{
	/// <summary>ESerializer.Serializer: every reachable object at top level, nested references as stubs, an optional static snapshot.</summary>
	public class SerializerESerializerTests
	{
		public enum Mood { Calm, Angry = 3 }
		public class Node
		{
			public int Id; public string Name; public Node Next; public List<Node> Children; public decimal Price; public object Boxed;
			public int[] Arr; public Dictionary<string, int> Map; public Mood M; public Vector3 V;
		}
		[SerializePrivateVariables]
		public class Secret
		{
			private int hidden; private string word; private List<int> bag; public int Shown;
			public void Set(int h, string w, List<int> b) { hidden = h; word = w; bag = b; }
			public (int, string, List<int>) Get() { return (hidden, word, bag); }
		}
		public class Statics { public static int I; public static string S; public static List<int> L; public int Inst; public static Secret Sec; }
		public class Box<T> { public T Value; }
		public class Marked { [SerializeField] internal int A; internal int B; }
		public class NoDefault { public int X; public NoDefault(int x) { X = x; } }

		static Node MakeGraph()
		{
			var root = new Node { Id = 1, Name = "root", Price = 19.99m, Boxed = 42, Arr = new[] { 3, 4 }, Map = new Dictionary<string, int> { { "k", 9 } }, M = Mood.Angry, V = new Vector3(1, 2, 3) };
			var child = new Node { Id = 2, Next = root, Boxed = new Vector3(4, 5, 6) };
			root.Next = child;
			root.Children = new List<Node> { child, root };
			return root;
		}

		static void AssertGraph(Node n)
		{
			Assert.Equal((1, "root", 19.99m, Mood.Angry, new Vector3(1, 2, 3)), (n.Id, n.Name, n.Price, n.M, n.V));
			Assert.Equal(42, Assert.IsType<int>(n.Boxed));
			Assert.Equal(new[] { 3, 4 }, n.Arr);
			Assert.Equal(9, n.Map["k"]);
			Assert.Equal(2, n.Next.Id);
			Assert.Null(n.Next.Name);
			Assert.Equal(new Vector3(4, 5, 6), Assert.IsType<Vector3>(n.Next.Boxed));
			Assert.Same(n, n.Next.Next);
			Assert.Same(n.Next, n.Children[0]);
			Assert.Same(n, n.Children[1]);
		}

		[Fact]
		public void GraphRoundTripsThroughStreamFileBytesAndClone()
		{
			var ser = new ES();
			using (var ms = new MemoryStream())
			{
				ser.Serialize(MakeGraph(), ms);
				ms.Position = 0;
				AssertGraph((Node)ser.Deserialize(ms));
			}
			var path = Path.GetTempFileName();
			try
			{
				ser.Serialize(MakeGraph(), path);
				AssertGraph((Node)ser.Deserialize(path));
			}
			finally { File.Delete(path); }
			AssertGraph((Node)ser.Deserialize(ser.ToByteArray(MakeGraph())));
			AssertGraph((Node)ser.Clone(MakeGraph()));
		}

		[Fact]
		public void ContainersHoldNullsClassesAndValuesAndRootsMayBeValues()
		{
			var ser = new ES();
			var n = new Node { Id = 5 };
			var o = (object[])ser.Clone(new object[] { n, null, 7, new Vector3(1, 2, 3), "s", new[] { n }, new string[] { null, "t" }, new List<Node> { null, n },
				new Dictionary<string, Node> { { "a", null }, { "b", n } }, new Dictionary<string, object> { { "i", 8 } }, new Box<Node> { Value = n } });
			Assert.Equal((5, null, 7, new Vector3(1, 2, 3), "s"), (((Node)o[0]).Id, o[1], (int)o[2], (Vector3)o[3], (string)o[4]));
			Assert.Same(o[0], ((Node[])o[5])[0]);
			Assert.Equal(new[] { null, "t" }, (string[])o[6]);
			Assert.Equal(new[] { null, o[0] }, (List<Node>)o[7]);
			Assert.Same(o[0], ((Dictionary<string, Node>)o[8])["b"]);
			Assert.Equal(8, ((Dictionary<string, object>)o[9])["i"]);
			Assert.Same(o[0], ((Box<Node>)o[10]).Value);
			Assert.Equal("hi", ser.Clone("hi"));
			Assert.Equal(3, ser.Clone(3));
			Assert.Equal(4, (((int, Node))ser.Clone((1, new Node { Id = 4 }))).Item2.Id);
			Assert.Equal(6, ((NoDefault)ser.Clone(new NoDefault(6))).X);
			var m = (Marked)ser.Clone(new Marked { A = 1, B = 2 });
			Assert.Equal((1, 0), (m.A, m.B));
		}

		[Fact]
		public void DeserializeToObjectFillsTheGivenObject()
		{
			var ser = new ES();
			var target = new Node { Id = 100, Next = new Node(), Children = new List<Node>() };
			var stale = target.Children;
			ser.DeserializeToObject(ser.ToByteArray(MakeGraph()), target);
			AssertGraph(target);
			Assert.NotSame(stale, target.Children);

			var src = new Node { Id = 7 };
			ser.DeserializeToObject(ser.ToByteArray(src), target);
			Assert.Equal(7, target.Id);
			Assert.Null(target.Next);
			Assert.Null(target.Children);
		}

		[Fact]
		public void DeserializeToObjectOfAnotherTypeThrows()
		{
			var ser = new ES();
			Assert.Throws<InvalidCastException>(() => ser.DeserializeToObject(ser.ToByteArray(MakeGraph()), new Secret()));
		}

		[Fact]
		public void PrivateFieldsOfAMarkedClassComeBack()
		{
			var s = new Secret { Shown = 1 };
			s.Set(5, "psst", new List<int> { 6, 7 });
			var back = (Secret)((Node)new ES().Clone(new Node { Boxed = s })).Boxed;
			var (h, w, bag) = back.Get();
			Assert.Equal((5, "psst", 1), (h, w, back.Shown));
			Assert.Equal(new[] { 6, 7 }, bag);
		}

		[Fact]
		public void StaticSnapshotIsWrittenAndReadBack()
		{
			var ser = new ES();
			Statics.I = 11; Statics.S = "static"; Statics.L = new List<int> { 1, 2 }; Statics.Sec = new Secret();
			Statics.Sec.Set(1, "w", new List<int> { 8 });
			var data = ser.WriteStatic(typeof(Statics));
			Statics.I = 0; Statics.S = null; Statics.L = null; Statics.Sec = null;
			ser.ReadStatic(typeof(Statics), data);
			Assert.Equal((11, "static"), (Statics.I, Statics.S));
			Assert.Equal(new[] { 1, 2 }, Statics.L);
			Assert.Equal(new[] { 8 }, Statics.Sec.Get().Item3);
			Statics.Sec = null;

			ser.IncludeStatic = true;
			Statics.I = 12; Statics.S = "with instance"; Statics.L = new List<int> { 3 };
			var bytes = ser.ToByteArray(new Statics { Inst = 4 });
			Statics.I = 0; Statics.S = null; Statics.L = null;
			Assert.Equal(4, ((Statics)ser.Deserialize(bytes)).Inst);
			Assert.Equal((12, "with instance"), (Statics.I, Statics.S));
			Assert.Equal(new[] { 3 }, Statics.L);
		}
	}
}
