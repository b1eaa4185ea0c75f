/*
 * Checks --enable-snapshot: each link makes a new subfolder holding arguments.txt, the input
 * assemblies, the link.xml files and the outputs, placed under --snapshot-out or else under
 * AlreTro/Snapshots in the system temp folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
	public class SnapshotTests
	{
		[Fact]
		public void EachRunCopiesItsInputsAndOutputsToANewFolder()
		{
			var linker = new Linker().WithApp();
			linker.Write("link.xml", "<linker />");
			Assert.Equal(0, linker.Link("-a", "app.exe", "-x", "link.xml", "--enable-snapshot", "--snapshot-out=snaps"));
			// Single holds because the linker's folder is new.
			var snapshot = Directory.GetDirectories(linker.Path_("snaps")).Single();
			Assert.Contains("--snapshot-out=snaps", File.ReadAllLines(Path.Combine(snapshot, "arguments.txt")));
			// mscorlib is among the inputs because it was resolved from the search folder.
			Assert.Equal(new[] { "app.exe", "lib.dll", "lib2.dll", "mscorlib.dll" }, Directory.GetFiles(Path.Combine(snapshot, "input")).Select(Path.GetFileName).OrderBy(f => f).ToArray());
			Assert.True(File.Exists(Path.Combine(snapshot, "linkxml", "link.xml")));
			Assert.Equal(File.ReadAllBytes(linker.Path_("out/lib.dll")), File.ReadAllBytes(Path.Combine(snapshot, "output", "lib.dll")));

			Assert.Equal(0, linker.Link("-a", "app.exe", "--enable-snapshot", "--snapshot-out=snaps"));
			// A second run adds a folder rather than reusing the first.
			Assert.Equal(2, Directory.GetDirectories(linker.Path_("snaps")).Length);
		}

		[Fact]
		public void WithoutSnapshotOutTheFolderIsUnderTheSystemTemp()
		{
			var linker = new Linker().WithApp();
			var snapshots = Path.Combine(Path.GetTempPath(), "AlreTro", "Snapshots");
			// The temp folder is shared, so the new snapshot is found as the difference from the
			// earlier listing and then deleted.
			var before = Directory.Exists(snapshots) ? Directory.GetDirectories(snapshots) : new string[0];
			Assert.Equal(0, linker.Link("-a", "app.exe", "--enable-snapshot"));
			var made = Directory.GetDirectories(snapshots).Except(before).Single();
			Assert.True(File.Exists(Path.Combine(made, "output", "app.exe")));
			Directory.Delete(made, true);
		}
	}
}
