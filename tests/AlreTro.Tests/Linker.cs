/*
 * Drives the built linker executable under Mono for tests. Each instance owns a new folder under
 * the system temp path, where it compiles C# sources with mcs, runs the linker or a produced
 * program, and reads outputs back with Mono.Cecil. Helper paths are relative to Dir through Path_.
 * Processes also start in Dir, so relative linker arguments name the same files. Link puts the
 * class library search folder, output folder "out" and "-l none" ahead of the caller's arguments;
 * tests pass a later "-o" to write elsewhere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Tests
{
	/// <summary>
	/// Runs the built AlreTro.exe under Mono in a fresh folder, with inputs compiled by mcs.
	/// </summary>
	public class Linker
	{
		/// <summary>
		/// Folder of the running runtime's mscorlib; used as the framework search directory and as
		/// the size reference for trimmed output.
		/// </summary>
		public static readonly string ClassLibrary = Path.GetDirectoryName(typeof(object).Assembly.Location);

		/// <summary>
		/// Resolved once, when the class is first used.
		/// </summary>
		static readonly string Exe = FindExe();

		/// <summary>
		/// The "N" format gives 32 hex digits with no dashes, so each instance gets its own folder;
		/// nothing here deletes it.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Combined stdout and stderr of the last Run call; empty until then.
		/// </summary>
		public string Output = "";

		public Linker()
		{
			Directory.CreateDirectory(Dir);
		}

		static string FindExe()
		{
			// Walks up from the test base directory until a folder holds AlreTro.sln; if none
			// does, dir becomes null at the root and Path.Combine throws.
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "AlreTro.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			// Points at the Debug net48 build; whether it exists is not checked here.
			return Path.Combine(dir, "src", "bin", "Debug", "net48", "AlreTro.exe");
		}

		public string Path_(string name) => Path.Combine(Dir, name);

		public string Write(string name, string text)
		{
			// Creates parent folders so names such as "v1/lib.dll" can be written.
			Directory.CreateDirectory(Path.GetDirectoryName(Path_(name)));
			File.WriteAllText(Path_(name), text);
			return Path_(name);
		}

		/// <summary>Compiles source into name (.dll or .exe) with mcs; extra are mcs options.</summary>
		public string Compile(string name, string source, params string[] extra)
		{
			// The source sits beside the output with a .cs extension; for example "v1/lib.dll"
			// gives "v1/lib.cs".
			var src = Write(Path.ChangeExtension(name, ".cs"), source);
			// Only a ".exe" name builds an executable; any other name builds a library.
			var target = name.EndsWith(".exe") ? "exe" : "library";
			// Extra options come first and are not quoted; mcs runs in Dir, so relative references
			// such as "-r:lib2.dll" resolve there.
			var result = Start("mcs", Dir, string.Join(" ", extra.Concat(new[] { "-target:" + target, "-out:" + Quote(Path_(name)), Quote(src) })));
			if (result.Item1 != 0)
				throw new Exception("mcs failed: " + result.Item2);
			return Path_(name);
		}

		/// <summary>Runs AlreTro with args in Dir; returns the exit code, and keeps what it printed in Output.</summary>
		public int Run(params string[] args)
		{
			// Each argument, Exe included, is wrapped in quotes so paths with spaces stay one
			// argument.
			var result = Start("mono", Dir, string.Join(" ", new[] { Exe }.Concat(args).Select(Quote)));
			Output = result.Item2;
			return result.Item1;
		}

		/// <summary>Runs a program under Mono and returns what it printed.</summary>
		public string RunProgram(string path) => Start("mono", Path.GetDirectoryName(Path_(path)), Quote(Path_(path))).Item2;

		/// <summary>
		/// Same as Run, with the defaults from LinkArgs placed first.
		/// </summary>
		public int Link(params string[] args) => Run(LinkArgs(args));

		/// <summary>Starts AlreTro linking as Link does, without waiting for it to end.</summary>
		public Process StartLink(params string[] args) => Process.Start(Info("mono", Dir, string.Join(" ", new[] { Exe }.Concat(LinkArgs(args)).Select(Quote))));

		/// <summary>
		/// For example, Link("-a", "app.exe") runs: mono AlreTro.exe -d &lt;ClassLibrary&gt; -o out
		/// -l none -a app.exe.
		/// </summary>
		static string[] LinkArgs(string[] args) => new[] { "-d", ClassLibrary, "-o", "out", "-l", "none" }.Concat(args).ToArray();

		/// <summary>
		/// Reads the bytes first, so no file handle stays open while the definition is used and a
		/// later link may overwrite the file.
		/// </summary>
		public AssemblyDefinition Read(string path) => AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path_(path))));

		/// <summary>
		/// Returns null when the module has no type of that name, which the tests rely on to check
		/// removal.
		/// </summary>
		public TypeDefinition Type(string path, string fullName) => Read(path).MainModule.GetType(fullName);

		/// <summary>
		/// True for either a file or a folder.
		/// </summary>
		public bool Exists(string path) => File.Exists(Path_(path)) || Directory.Exists(Path_(path));

		static string Quote(string s) => "\"" + s + "\"";

		static Tuple<int, string> Start(string program, string dir, string args)
		{
			using (var process = Process.Start(Info(program, dir, args)))
			{
				// Stderr is drained asynchronously while stdout is read, so neither pipe can fill
				// and stall the child.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Output is all of stdout followed by all of stderr, not interleaved.
				return Tuple.Create(process.ExitCode, output + error.Result);
			}
		}

		/// <summary>
		/// Redirection needs UseShellExecute false.
		/// </summary>
		static ProcessStartInfo Info(string program, string dir, string args) => new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };

		/// <summary>
		/// Library types reached in different ways by AppSource, plus Counter.NeverCalled,
		/// Counter.Unused and Unreached (which alone uses lib2), which the app never touches.
		/// </summary>
		public const string LibSource = @"
using System;
namespace Lib {
	public interface IShape { double Area(); string Name(); }
	public abstract class Shape : IShape { public abstract double Area(); public virtual string Name() { return ""shape""; } public override string ToString() { return ""Shape:"" + Name(); } }
	public class Square : Shape { public double Side; public Square(double s) { Side = s; } public override double Area() { return Side * Side; } public override string Name() { return ""square""; } }
	[AttributeUsage(AttributeTargets.All)] public class NoteAttribute : Attribute { public NoteAttribute(string s) {} }
	[Note(""used"")] public class Counter { static int created; static Counter() { created = 1; } public int Value; public int Unused; public void Inc() { Value++; } public void NeverCalled() {} public static int Created { get { return created; } } }
	public class Unreached { public void M() { new Lib2.Extra(); } }
	public class Base { public virtual void Hook() {} }
	public class Derived : Base { public override void Hook() {} }
	public struct Pair { public int A; public int B; }
	public class Item {}
	public class ByName {}
	public class Disposable : IDisposable { public void Dispose() { Console.WriteLine(""disposed""); } public void Other() {} }
}";

		/// <summary>
		/// Reaches Lib through an interface call, a ToString override, a static property with a
		/// static constructor, a using block, a generic argument, and for ByName only a type name
		/// string.
		/// </summary>
		public const string AppSource = @"
using System; using Lib;
class App { static void Main() {
	IShape s = new Square(3); Console.WriteLine(s.Area()); Console.WriteLine(s);
	var c = new Counter(); c.Inc(); Console.WriteLine(c.Value + "" "" + Counter.Created);
	using (new Disposable()) {}
	new Derived(); Console.WriteLine(new Pair().A + "" "" + new System.Collections.Generic.List<Item>().Count);
	Console.WriteLine(Type.GetType(""Lib.ByName, lib"") != null);
} }";

		/// <summary>lib2.dll, lib.dll and app.exe from LibSource and AppSource.</summary>
		public Linker WithApp()
		{
			// Order matters: lib.dll references lib2.dll, and app.exe references lib.dll.
			Compile("lib2.dll", "namespace Lib2 { public class Extra {} }");
			Compile("lib.dll", LibSource, "-r:lib2.dll");
			Compile("app.exe", AppSource, "-r:lib.dll");
			return this;
		}
	}
}
