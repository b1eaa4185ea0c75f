/*
 * Runs the linker's command line through the test Linker helper and checks exit codes and printed
 * text. It covers the help listing, the version line, reporting of unknown arguments, validation
 * of option combinations and the error when nothing is rooted. It also covers the pause option,
 * where the linker runs as its own process so the test can watch it stop and then release it.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace AlreTro.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void HelpAndNoArgumentsListTheVisibleOptionsAndExitWithOne()
		{
			var linker = new Linker();
			// An explicit --help and an empty argument list are both expected to print the same
			// listing and exit with 1. --skip-unresolved must stay out of that listing even though
			// other options appear in it.
			foreach (var args in new[] { new[] { "--help" }, new string[0] })
			{
				Assert.Equal(1, linker.Run(args));
				Assert.Contains("--search-directory", linker.Output);
				Assert.Contains("Add a directory where the linker will look", linker.Output);
				Assert.DoesNotContain("--skip-unresolved", linker.Output);
			}
		}

		[Fact]
		public void VersionPrintsTheLinkerName()
		{
			var linker = new Linker();
			Assert.Equal(1, linker.Run("--version"));
			Assert.Contains("Unity CIL Linker Version", linker.Output);
		}

		[Fact]
		public void UnknownArgumentsAreListed()
		{
			var linker = new Linker();
			// Both a dashed option the parser does not know and a bare word are expected under the
			// unknown-arguments heading, so leftover positional words count as unknown too.
			Assert.Equal(1, linker.Run("--nosuch", "stray"));
			Assert.Contains("Unknown arguments :", linker.Output);
			Assert.Contains("--nosuch", linker.Output);
			Assert.Contains("stray", linker.Output);
		}

		[Fact]
		public void LegacyGuidOptionNamesItsReplacement()
		{
			var linker = new Linker();
			// The old -g form is only required to fail with a nonzero code, and its message must
			// point to --disable-regen-guid.
			Assert.NotEqual(0, linker.Run("-g", "true"));
			Assert.Contains("--disable-regen-guid", linker.Output);
		}

		[Fact]
		public void ProfileAndEditorOptionsAreValidated()
		{
			var linker = new Linker();
			// The checks run in order on one instance: editor options without a profile, the net20
			// profile with --aggressive, and a profile name that is not listed, where the message
			// must offer unityaot. The last run has a valid architecture and platform, so it
			// passes validation and fails only for lack of a root.
			Assert.NotEqual(0, linker.Run("--use-editor-options"));
			Assert.Contains("--dotnetprofile is required when --use-editor-options", linker.Output);
			Assert.NotEqual(0, linker.Run("--dotnetprofile=net20", "--aggressive"));
			Assert.Contains("not supported with the legacy mono profile", linker.Output);
			Assert.NotEqual(0, linker.Run("--dotnetprofile=nosuch"));
			Assert.Contains("unityaot", linker.Output);
			Assert.Equal(1, linker.Run("--architecture=x64", "--platform=android", "-o", "out"));
			Assert.Contains("No resolver was created", linker.Output);
		}

		[Fact]
		public void NoRootNamesTheRootOptionsThenTheHelp()
		{
			var linker = new Linker();
			// An output folder alone is not enough. The error must name the root options, and the
			// help listing must follow it.
			Assert.Equal(1, linker.Run("-o", "out"));
			Assert.Contains("Error: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", linker.Output);
			Assert.Contains("--search-directory", linker.Output);
		}

		[Fact]
		public void PauseWaitsForTheMarkerInANewOutputFolderAtTheStartAndTheEnd()
		{
			var linker = new Linker().WithApp();
			var marker = linker.Path_("out/AlreTro-DeleteToResume.txt");
			using (var process = linker.StartLink("-a", "app.exe", "--enable-pause"))
			{
				// The first pause must come before out/app.exe exists and the second after it, so
				// outputWritten goes from false to true. Deleting the marker after each check lets
				// the linker continue.
				foreach (var outputWritten in new[] { false, true })
				{
					// Polls every 100 ms for the marker. A process that exits before writing it
					// fails the test instead of leaving the loop waiting forever.
					while (!File.Exists(marker))
					{
						Assert.False(process.HasExited);
						Thread.Sleep(100);
					}
					Assert.Equal(outputWritten, linker.Exists("out/app.exe"));
					File.Delete(marker);
				}
				Assert.True(process.WaitForExit(60000));
				Assert.Equal(0, process.ExitCode);
			}
			// The linked program must still run and print its shape line after the pauses.
			Assert.Contains("Shape:square", linker.RunProgram("out/app.exe"));
		}
	}
}
