/*
 * Tests the descriptor files that decide what the linker keeps beyond plain reachability. These
 * are link XML given with -x or found in a -f folder, the feature, ignoreIfMissing and
 * ignoreIfUnreferenced flags, stub modes on methods, API info files given with -i, and link XML
 * embedded as a resource. Each test compiles LibSource into lib.dll, writes the descriptors,
 * links, and then reads the output with Cecil to compare the surviving types and members against
 * exact lists.
 */
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	public class DescriptorTests
	{
		/// <summary>
		/// Whole, OnlyFields, OnlyMethods and Nothing share one shape, field F and method M, so
		/// only the preserve mode tells their results apart. Members has three of each kind so a
		/// test can keep some by name or signature and see the rest dropped. Each Stubbed method
		/// builds its own helper type, so the types left in the output show which bodies survived.
		/// </summary>
		const string LibSource = @"
using System;
namespace Lib {
	public class Whole { public int F; public void M() {} }
	public class OnlyFields { public int F; public void M() {} }
	public class OnlyMethods { public int F; public void M() {} }
	public class Nothing { public int F; public void M() {} }
	public class Members { public int a; public int b; public int c; public void M1(int x) {} public void M2() {} public void M3() {} public int P { get; set; } public int Q { get; set; } public event EventHandler E; public event EventHandler G; }
	public class Featured { public void Tagged() {} }
	public class Stubbed { public static void Force() { Console.WriteLine(""real"" + new ForceBody()); } public static void IfNotUsedUsed() { Console.WriteLine(""real2"" + new UsedBody()); } public static void IfNotUsedUnused(UnusedArg a) { Console.WriteLine(""real3"" + new UnusedBody()); } public static void ForceUnused(ForceArg a) {} }
	public class ForceBody {} public class UsedBody { public override string ToString() { return """"; } } public class UnusedArg {} public class UnusedBody {} public class ForceArg {}
}";

		/// <summary>
		/// extra carries further compiler arguments, such as a -resource option, on to Compile.
		/// </summary>
		static Linker WithLib(params string[] extra)
		{
			var linker = new Linker();
			linker.Compile("lib.dll", LibSource, extra);
			return linker;
		}

		/// <summary>
		/// Xml("", "&lt;type fullname=\"Lib.Whole\" /&gt;") gives "&lt;linker&gt;&lt;assembly
		/// fullname=\"lib\" &gt;&lt;type fullname=\"Lib.Whole\"
		/// /&gt;&lt;/assembly&gt;&lt;/linker&gt;", with a stray space before the closing bracket
		/// when no attributes are passed.
		/// </summary>
		static string Xml(string assemblyAttributes, string types) => "<linker><assembly fullname=\"lib\" " + assemblyAttributes + ">" + types + "</assembly></linker>";

		/// <summary>
		/// Field names come first, then method names, each in metadata order, so the expected
		/// arrays below depend on that order. A type missing from the output gives null instead of
		/// throwing here.
		/// </summary>
		static string[] Members(TypeDefinition type) => type == null ? null : type.Fields.Select(f => f.Name).Concat(type.Methods.Select(m => m.Name)).ToArray();

		[Fact]
		public void LinkXmlKeepsTypesAndMembersItNames()
		{
			var linker = WithLib();
			linker.Write("link.xml", Xml("", @"
				<type fullname=""Lib.Whole"" /><type fullname=""Lib.OnlyFields"" preserve=""fields"" />
				<type fullname=""Lib.OnlyMethods"" preserve=""methods"" /><type fullname=""Lib.Nothing"" preserve=""nothing"" />
				<type fullname=""Lib.Members"">
					<field signature=""System.Int32 a"" /><field name=""b"" />
					<method signature=""System.Void M1(System.Int32)"" /><method name=""M2"" /><method signature=""System.Void Missing()"" />
					<property name=""P"" /><event name=""E"" />
				</type>"));
			linker.Write("second.xml", Xml("", "<type fullname=\"Lib.Featured\" preserve=\"nothing\" />"));

			// No -a is given, so the two XML files are the only roots. The link must succeed even
			// though one named method does not exist.
			Assert.Equal(0, linker.Link("-d", ".", "-x", "link.xml", "-x", "second.xml"));
			Assert.Contains("Warning: T: Lib.Members; method: System.Void Missing() could not be found", linker.Output);
			// With no preserve attribute the whole type is kept, including .ctor.
			// preserve="fields" drops the constructor, and preserve="nothing" keeps an empty type.
			Assert.Equal(new[] { "F", ".ctor", "M" }, Members(linker.Type("out/lib.dll", "Lib.Whole")));
			Assert.Equal(new[] { "F" }, Members(linker.Type("out/lib.dll", "Lib.OnlyFields")));
			Assert.Equal(new[] { ".ctor", "M" }, Members(linker.Type("out/lib.dll", "Lib.OnlyMethods")));
			Assert.Empty(Members(linker.Type("out/lib.dll", "Lib.Nothing")));
			// Only a and b survive of the fields, and only M1 and M2 of the methods, and there is
			// no .ctor because nothing named it. Property P brings its backing field and both
			// accessors. Event E brings its field and its add and remove methods.
			Assert.Equal(new[] { "a", "b", "<P>k__BackingField", "E", "M1", "M2", "get_P", "set_P", "add_E", "remove_E" }, Members(linker.Type("out/lib.dll", "Lib.Members")));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Featured"));
			// Stubbed is named in neither file and nothing calls it, so it must be gone.
			Assert.Null(linker.Type("out/lib.dll", "Lib.Stubbed"));
		}

		[Fact]
		public void ElementsOfADisabledFeatureAreLeftOut()
		{
			var linker = WithLib();
			// Substring(8) cuts the 8 characters of "<linker>" from the string Xml returns. Its
			// assembly element then follows the first one inside a single linker element.
			linker.Write("link.xml", "<linker><assembly fullname=\"lib\" feature=\"whole\"><type fullname=\"Lib.Whole\" /></assembly>" + Xml("", @"
				<type fullname=""Lib.Nothing"" feature=""type"" /><type fullname=""Lib.Featured""><method name=""Tagged"" feature=""member"" /></type>").Substring(8));

			Assert.Equal(0, linker.Link("-d", ".", "-x", "link.xml"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Whole"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Nothing"));
			Assert.Equal(new[] { "Tagged" }, Members(linker.Type("out/lib.dll", "Lib.Featured")));

			// Each disabled feature removes the elements tagged with it, at assembly, type and
			// member level. Lib.Featured's own element has no feature, so the type stays but is
			// emptied, which is why Members is not null here.
			Assert.Equal(0, linker.Link("-d", ".", "-x", "link.xml", "--disable-preserve-feature", "whole", "--disable-preserve-feature", "type", "--disable-preserve-feature", "member"));
			Assert.Null(linker.Type("out/lib.dll", "Lib.Whole"));
			Assert.Null(linker.Type("out/lib.dll", "Lib.Nothing"));
			Assert.Empty(Members(linker.Type("out/lib.dll", "Lib.Featured")));
		}

		[Fact]
		public void AMissingAssemblyFailsUnlessIgnoreIfMissing()
		{
			var linker = WithLib();
			linker.Write("missing.xml", "<linker><assembly fullname=\"nosuch\"><type fullname=\"X\" /></assembly></linker>");
			// Without -d the descriptor names an assembly that cannot be found. The run must exit
			// with 1 and name both the assembly and the link file.
			Assert.Equal(1, linker.Link("-x", "missing.xml"));
			Assert.Contains("Unable to find the file for the assembly named 'nosuch", linker.Output);
			Assert.Contains("specified in link file 'missing.xml'", linker.Output);

			// With ignoreIfMissing set, the same element is skipped and the other file still
			// applies.
			linker.Write("missing.xml", "<linker><assembly fullname=\"nosuch\" ignoreIfMissing=\"1\"><type fullname=\"X\" /></assembly></linker>");
			linker.Write("link.xml", Xml("", "<type fullname=\"Lib.Whole\" />"));
			Assert.Equal(0, linker.Link("-d", ".", "-x", "missing.xml", "-x", "link.xml"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Whole"));
		}

		[Fact]
		public void IgnoreIfUnreferencedAppliesOnlyToAssembliesInTheLink()
		{
			var linker = WithLib();
			linker.Compile("other.dll", "namespace Other { public class Used {} public class KeptByXml {} }");
			linker.Compile("alone.exe", "class App { static void Main() { new Lib.Nothing(); } }", "-r:lib.dll");
			linker.Compile("both.exe", "class App { static void Main() { new Lib.Nothing(); new Other.Used(); } }", "-r:lib.dll", "-r:other.dll");
			// The file is picked up from the desc folder through -f. alone.exe references only
			// lib, so the element for other is ignored and other.dll is not written, while lib's
			// element still keeps Lib.Whole.
			linker.Write("desc/lib.xml", "<linker><assembly fullname=\"other\" ignoreIfUnreferenced=\"1\"><type fullname=\"Other.KeptByXml\" /></assembly>"
				+ "<assembly fullname=\"lib\" ignoreIfUnreferenced=\"1\"><type fullname=\"Lib.Whole\" /></assembly></linker>");

			Assert.Equal(0, linker.Link("-d", ".", "-f", "desc", "-a", "alone.exe"));
			Assert.False(linker.Exists("out/other.dll"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Whole"));

			// both.exe also references other, so Other.KeptByXml is kept although the program
			// never uses it. A separate output folder keeps the first run's results apart.
			Assert.Equal(0, linker.Link("-d", ".", "-f", "desc", "-a", "both.exe", "-o", "both"));
			Assert.NotNull(linker.Type("both/other.dll", "Other.KeptByXml"));
		}

		[Fact]
		public void StubbedMethodsThrowWhenCalled()
		{
			var linker = WithLib();
			// The program calls IfNotUsedUsed normally and then calls Force inside a try, printing
			// the exception message. Force is stubbed even though it is called.
			linker.Compile("app.exe", "class App { static void Main() { Lib.Stubbed.IfNotUsedUsed(); try { Lib.Stubbed.Force(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); } } }", "-r:lib.dll");
			linker.Write("stub.xml", Xml("", @"<type fullname=""Lib.Stubbed"">
				<method name=""Force"" stub=""force"" /><method name=""IfNotUsedUsed"" stub=""ifnotused"" /><method name=""IfNotUsedUnused"" stub=""ifnotused"" /><method name=""ForceUnused"" stub=""force"" />
				<method signature=""System.Void Nope()"" stub=""force"" /></type>"));

			Assert.Equal(0, linker.Link("-d", ".", "-a", "app.exe", "-x", "stub.xml"));
			// This warning must read "M:", while the warning in the first test reads "method:".
			Assert.Contains("Warning: T: Lib.Stubbed; M: System.Void Nope() could not be found", linker.Output);
			// The ifnotused method is called, so its real body runs and prints "real2". The forced
			// stub throws, and its message is printed.
			Assert.Equal("real2\nError: called method that was explicitly stubbed by a link xml file\n", linker.RunProgram("out/app.exe"));
			// Both uncalled methods, whatever their stub mode, must get the throwing body, whose
			// first instruction carries the message string.
			foreach (var unused in linker.Type("out/lib.dll", "Lib.Stubbed").Methods.Where(m => m.Name.EndsWith("Unused")))
				Assert.Equal("Error: called method that was explicitly stubbed by a link xml file", unused.Body.Instructions[0].Operand);
			// Skip(1) passes over the module's <Module> type. ForceBody and UnusedBody go because
			// only stubbed bodies created them, UsedBody stays because a real body still does, and
			// UnusedArg and ForceArg stay as parameter types of the kept stubbed methods.
			Assert.Equal(new[] { "Lib.Stubbed", "Lib.UsedBody", "Lib.UnusedArg", "Lib.ForceArg" }, linker.Read("out/lib.dll").MainModule.Types.Skip(1).Select(t => t.FullName).ToArray());
		}

		[Fact]
		public void MonoApiInfoKeepsTheListedMembers()
		{
			var linker = WithLib();
			// The API info nests assembly, namespace and class, and writes methods as return type,
			// name and parameters without namespaces. Property Q lists only its getter, so set_Q
			// is expected to go while get_Q and the backing field stay.
			linker.Write("api.xml", @"<assemblies><assembly name=""lib""><namespaces><namespace name=""Lib""><classes><class name=""Members"">
				<fields><field name=""c"" /></fields><methods><method name=""Void M3()"" /></methods>
				<properties><property name=""Q""><methods><method name=""Int32 get_Q()"" /></methods></property></properties>
				</class></classes></namespace></namespaces></assembly></assemblies>");

			Assert.Equal(0, linker.Link("-d", ".", "-i", "api.xml"));
			Assert.Equal(new[] { "c", "<Q>k__BackingField", "M3", "get_Q" }, Members(linker.Type("out/lib.dll", "Lib.Members")));
			// Only what the API file lists is rooted, so the unlisted Lib.Whole is removed.
			Assert.Null(linker.Type("out/lib.dll", "Lib.Whole"));
		}

		[Fact]
		public void EmbeddedLinkXmlIsAppliedAndStripped()
		{
			var linker = new Linker();
			linker.Write("embedded.xml", Xml("", "<type fullname=\"Lib.Whole\" />"));
			// The descriptor is embedded under the resource name lib.link.xml. The app uses only
			// Lib.Nothing, so Lib.Whole survives only through that resource.
			linker.Compile("lib.dll", LibSource, "-resource:embedded.xml,lib.link.xml");
			linker.Compile("app.exe", "class App { static void Main() { new Lib.Nothing(); } }", "-r:lib.dll");

			// By default the embedded descriptor is applied and the resource is removed from the
			// output. The next runs use their own folders to keep the resource and to ignore the
			// descriptor.
			Assert.Equal(0, linker.Link("-a", "app.exe"));
			Assert.NotNull(linker.Type("out/lib.dll", "Lib.Whole"));
			Assert.Empty(linker.Read("out/lib.dll").MainModule.Resources);

			Assert.Equal(0, linker.Link("-a", "app.exe", "--disable-strip-resources", "-o", "kept"));
			Assert.Single(linker.Read("kept/lib.dll").MainModule.Resources);

			Assert.Equal(0, linker.Link("-a", "app.exe", "--disable-embedded-link-xml", "-o", "off"));
			Assert.Null(linker.Type("off/lib.dll", "Lib.Whole"));
		}
	}
}
