/*
 * Tests of options that pick framework assemblies and trim attributes: profile search folders,
 * editor options with named profiles, I18N copying, security and attribute stripping, symbols,
 * module IDs and facades. Each test builds inputs in a new Linker folder and checks outputs with
 * Cecil or by running them.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	public class ProfileTests
	{
		[Fact]
		public void ProfileSearchDirectoriesStandInForTheClassLibraryFolder()
		{
			var linker = new Linker().WithApp();
			// Run, not Link, so no "-d" is given and framework assemblies must come from the
			// profile's search folders.
			Assert.Equal(0, linker.Run("-a", "app.exe", "--dotnetprofile=unityjit", "--include-profile-search-dirs", "-o", "out", "-l", "none"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Counter"));
		}

		[Fact]
		public void EditorOptionsApplyTheShippedDescriptorsAndLinkTheCoreLibraries()
		{
			var linker = new Linker().WithApp();
			Assert.Equal(0, linker.Link("--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "-a", "app.exe"));
			// The default link keeps System.__ComObject but still writes an mscorlib smaller than
			// the class library's.
			Assert.NotNull(linker.Type("out/mscorlib.dll", "System.__ComObject"));
			Assert.True(new FileInfo(linker.Path_("out/mscorlib.dll")).Length < new FileInfo(Path.Combine(Linker.ClassLibrary, "mscorlib.dll")).Length);

			// Adding --aggressive with the android platform removes __ComObject while
			// System.Exception stays.
			Assert.Equal(0, linker.Link("--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--aggressive", "--platform=android", "-a", "app.exe", "-o", "aggressive"));
			Assert.Null(linker.Type("aggressive/mscorlib.dll", "System.__ComObject"));
			Assert.NotNull(linker.Type("aggressive/mscorlib.dll", "System.Exception"));
		}

		[Fact]
		public void ChosenI18nAssembliesAreCopiedWhenTheSearchFoldersHoldThem()
		{
			var linker = new Linker().WithApp();
			// Locale "west" should bring I18N.dll and I18N.West.dll but no other I18N assembly,
			// such as CJK.
			Assert.Equal(0, linker.Run("-a", "app.exe", "-d", Linker.ClassLibrary, "-o", "out", "-l", "west"));
			Assert.True(linker.Exists("out/I18N.dll") && linker.Exists("out/I18N.West.dll"));
			Assert.False(linker.Exists("out/I18N.CJK.dll"));

			// A search folder holding only mscorlib: "west" still succeeds but has nothing to
			// copy, and an unknown locale name makes the run exit with 1.
			Directory.CreateDirectory(linker.Path_("corlib"));
			File.Copy(Path.Combine(Linker.ClassLibrary, "mscorlib.dll"), linker.Path_("corlib/mscorlib.dll"));
			Assert.Equal(0, linker.Run("-a", "app.exe", "-d", "corlib", "-o", "bare", "-l", "west"));
			Assert.False(linker.Exists("bare/I18N.dll"));
			Assert.Equal(1, linker.Run("-a", "app.exe", "-d", "corlib", "-o", "bare", "-l", "bogus"));
		}

		/// <summary>
		/// Api has a plain custom attribute and a PermissionSet security declaration; field C is
		/// ContextStatic and Get is SecurityCritical.
		/// </summary>
		const string SecureLib = @"using System; using System.Security; using System.Security.Permissions;
namespace Lib {
	public class UnusedAttribute : Attribute {}
	[Unused, PermissionSet(SecurityAction.Demand, Unrestricted = true)] public class Api { [ContextStatic] public static int C; [SecurityCritical] public static int Get() { return 1 + C; } }
}";

		[Fact]
		public void SecurityAndAttributeSwitchesStripWhatTheyName()
		{
			var linker = new Linker();
			linker.Compile("lib.dll", SecureLib);
			linker.Compile("app.exe", "class App { static void Main() { System.Console.WriteLine(Lib.Api.Get()); } }", "-r:lib.dll");
			// Security declarations are stored apart from custom attributes, so PermissionSet
			// never shows in this list.
			string[] Attributes(ICustomAttributeProvider p) => p.CustomAttributes.Select(a => a.AttributeType.Name).ToArray();

			Assert.Equal(0, linker.Link("-a", "app.exe"));
			var api = linker.Type("out/lib.dll", "Lib.Api");
			Assert.Equal(new[] { "UnusedAttribute" }, Attributes(api));
			Assert.True(api.HasSecurityDeclarations);
			Assert.Equal(new[] { "SecurityCriticalAttribute" }, Attributes(api.Methods.Single(m => m.Name == "Get")));

			// --strip-security removes the declaration and SecurityCritical but leaves
			// UnusedAttribute.
			Assert.Equal(0, linker.Link("-a", "app.exe", "--strip-security", "-o", "secure"));
			api = linker.Type("secure/lib.dll", "Lib.Api");
			Assert.Equal(new[] { "UnusedAttribute" }, Attributes(api));
			Assert.False(api.HasSecurityDeclarations);
			Assert.Empty(Attributes(api.Methods.Single(m => m.Name == "Get")));

			// --used-attrs-only drops attributes whose types nothing else uses, including the
			// UnusedAttribute type itself and ContextStatic on the field.
			Assert.Equal(0, linker.Link("-a", "app.exe", "--used-attrs-only", "-o", "used"));
			Assert.Empty(Attributes(linker.Type("used/lib.dll", "Lib.Api")));
			Assert.Null(linker.Type("used/lib.dll", "Lib.UnusedAttribute"));
			Assert.Empty(Attributes(linker.Type("used/lib.dll", "Lib.Api").Fields.Single()));
			// With the il2cpp runtime, ContextStatic survives --used-attrs-only.
			Assert.Equal(0, linker.Link("-a", "app.exe", "--used-attrs-only", "--dotnetruntime=il2cpp", "-o", "il2cpp"));
			Assert.Equal(new[] { "ContextStaticAttribute" }, Attributes(linker.Type("il2cpp/lib.dll", "Lib.Api").Fields.Single()));
		}

		[Fact]
		public void SymbolGuidAndFacadeSwitchesChangeTheOutput()
		{
			var linker = new Linker();
			// -debug makes mcs write a symbol file that --link-symbols can carry to the output.
			linker.Compile("lib.dll", "namespace Lib { public class Foo { public static int V() { return 5; } } }", "-debug");
			linker.Compile("app.exe", "class App { static void Main() { System.Console.WriteLine(Lib.Foo.V()); } }", "-r:lib.dll");
			// Module ID taken before any link, to compare against the outputs.
			var mvid = linker.Read("lib.dll").MainModule.Mvid;

			Assert.Equal(0, linker.Link("-a", "app.exe"));
			Assert.False(linker.Exists("out/lib.dll.mdb"));
			// By default no symbols are written and the module ID changes.
			Assert.NotEqual(mvid, linker.Read("out/lib.dll").MainModule.Mvid);
			Assert.Equal(0, linker.Link("-a", "app.exe", "--link-symbols", "--disable-regen-guid", "-o", "symbols"));
			Assert.True(linker.Exists("symbols/lib.dll.mdb"));
			Assert.Equal(mvid, linker.Read("symbols/lib.dll").MainModule.Mvid);

			linker.Compile("lib2.dll", "namespace Lib { public class Foo { public static int V() { return 5; } } }");
			// lib.dll is rebuilt as a facade forwarding Foo to lib2.dll, while app.exe still
			// references lib.dll.
			linker.Compile("lib.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(Lib.Foo))]", "-r:lib2.dll");
			Assert.Equal(0, linker.Link("-a", "app.exe", "-o", "facade"));
			Assert.True(linker.Exists("facade/lib.dll"));
			Assert.Equal(0, linker.Link("-a", "app.exe", "--disable-keep-facades", "-o", "nofacade"));
			Assert.False(linker.Exists("nofacade/lib.dll"));
			// Without the facade, the linked app still runs and prints 5.
			Assert.Equal("5\n", linker.RunProgram("nofacade/app.exe"));
		}
	}
}
