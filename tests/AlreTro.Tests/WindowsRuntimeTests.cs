/*
 * Tests handling of Windows Runtime metadata. WithWinmd builds a .winmd with Cecil, a text file
 * beside it as the companion dll, empty facade assemblies, an app that uses nothing from the
 * .winmd, and a descriptor that marks the .winmd windowsruntime and keeps Other with preserve
 * "nothing". The tests check the copy action, trimming, deletion of an unreached .winmd with its
 * companion, and members kept for a projected interface.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	public class WindowsRuntimeTests
	{
		/// <summary>
		/// Writes name.winmd (Windows Runtime metadata) holding ns.IVector`1 with GetAt and Append, ns.Other and
		/// ns.Unused, with a companion name.dll beside it; and the facades a .winmd reader asks for.
		/// </summary>
		static Linker WithWinmd(string name, string ns)
		{
			var linker = new Linker();
			var module = ModuleDefinition.CreateModule(name, new ModuleParameters { Kind = ModuleKind.Dll, Runtime = TargetRuntime.Net_4_0 });
			// This runtime version is what marks the module as Windows Runtime metadata.
			module.RuntimeVersion = "WindowsRuntime 1.4";
			var vector = new TypeDefinition(ns + ".Collections", "IVector`1", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract | TypeAttributes.WindowsRuntime);
			vector.GenericParameters.Add(new GenericParameter("T", vector));
			// Both methods are abstract, return void, take no parameters and have no bodies.
			foreach (var method in new[] { "GetAt", "Append" })
				vector.Methods.Add(new MethodDefinition(method, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot | MethodAttributes.HideBySig, module.TypeSystem.Void));
			module.Types.Add(vector);
			// Other and Unused are sealed classes deriving from Object.
			foreach (var type in new[] { "Other", "Unused" })
				module.Types.Add(new TypeDefinition(ns, type, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.WindowsRuntime, module.TypeSystem.Object));
			module.Write(linker.Path_(name + ".winmd"));
			// The companion holds plain text, not an assembly, so tests can check it is copied as
			// is.
			linker.Write(name + ".dll", "companion");
			// Empty sources give assemblies with no types, present only so their names resolve.
			linker.Compile("System.Runtime.WindowsRuntime.dll", "");
			linker.Compile("System.Runtime.WindowsRuntime.UI.Xaml.dll", "");
			linker.Compile("plain.exe", "class App { static void Main() {} }");
			// Other is kept with no members; Unused is named nowhere.
			linker.Write("win.xml", "<linker><assembly fullname=\"" + name + "\" windowsruntime=\"true\"><type fullname=\"" + ns + ".Other\" preserve=\"nothing\" /></assembly></linker>");
			return linker;
		}

		/// <summary>
		/// Searches the class library's Facades folder and Dir, where the .winmd and the empty
		/// assemblies are.
		/// </summary>
		static int LinkWinmd(Linker linker, params string[] args) => linker.Link(new[] { "-d", Path.Combine(Linker.ClassLibrary, "Facades"), "-d", "." }.Concat(args).ToArray());

		[Fact]
		public void AWinmdIsWrittenAsWinmdWithItsCompanionDll()
		{
			var linker = WithWinmd("Widgets", "Widgets");
			// With the copy action on Widgets, both files come out unchanged.
			Assert.Equal(0, LinkWinmd(linker, "-a", "plain.exe", "-x", "win.xml", "-p", "copy", "-p", "Widgets"));
			Assert.Equal(File.ReadAllBytes(linker.Path_("Widgets.winmd")), File.ReadAllBytes(linker.Path_("out/Widgets.winmd")));
			Assert.Equal("companion", File.ReadAllText(linker.Path_("out/Widgets.dll")));

			Assert.Equal(0, LinkWinmd(linker, "-a", "plain.exe", "-x", "win.xml", "-o", "linked"));
			// When linked, the output stays Windows Runtime metadata, keeps Other, drops Unused
			// and keeps the companion.
			Assert.StartsWith("WindowsRuntime", linker.Read("linked/Widgets.winmd").MainModule.RuntimeVersion);
			Assert.NotNull(linker.Type("linked/Widgets.winmd", "Widgets.Other"));
			Assert.Null(linker.Type("linked/Widgets.winmd", "Widgets.Unused"));
			Assert.True(linker.Exists("linked/Widgets.dll"));
		}

		[Fact]
		public void AWinmdThatNothingReachesIsDeletedWithItsCompanionDll()
		{
			var linker = WithWinmd("Widgets", "Widgets");
			linker.Write("unreached.xml", "<linker><assembly fullname=\"Widgets\" windowsruntime=\"true\" /></linker>");
			// The first run leaves both files in out; the second, where nothing reaches Widgets,
			// must remove them.
			Assert.Equal(0, LinkWinmd(linker, "-a", "plain.exe", "-x", "win.xml", "-p", "copy", "-p", "Widgets"));
			Assert.Equal(0, LinkWinmd(linker, "-a", "plain.exe", "-x", "unreached.xml"));
			Assert.False(linker.Exists("out/Widgets.winmd"));
			Assert.False(linker.Exists("out/Widgets.dll"));
		}

		[Fact]
		public void ATypeImplementingAProjectedInterfaceKeepsTheWindowsRuntimeSide()
		{
			// Naming the module Windows with namespace Windows.Foundation gives IVector`1 the
			// Windows Runtime name that IList<T> projects to.
			var linker = WithWinmd("Windows", "Windows.Foundation");
			linker.Compile("lib.dll", @"using System.Collections; using System.Collections.Generic;
				public class MyList : IList<int> { List<int> l = new List<int>();
					public int this[int i] { get { return l[i]; } set { l[i] = value; } } public int Count { get { return l.Count; } } public bool IsReadOnly { get { return false; } }
					public void Add(int x) { l.Add(x); } public void Clear() {} public bool Contains(int x) { return false; } public void CopyTo(int[] a, int i) {}
					public IEnumerator<int> GetEnumerator() { return l.GetEnumerator(); } IEnumerator IEnumerable.GetEnumerator() { return l.GetEnumerator(); }
					public int IndexOf(int x) { return 0; } public void Insert(int i, int x) {} public bool Remove(int x) { return false; } public void RemoveAt(int i) {}
					public void NotInterface() {} }");
			linker.Compile("app.exe", "class App { static void Main() { new MyList().Add(1); } }", "-r:lib.dll");

			// With the descriptor, both IVector`1 methods are kept, and MyList still loses
			// NotInterface.
			Assert.Equal(0, LinkWinmd(linker, "-a", "app.exe", "-x", "win.xml"));
			Assert.Equal(new[] { "GetAt", "Append" }, linker.Type("out/Windows.winmd", "Windows.Foundation.Collections.IVector`1").Methods.Select(m => m.Name).ToArray());
			var withWindows = linker.Type("out/lib.dll", "MyList").Methods.Select(m => m.Name).ToArray();
			Assert.DoesNotContain("NotInterface", withWindows);

			Assert.Equal(0, LinkWinmd(linker, "-a", "app.exe", "-o", "plain"));
			// Without the descriptor, MyList keeps the same methods in the same order.
			Assert.Equal(withWindows, linker.Type("plain/lib.dll", "MyList").Methods.Select(m => m.Name).ToArray());
		}
	}
}
