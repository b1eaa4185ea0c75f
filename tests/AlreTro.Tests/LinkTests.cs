/*
 * Runs whole links over the sample app from WithApp and over small compiled libraries, then checks
 * which assemblies, types, members and attributes reach the output. It also covers copy and link
 * actions for the core and single assemblies, how search folders decide resolution, the rules for
 * engine types and attributes, and custom steps added to the pipeline. Linked programs are run
 * where the result must behave as the unlinked one did.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	public class LinkTests
	{
		/// <summary>
		/// Names come in metadata order, so tests that compare whole arrays depend on that order.
		/// </summary>
		static string[] Methods(TypeDefinition type) => type.Methods.Select(m => m.Name).ToArray();

		[Fact]
		public void LinksTheRootAndStripsWhatItNeverReaches()
		{
			var linker = new Linker().WithApp();
			// The unlinked program's output is taken first as the baseline the linked copy must
			// match.
			var expected = linker.RunProgram("app.exe");

			Assert.Equal(0, linker.Link("-a", "app.exe"));
			Assert.True(linker.Exists("out/app.exe"));
			Assert.False(linker.Exists("out/mscorlib.dll"));
			Assert.False(linker.Exists("out/lib2.dll"));
			Assert.Null(linker.Type("out/lib.dll", "Lib.Unreached"));
			var counter = linker.Type("out/lib.dll", "Lib.Counter");
			// The names are sorted so that only the set of kept methods matters here, not their
			// order.
			Assert.Equal(new[] { ".cctor", ".ctor", "get_Created", "Inc" }, Methods(counter).OrderBy(n => n).ToArray());
			Assert.Equal(new[] { "created", "Value" }, counter.Fields.Select(f => f.Name).ToArray());
			// Of Counter's attributes, exactly one must be left, NoteAttribute.
			Assert.Equal("Lib.NoteAttribute", counter.CustomAttributes.Single().AttributeType.FullName);
			Assert.Equal(expected, linker.RunProgram("out/app.exe"));
		}

		[Fact]
		public void KeepsOverridesOnlyOfWhatIsUsedAndWhatTheRuntimeNeeds()
		{
			var linker = new Linker().WithApp();
			Assert.Equal(0, linker.Link("-a", "app.exe"));
			// Overrides on Square stay, and ToString stays on Shape. Hook goes from both Derived
			// and Base, IShape loses Name, and Disposable keeps only its constructor and Dispose.
			Assert.Contains("Area", Methods(linker.Type("out/lib.dll", "Lib.Square")));
			Assert.Contains("Name", Methods(linker.Type("out/lib.dll", "Lib.Square")));
			Assert.Contains("ToString", Methods(linker.Type("out/lib.dll", "Lib.Shape")));
			Assert.Equal(new[] { ".ctor", "Dispose" }, Methods(linker.Type("out/lib.dll", "Lib.Disposable")));
			Assert.DoesNotContain("Hook", Methods(linker.Type("out/lib.dll", "Lib.Derived")));
			Assert.DoesNotContain("Hook", Methods(linker.Type("out/lib.dll", "Lib.Base")));
			Assert.DoesNotContain("Name", Methods(linker.Type("out/lib.dll", "Lib.IShape")));
			Assert.Equal(2, linker.Type("out/lib.dll", "Lib.Pair").Fields.Count);
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Item"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.ByName"));
		}

		[Fact]
		public void CoreAndPerAssemblyActionsCopyOrLink()
		{
			var linker = new Linker().WithApp();
			// The size of the class library's mscorlib is the yardstick. With -c copy the output
			// file has the same size, and with -c link it must be smaller but not empty, that is
			// between 1 and that size minus 1.
			var mscorlib = new FileInfo(Path.Combine(Linker.ClassLibrary, "mscorlib.dll")).Length;
			Assert.Equal(0, linker.Link("-a", "app.exe", "-c", "copy"));
			Assert.Equal(mscorlib, new FileInfo(linker.Path_("out/mscorlib.dll")).Length);
			Assert.Equal(0, linker.Link("-a", "app.exe", "-c", "link", "-o", "linked"));
			Assert.InRange(new FileInfo(linker.Path_("linked/mscorlib.dll")).Length, 1, mscorlib - 1);
			// -p pairs an action with an assembly name, so lib.dll must come out byte for byte as
			// the input.
			Assert.Equal(0, linker.Link("-a", "app.exe", "-p", "copy", "-p", "lib", "-o", "copied"));
			Assert.Equal(File.ReadAllBytes(linker.Path_("lib.dll")), File.ReadAllBytes(linker.Path_("copied/lib.dll")));
		}

		[Fact]
		public void SearchDirectoriesDecideWhatResolves()
		{
			var linker = new Linker().WithApp();
			Directory.CreateDirectory(linker.Path_("libs"));
			// Both libraries move out of the app's folder, so the first link must fail to find lib
			// and exit with 1.
			File.Move(linker.Path_("lib.dll"), linker.Path_("libs/lib.dll"));
			File.Move(linker.Path_("lib2.dll"), linker.Path_("libs/lib2.dll"));
			Assert.Equal(1, linker.Link("-a", "app.exe"));
			Assert.Contains("Failed to resolve assembly: 'lib", linker.Output);
			Assert.Equal(0, linker.Link("-a", "app.exe", "-d", "libs"));
			// Adding the libs folder fixes lib. Also turning off the default search folders must
			// fail again, now on mscorlib.
			Assert.Equal(1, linker.Run("-a", "app.exe", "-d", "libs", "--no-default-search-dirs", "-o", "out"));
			Assert.Contains("Failed to resolve assembly: 'mscorlib", linker.Output);
		}

		[Fact]
		public void EngineRulesKeepSerializedAndPreservedCode()
		{
			var linker = new Linker();
			// A small engine library: an Object hierarchy with MonoBehaviour and ScriptableObject,
			// a Texture marked Preserve with an m_Ptr field and one other field, and the Preserve
			// and MonoPInvokeCallback attributes.
			linker.Compile("UnityEngine.dll", @"
namespace UnityEngine { public class Object { public System.IntPtr m_CachedPtr; } public class Component : Object {} public class Behaviour : Component {} public class MonoBehaviour : Behaviour {} public class ScriptableObject : Object {}
	[UnityEngine.Scripting.Preserve] public class Texture { public System.IntPtr m_Ptr; public int other; } }
namespace UnityEngine.Scripting { public class PreserveAttribute : System.Attribute {} }
namespace AOT { public class MonoPInvokeCallbackAttribute : System.Attribute { public MonoPInvokeCallbackAttribute(System.Type t) {} } }");
			linker.Compile("game.dll", @"
public class Player : UnityEngine.MonoBehaviour { public int health; public Data data; void Update() {} public void Helper() {} }
[System.Serializable] public class Data { public int x; public void M() {} }
public class Settings : UnityEngine.ScriptableObject { public int volume; public void Unused() {} }
[UnityEngine.Scripting.Preserve] public class Kept { public Kept() {} public void M() {} }
public class Partial { [UnityEngine.Scripting.Preserve] public void KeptMethod() {} public void Dropped() {} }
public class Callbacks { [AOT.MonoPInvokeCallback(typeof(Callbacks))] public static void OnNative() {} }", "-r:UnityEngine.dll");
			// The program calls only Callbacks.OnNative, so everything else asserted below is kept
			// by the rules for these engine types and attributes, not by calls.
			linker.Compile("app.exe", "class App { static void Main() { Callbacks.OnNative(); } }", "-r:game.dll");

			Assert.Equal(0, linker.Link("-a", "app.exe"));
			// Player keeps Update and Helper as well as its constructor. Data, the type of one of
			// Player's fields, keeps its field x but no methods, not even a constructor.
			Assert.Equal(new[] { ".ctor", "Update", "Helper" }, Methods(linker.Type("out/game.dll", "Player")));
			Assert.Equal(new[] { "x" }, linker.Type("out/game.dll", "Data").Fields.Select(f => f.Name).ToArray());
			Assert.Empty(linker.Type("out/game.dll", "Data").Methods);
			Assert.Contains("Unused", Methods(linker.Type("out/game.dll", "Settings")));
			var kept = linker.Type("out/game.dll", "Kept");
			// Kept keeps its constructor but not M, and the Preserve attribute itself is stripped.
			// Partial keeps only the marked method, without a constructor.
			Assert.Equal(new[] { ".ctor" }, Methods(kept));
			Assert.Empty(kept.CustomAttributes);
			Assert.Equal(new[] { "KeptMethod" }, Methods(linker.Type("out/game.dll", "Partial")));
			Assert.Equal(new[] { "m_Ptr" }, linker.Type("out/UnityEngine.dll", "UnityEngine.Texture").Fields.Select(f => f.Name).ToArray());
			Assert.Equal("MonoPInvokeCallbackAttribute", linker.Type("out/game.dll", "Callbacks").Methods.Single().CustomAttributes.Single().AttributeType.Name);
		}

		[Fact]
		public void CustomStepsGoWhereTheSpecSays()
		{
			var linker = new Linker();
			linker.Compile("lib.dll", "namespace Lib { public class Greeter { public virtual string Hello() { return \"hi\"; } } public class Box<T> { T v; public Box(T v) { this.v = v; } public virtual T Get() { return v; } } }");
			linker.Compile("app.exe", "class App { static void Main() { System.Console.WriteLine(new Lib.Greeter().Hello() + new Lib.Box<int>(5).Get()); } }", "-r:lib.dll");

			// The step spec names a step type and its assembly. The prefix before the colon places
			// it against UnityMarkStep. The report must count two finalized methods and two
			// removed virtual calls, Greeter.Hello and Box<T>.Get, and the program must still
			// print "hi" followed by 5.
			Assert.Equal(0, linker.Link("-a", "app.exe", "-s", "-UnityMarkStep:AlreTro.DevirtualizeStep,AlreTro"));
			Assert.Contains("REPORT:\nfinalizedMethods:2\nvirtualCallsRemoved:2", linker.Output);
			Assert.Equal("hi5\n", linker.RunProgram("out/app.exe"));
			// Without a position prefix the step still runs. A type name that cannot be found must
			// fail with 1 and name that type.
			Assert.Equal(0, linker.Link("-a", "app.exe", "-s", "AlreTro.DevirtualizeStep,AlreTro", "-o", "appended"));
			Assert.Contains("REPORT:", linker.Output);
			Assert.Equal(1, linker.Link("-a", "app.exe", "-s", "AlreTro.NoSuchStep,AlreTro"));
			Assert.Contains("AlreTro.NoSuchStep", linker.Output);
		}
	}
}
