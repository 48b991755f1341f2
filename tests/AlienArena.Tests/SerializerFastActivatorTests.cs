using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlienArena.Tests
{
	/// <summary>FastActivator (003 Serializer/Utility): what every serializer creates its objects with.</summary>
	public class SerializerFastActivatorTests
	{
		public class WithInit { public int X = 5; public List<int> L = new List<int>(); }
		public class OnlyArgs { public int V; public OnlyArgs(int v) { V = v; } }
		public struct Pt { public int A; }

		[Fact]
		public void CreatesInstancesAndArrays()
		{
			var w = (WithInit)FastActivator.CreateInstance(typeof(WithInit));
			Assert.Equal(5, w.X);
			Assert.NotNull(w.L);
			Assert.Equal(5, FastActivator.CreateInstance<WithInit>().X);
			Assert.IsType<OnlyArgs>(FastActivator.CreateInstance(typeof(OnlyArgs)));
			Assert.IsType<OnlyArgs>(FastActivator.CreateInstance<OnlyArgs>());
			Assert.Equal(default(Pt), FastActivator.CreateInstance<Pt>());
			Assert.Equal(3, ((OnlyArgs)FastActivator.CreateInstanceArgs(typeof(OnlyArgs), 3)).V);
			var arr = FastActivator.CreateArray(typeof(int[]), 3);
			Assert.IsType<int[]>(arr);
			Assert.Equal(3, arr.Length);
		}

		// An assembly whose type derives from one in an assembly that cannot be found: GetTypes() throws ReflectionTypeLoadException.
		// "System" in the names keeps RPCSystem.Startup's scan away from it; it is unloaded when the test ends.
		static AssemblyLoadContext LoadBrokenAssembly()
		{
			var baseType = new AssemblyLoadContext("missing", true).LoadFromStream(Emit("SerializerTests.System.Missing", null)).GetType("MissingBase");
			var context = new AssemblyLoadContext("broken", true);
			Assert.Throws<ReflectionTypeLoadException>(() => context.LoadFromStream(Emit("SerializerTests.System.Broken", baseType)).GetTypes());
			return context;
		}

		static MemoryStream Emit(string name, Type parent)
		{
			var ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
			var tb = ab.DefineDynamicModule(name).DefineType(parent == null ? "MissingBase" : "Derived", TypeAttributes.Public, parent);
			tb.DefineDefaultConstructor(MethodAttributes.Public);
			tb.CreateType();
			var ms = new MemoryStream();
			ab.Save(ms);
			ms.Position = 0;
			return ms;
		}

		[Fact]
		public void CacheBuildSurvivesUnloadableTypesWhileOtherThreadsCreate()
		{
			var broken = LoadBrokenAssembly();
			try
			{
				// Let any build already running end, then build the cache again, now with the broken assembly loaded.
				var initialized = typeof(FastActivator).GetField("Initialized", BindingFlags.NonPublic | BindingFlags.Static);
				FastActivator.CreateInstance(typeof(WithInit));
				Assert.True(SpinWait.SpinUntil(() => (bool)initialized.GetValue(null), 60000));
				initialized.SetValue(null, false);
				FastActivator.CreateCache();

				var readers = Enumerable.Range(0, 4).Select(_ => Task.Run(() =>
				{
					for (int n = 0; !(bool)initialized.GetValue(null) || n < 1000; n++)
					{
						Assert.Equal(5, ((WithInit)FastActivator.CreateInstance(typeof(WithInit))).X);
						Assert.Equal(5, FastActivator.CreateInstance<WithInit>().X);
						FastActivator.CreateInstance(typeof(Dictionary<int, string>));
					}
				})).ToArray();
				Assert.True(Task.WaitAll(readers, 60000));
			}
			finally { broken.Unload(); }
		}
	}
}
