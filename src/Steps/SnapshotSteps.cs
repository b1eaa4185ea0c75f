using System;
using System.IO;
using NiceIO;

namespace AlreTro.Steps
{
	/// <summary>
	/// Records, under the snapshot folder, the arguments as given, each input assembly the run
	/// loaded and each link xml file given.
	/// </summary>
	public class CaptureInputSnapshot : BaseUnityStep
	{
		private readonly string[] _originalArguments;

		public CaptureInputSnapshot(string[] originalArguments)
		{
			_originalArguments = originalArguments;
		}

		protected override void Process()
		{
			var snapshot = Context.SnapshotOutputDirectory.EnsureDirectoryExists();
			snapshot.Combine("arguments.txt").WriteAllText(string.Join(Environment.NewLine, _originalArguments));

			var input = snapshot.Combine("input").EnsureDirectoryExists();
			foreach (var assembly in Context.GetAssemblies())
				File.Copy(assembly.MainModule.FileName, input.Combine(Path.GetFileName(assembly.MainModule.FileName)), true);

			if (LinkerOptions.IncludeLinkXml == null)
				return;
			var linkXml = snapshot.Combine("linkxml").EnsureDirectoryExists();
			foreach (var file in LinkerOptions.IncludeLinkXml)
				File.Copy(file, linkXml.Combine(file.FileName), true);
		}
	}

	/// <summary>
	/// Copies the output directory, as the link left it, under the snapshot folder.
	/// </summary>
	public class CaptureOutputSnapshot : BaseUnityStep
	{
		protected override void Process()
		{
			CopyDirectory(Context.OutputDirectory, Context.SnapshotOutputDirectory.Combine("output"));
		}

		static void CopyDirectory(string source, NPath destination)
		{
			destination.EnsureDirectoryExists();
			foreach (var file in Directory.GetFiles(source))
				File.Copy(file, destination.Combine(Path.GetFileName(file)), true);
			foreach (var directory in Directory.GetDirectories(source))
				CopyDirectory(directory, destination.Combine(Path.GetFileName(directory)));
		}
	}
}
