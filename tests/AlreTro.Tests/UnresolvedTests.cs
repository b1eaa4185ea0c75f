/*
 * Tests --skip-unresolved by linking an app compiled against one lib.dll with another that lacks
 * types and members it uses. Also calls AddUnresolvedStubsStep.IsInterfaceImplementation directly
 * on hand-built cases.
 */
using System.IO;
using System.Linq;
using AlreTro.Steps;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	public class UnresolvedTests
	{
		/// <summary>app.exe built against lib.dll with Gone, Helper.Missing, IFoo.N and Base, then linked against a lib.dll without them.</summary>
		static Linker WithChangedLib()
		{
			var linker = new Linker();
			// v1 holds everything the apps reference.
			linker.Compile("v1/lib.dll", @"namespace Lib {
				public class Gone { public static int Value() { return 1; } }
				public class Helper { public static int Present() { return 2; } public static int Missing(int x) { return x; } }
				public interface IFoo { void N(); }
				public class Impl : IFoo { public virtual void N() { System.Console.WriteLine(""N""); } }
				public abstract class Shape { public abstract string Area(); }
				public class Base {} }");
			// v2 lacks Gone, Helper.Missing, IFoo.N, Shape.Area and Base, and Impl gains Other.
			linker.Compile("v2/lib.dll", @"namespace Lib {
				public class Helper { public static int Present() { return 2; } }
				public interface IFoo { }
				public class Impl : IFoo { public virtual void N() { System.Console.WriteLine(""N""); } public void Other() {} }
				public abstract class Shape { } }");
			// Gone.Value runs only when TickCount is 1 but is still referenced; the Missing call
			// is in a try so the stub's exception message is printed.
			linker.Compile("app.exe", @"class App { static void Main() {
				System.Console.WriteLine(Lib.Helper.Present());
				Lib.IFoo f = new Lib.Impl(); f.N();
				try { Lib.Helper.Missing(3); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
				if (System.Environment.TickCount == 1) Lib.Gone.Value(); } }", "-r:v1/lib.dll");
			// Sub's base type Base is absent from v2.
			linker.Compile("derived.exe", "class Sub : Lib.Base {} class App { static void Main() { new Sub(); } }", "-r:v1/lib.dll");
			return linker;
		}

		[Fact]
		public void WithoutSkipUnresolvedMissingAssembliesAndBaseTypesFail()
		{
			var linker = WithChangedLib();
			// lib.dll exists only in v1 and v2, neither of which is searched here, so the assembly
			// itself is unresolved.
			Assert.Equal(1, linker.Link("-a", "app.exe"));
			Assert.Contains("Failed to resolve assembly: 'lib", linker.Output);
			Assert.Equal(1, linker.Link("-a", "derived.exe", "-d", "v2"));
			Assert.Contains("ERROR: Failed to resolve base type Lib.Base for type Sub", linker.Output);
		}

		[Fact]
		public void WithSkipUnresolvedMissingTypesAndMethodsBecomeStubs()
		{
			var linker = WithChangedLib();
			Assert.Equal(0, linker.Link("-a", "app.exe", "--skip-unresolved"));
			// With the assembly missing entirely, skipping leaves only app.exe in the output.
			Assert.Equal(new[] { "app.exe" }, Directory.GetFiles(linker.Path_("out")).Select(Path.GetFileName).ToArray());

			Assert.Equal(0, linker.Link("-a", "app.exe", "-d", "v2", "--skip-unresolved"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Gone").Methods.Single(m => m.Name == "Value"));
			var missing = linker.Type("out/lib.dll", "Lib.Helper").Methods.Single(m => m.Name == "Missing");
			Assert.Equal("throw", missing.Body.Instructions.Last().OpCode.Name);
			// Impl keeps its constructor and N, but the unreferenced Other is removed.
			Assert.Equal(new[] { ".ctor", "N" }, linker.Type("out/lib.dll", "Lib.Impl").Methods.Select(m => m.Name).ToArray());
			// Expected output: 2, N, then the message thrown by the stubbed Missing.
			Assert.StartsWith("2\nN\nError: called method System.Int32 Lib.Helper::Missing(System.Int32) that was stubbed", linker.RunProgram("out/app.exe"));

			// X implements IFoo.N explicitly and Sq overrides Shape.Area, and neither member
			// exists in v2; the linked program must still print XN and sq.
			linker.Compile("impl.exe", @"class X : Lib.IFoo { void Lib.IFoo.N() { System.Console.WriteLine(""XN""); } }
				class Sq : Lib.Shape { public override string Area() { return ""sq""; } }
				class App { static void Main() { Lib.IFoo f = new X(); f.N(); Lib.Shape s = new Sq(); System.Console.WriteLine(s.Area()); } }", "-r:v1/lib.dll");
			Assert.Equal(0, linker.Link("-a", "impl.exe", "-d", "v2", "--skip-unresolved", "-o", "impl"));
			Assert.Equal("XN\nsq\n", linker.RunProgram("impl/impl.exe"));
		}

		[Fact]
		public void InterfaceImplementationsAreExplicitOverridesOrVirtualsOfTheSameSignature()
		{
			var linker = new Linker();
			// Explicit and Implicit implement IFoo.N; NotVirtual's N is not virtual;
			// OtherSignature's public N takes long instead of int.
			linker.Compile("impl.dll", @"public interface IFoo { void N(int x); }
				public class Explicit : IFoo { void IFoo.N(int x) {} }
				public class Implicit : IFoo { public void N(int x) {} }
				public class NotVirtual { public void N(int x) {} }
				public class OtherSignature : IFoo { public virtual void N(long x) {} void IFoo.N(int x) {} }");
			var module = linker.Read("impl.dll").MainModule;
			var n = module.GetType("IFoo").Methods.Single();
			MethodDefinition Method(string type, string name) => module.GetType(type).Methods.Single(m => m.Name == name);

			Assert.True(AddUnresolvedStubsStep.IsInterfaceImplementation(n, Method("Explicit", "IFoo.N")));
			Assert.True(AddUnresolvedStubsStep.IsInterfaceImplementation(n, Method("Implicit", "N")));
			Assert.False(AddUnresolvedStubsStep.IsInterfaceImplementation(n, Method("NotVirtual", "N")));
			Assert.False(AddUnresolvedStubsStep.IsInterfaceImplementation(n, Method("OtherSignature", "N")));
		}
	}
}
