/*
 * Blocks the run until a marker file in the output directory is deleted, polling once a second. It
 * does nothing when pausing is off or no output directory is set.
 */
using System;
using System.Threading;
using NiceIO;

namespace AlreTro
{
	static class Pauser
	{
		internal const string PauseFileName = "AlreTro-DeleteToResume.txt";
		const int FilePollInterval = 1000;

		internal static void PauseIfEnabled()
		{
			if (!LinkerOptions.EnablePause)
				return;

			Pause();
		}

		internal static void Pause()
		{
			if (LinkerOptions.Out == null)
				return;

			var pauseFile = LinkerOptions.Out.Combine(PauseFileName);
			// Deleting first replaces any marker left from an earlier pause.
			pauseFile.DeleteIfExists();

			pauseFile.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
			Console.WriteLine(string.Format("AlreTro is paused.  To resume, delete {0}", pauseFile));

			while (pauseFile.FileExists())
				Thread.Sleep(FilePollInterval);
		}
	}
}
