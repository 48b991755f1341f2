using System;
using System.Collections.Generic;
using System.IO;
using Serialization;
using UnityEngine;
using Xunit;
using Simple = SimpleSerializer.Serializer;

namespace AlienArena.Tests
{
	/// <summary>SimpleSerializer.Serializer (SimpleSerializer/Serializer.cs): the versioned serializer, header [version][features if v &gt; 3] then the body.</summary>
	public class SerializerSimpleTests
	{
		public enum Color3 { Red, Green = 5 }
		// NotWritten is a property: no version writes it or its private backing field, so v4 must not read one either.
		public class Poco { public int X; public string S; public float F; public Color3 C; public Vector3 V; public int[] A; public decimal M; public int NotWritten { get; set; } }
		public class Rich { public Poco P; public object O; public object OV; public List<Poco> L; public Dictionary<string, Vector3> D; public Rich Self; }
		public class Abc { public int A; public string B; public int C; }
		public class Cba { public int C; public string B; public int A; }

		static Poco MakePoco(string s = "hello") { return new Poco { X = 7, S = s, F = 1.5f, C = Color3.Green, V = new Vector3(1, 2, 3), A = new[] { 4, 5 }, M = 2.75m }; }

		static void AssertPoco(Poco e, Poco a)
		{
			Assert.Equal((e.X, e.S, e.F, e.C, e.V, e.M), (a.X, a.S, a.F, a.C, a.V, a.M));
			Assert.Equal(e.A, a.A);
		}

		static int Header(byte[] bytes, int at = 0) { return BitConverter.ToInt32(bytes, at); }

		[Fact]
		public void DefaultVersionRoundTripsThroughBytesStreamFileAndClone()
		{
			var poco = MakePoco();
			var bytes = Simple.Serialize(poco);
			Assert.Equal(new[] { 4, (int)SerializerFeatures.UnityObjects }, new[] { Header(bytes), Header(bytes, 4) });
			AssertPoco(poco, Simple.Deserialize<Poco>(bytes));
			using (var ms = new MemoryStream())
			{
				Simple.Serialize(poco, ms, SerializerFeatures.UnityObjects);
				ms.Position = 0;
				AssertPoco(poco, Simple.Deserialize<Poco>(ms));
			}
			var path = Path.GetTempFileName();
			try
			{
				Simple.Serialize(MakePoco(new string('x', 500)), path);
				Simple.Serialize(poco, path);
				Assert.Equal(bytes, File.ReadAllBytes(path));
				AssertPoco(poco, Simple.Deserialize<Poco>(path));
			}
			finally { File.Delete(path); }
			AssertPoco(poco, (Poco)Simple.Clone(poco));
		}

		[Theory]
		[InlineData(1)]
		[InlineData(2)]
		[InlineData(3)]
		[InlineData(4)]
		public void ForcedVersionNamesItselfInTheHeaderAndReadsBackThroughEachOverload(int version)
		{
			var poco = MakePoco();
			Assert.Equal(4, Header(Simple.Serialize(poco)));
			var bytes = Simple.Serialize(poco, version);
			Assert.Equal(version, Header(bytes));
			AssertPoco(poco, Simple.Deserialize<Poco>(bytes));
			using (var ms = new MemoryStream())
			{
				Simple.Serialize(poco, ms, version);
				Assert.Equal(bytes, ms.ToArray());
			}
			var path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, new byte[4096]);
				Simple.Serialize(poco, path, version);
				Assert.Equal(bytes, File.ReadAllBytes(path));
			}
			finally { File.Delete(path); }
			Assert.Equal(4, Header(Simple.Serialize(poco)));
		}

		[Theory]
		[InlineData(2, SerializerFeatures.UnityObjects)]
		[InlineData(3, SerializerFeatures.UnityObjects)]
		[InlineData(4, SerializerFeatures.UnityObjects)]
		[InlineData(4, SerializerFeatures.MetaData)]
		public void ReferenceVersionsKeepObjectFieldsCollectionsAndSharedReferences(int version, SerializerFeatures features)
		{
			var p = MakePoco();
			var rich = new Rich { P = p, O = 42, OV = new Vector3(7, 8, 9), L = new List<Poco> { p, MakePoco("other") }, D = new Dictionary<string, Vector3> { { "up", Vector3.up }, { "one", Vector3.one } } };
			rich.Self = rich;
			var bytes = Simple.Serialize(rich, version, features);
			if (version > 3)
				Assert.Equal((int)features, Header(bytes, 4));
			var back = Simple.Deserialize<Rich>(bytes);
			AssertPoco(p, back.P);
			Assert.Equal(42, Assert.IsType<int>(back.O));
			Assert.Equal(new Vector3(7, 8, 9), Assert.IsType<Vector3>(back.OV));
			Assert.Same(back.P, back.L[0]);
			Assert.Equal("other", back.L[1].S);
			Assert.Equal(rich.D, back.D);
			Assert.Same(back, back.Self);
		}

		public class Shapes { public SerializerNetworkTests.Base B; public object O; public int After; }

		[Fact]
		public void Version1WritesBaseAndObjectFieldsAsDeclaredSoLaterFieldsReadBack()
		{
			var back = Simple.Deserialize<Shapes>(Simple.Serialize(new Shapes { B = new SerializerNetworkTests.Derived { B1 = 3, D1 = "d" }, O = 42, After = 9 }, 1));
			Assert.Equal((3, 9), (back.B.B1, back.After));
		}

		[Fact]
		public void Version3ReadsFieldsByNameNotByOrder()
		{
			var bytes = Simple.Serialize(new Abc { A = 1, B = "b", C = 3 }, 3);
			var back = (Cba)Simple.Deserialize(typeof(Cba), bytes);
			Assert.Equal((1, "b", 3), (back.A, back.B, back.C));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		[InlineData(4)]
		public void ReferenceVersionsCreateNoTypeOutsideTheGameTheEngineAndTheReadType(int version)
		{
			var bytes = Simple.Serialize(new Rich { O = new FileInfo("plain.txt") }, version);
			var e = Assert.Throws<InvalidOperationException>(() => Simple.Deserialize<Rich>(bytes));
			Assert.Contains("System.IO.FileInfo", e.Message);
		}

		public class Same { public int Id; public string Name; public override bool Equals(object o) { return o is Same s && s.Id == Id; } public override int GetHashCode() { return Id; } }

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		[InlineData(4)]
		public void ReferenceVersionsKeepNullElementsAndEqualButDistinctObjects(int version)
		{
			var rich = new Rich { L = new List<Poco> { null, MakePoco() }, O = new Dictionary<string, Poco> { { "none", null } } };
			rich.OV = new List<Same> { new Same { Id = 1, Name = "a" }, new Same { Id = 1, Name = "b" } };
			var back = Simple.Deserialize<Rich>(Simple.Serialize(rich, version));
			Assert.Null(back.L[0]);
			Assert.Equal("hello", back.L[1].S);
			Assert.Null(Assert.IsType<Dictionary<string, Poco>>(back.O)["none"]);
			Assert.Equal("b", Assert.IsType<List<Same>>(back.OV)[1].Name);
		}

		[Flags] public enum Bits { Low = 1, High = 1 << 20 }
		public enum Far : long { Min = short.MinValue, Away = 1L << 40 }
		public class Odd { public Bits B; public Far F; public Far M; public object O; public Type T; public Type U; }

		[Theory]
		[InlineData(2, SerializerFeatures.UnityObjects)]
		[InlineData(3, SerializerFeatures.UnityObjects)]
		[InlineData(4, SerializerFeatures.UnityObjects)]
		[InlineData(4, SerializerFeatures.MetaData)]
		public void ReferenceVersionsKeepEnumsBeyondSixteenBitsAndTypeValues(int version, SerializerFeatures features)
		{
			var odd = new Odd { B = Bits.Low | Bits.High, F = Far.Away, M = Far.Min, O = Bits.High };
			if (version > 2)
				odd.T = odd.U = typeof(Poco); // v2 has no form for a Type value
			var back = Simple.Deserialize<Odd>(Simple.Serialize(odd, version, features));
			Assert.Equal((odd.B, odd.F, odd.M, odd.T, odd.U), (back.B, back.F, back.M, back.T, back.U));
			Assert.Equal(Bits.High, back.O);
		}

		public class Hidden { int h; public int H { get { return h; } set { h = value; } } }
		public class Ac { public int A; public int C; }

		[Fact]
		public void Version3ReadsPrivateFieldsByTheFlagsAndSkipsFieldsTheTypeLacks()
		{
			var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			var bytes = Simple.Serialize(new Hidden { H = 9 }, 3, SerializerFeatures.UnityObjects, flags);
			Assert.Equal(9, ((Hidden)Simple.Deserialize(typeof(Hidden), bytes, flags)).H);
			var back = (Ac)Simple.Deserialize(typeof(Ac), Simple.Serialize(new Abc { A = 1, B = "b", C = 3 }, 3));
			Assert.Equal((1, 3), (back.A, back.C));
		}
	}
}
