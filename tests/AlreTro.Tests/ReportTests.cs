/*
 * Checks report and dependency-dump files by reading the "edge" elements of their XML. In each
 * edge, attribute "b" names the user and "e" the item it uses.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AlreTro.Tests
{
	public class ReportTests
	{
		static XElement[] Edges(string path)
		{
			// Decompresses when the path ends in ".gz"; both streams are disposed by the using
			// blocks.
			using (var file = File.OpenRead(path))
			using (var stream = path.EndsWith(".gz") ? (Stream)new GZipStream(file, CompressionMode.Decompress) : file)
				return XDocument.Load(stream).Root.Elements("edge").ToArray();
		}

		/// <summary>
		/// Exact string match on both attributes.
		/// </summary>
		static bool HasEdge(XElement[] edges, string user, string used) => edges.Any(e => (string)e.Attribute("b") == user && (string)e.Attribute("e") == used);

		[Fact]
		public void ReportWritesTheDependencyGraphAndTheLogs()
		{
			var linker = new Linker().WithApp();
			Assert.Equal(0, linker.Link("-a", "app.exe", "--enable-report"));
			var edges = Edges(linker.Path_("out/linkreport.xml.gz"));
			// --enable-report writes the graph both gzipped and plain, with the same number of
			// edges.
			Assert.Equal(edges.Length, Edges(linker.Path_("out/linkreport.xml")).Length);
			Assert.True(HasEdge(edges, "ResolveFromAssemblyStep: app.exe", "App"));
			Assert.True(HasEdge(edges, "System.Void App::Main()", "System.Void Lib.Counter::Inc()"));
			Assert.Contains("$.get(\"linkreport.xml\"", File.ReadAllText(linker.Path_("out/linkreport.html")));
			// The log lists the assembly name, a dashed line, then kept attribute types.
			Assert.Contains("lib\n----------------------------\nLib.NoteAttribute", File.ReadAllText(linker.Path_("out/KeptAttributes.log")));
			var sweep = File.ReadAllText(linker.Path_("out/SweepReport.log"));
			Assert.Contains("Assembly: lib", sweep);
			// The sweep log indents removed types by four spaces and removed members by eight.
			Assert.Contains("    Lib.Unreached", sweep);
			Assert.Contains("        NeverCalled", sweep);
			// Run without "-o", so the report is expected under "output" instead of "out".
			Assert.Equal(0, linker.Run("-a", "app.exe", "-d", Linker.ClassLibrary, "-l", "none", "--enable-report"));
			Assert.NotEmpty(Edges(linker.Path_("output/linkreport.xml.gz")));
		}

		[Fact]
		public void ReportReadsTheDependenciesFileGiven()
		{
			var linker = new Linker().WithApp();
			// The given name is used for the graph file and in the HTML's load call.
			Assert.Equal(0, linker.Link("-a", "app.exe", "--enable-report", "--dependencies-file=deps.xml"));
			Assert.NotEmpty(Edges(linker.Path_("out/deps.xml")));
			Assert.Contains("$.get(\"deps.xml\"", File.ReadAllText(linker.Path_("out/linkreport.html")));
		}

		[Fact]
		public void DumpDependenciesWritesTheDefaultOrTheGivenFile()
		{
			var linker = new Linker().WithApp();
			Assert.Equal(0, linker.Link("-a", "app.exe", "--dump-dependencies"));
			Assert.NotEmpty(Edges(linker.Path_("out/linker-dependencies.xml.gz")));
			Assert.Equal(0, linker.Link("-a", "app.exe", "--dump-dependencies", "--dependencies-file=named.xml", "-o", "named"));
			Assert.NotEmpty(Edges(linker.Path_("named/named.xml")));
			// A given dependencies file replaces the default name rather than adding to it.
			Assert.False(linker.Exists("named/linker-dependencies.xml.gz"));
		}

		[Fact]
		public void ReducedTracingKeepsOnlyEdgesBetweenMetadata()
		{
			var linker = new Linker().WithApp();
			Assert.Equal(0, linker.Link("-a", "app.exe", "--dump-dependencies"));
			var full = Edges(linker.Path_("out/linker-dependencies.xml.gz"));
			Assert.Equal(0, linker.Link("-a", "app.exe", "--dump-dependencies", "--reduced-tracing", "-o", "reduced"));
			var reduced = Edges(linker.Path_("reduced/linker-dependencies.xml.gz"));
			// Inclusive range: at least one edge, and strictly fewer than the full trace.
			Assert.InRange(reduced.Length, 1, full.Length - 1);
			Assert.True(HasEdge(full, "ResolveFromAssemblyStep: app.exe", "App"));
			// Edges that start from a linker step are dropped, leaving only edges between metadata
			// items.
			Assert.DoesNotContain(reduced, e => ((string)e.Attribute("b")).Contains("ResolveFromAssemblyStep"));
		}
	}
}
