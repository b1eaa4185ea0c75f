/*
 * Locates the linker descriptor folders relative to the running linker assembly: the root folder
 * sits beside the folder that holds that assembly, with Default and Aggressive subfolders chosen
 * by the aggressive flag. DirectoriesFor lists the subfolders that apply to a runtime and profile,
 * most specific first, and ends with the base folder itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
	public static class DescriptorDirectoryUtils
	{
		public const string RootDirectoryName = "LinkerDescriptors";
		public const string DefaultDirectoryName = "Default";
		public const string AggressiveDirectoryName = "Aggressive";
		public const string MonoDirectoryName = "mono";
		public const string Net20DirectoryName = "20";
		public const string Net45DirectoryName = "45";
		static NiceIO.NPath LinkerExecutableDirectory
		{
			get
			{
				// CodeBase is a file URI to the assembly itself, so this path names a file. A '#'
				// in the path lands in the URI fragment, so it is appended back here.
				var uri = new Uri(typeof(LinkerOptions).Assembly.CodeBase);
				var path = uri.LocalPath;
				if (!string.IsNullOrEmpty(uri.Fragment))
					path += Uri.UnescapeDataString(uri.Fragment);
				return path.ToNPath();
			}
		}

		public static NiceIO.NPath RootDirectory
		{
			get { return LinkerExecutableDirectory.Parent.Parent.Combine(RootDirectoryName); }
		}

		static NiceIO.NPath DefaultDirectory
		{
			get { return RootDirectory.Combine(DefaultDirectoryName); }
		}

		static NiceIO.NPath AggressiveDirectory
		{
			get { return RootDirectory.Combine(AggressiveDirectoryName); }
		}

		public static NiceIO.NPath BaseDirectoryFor(bool aggressive)
		{
			return aggressive ? AggressiveDirectory : DefaultDirectory;
		}

		public static IEnumerable<NiceIO.NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, bool aggressive)
		{
			var root = aggressive ? AggressiveDirectory : DefaultDirectory;

			// Subfolders are yielded only if they exist, but the base folder is always yielded
			// last, whether or not it exists.
			if (runtime == DotnetRuntime.Mono && root.Combine(MonoDirectoryName).DirectoryExists())
			{
				yield return root.Combine(MonoDirectoryName);
			}

			if (profile.IsProfileForNewMono && root.Combine(Net45DirectoryName).DirectoryExists())
			{
				yield return root.Combine(Net45DirectoryName);
			}

			if (!profile.IsProfileForNewMono && root.Combine(Net20DirectoryName).DirectoryExists())
			{
				yield return root.Combine(Net20DirectoryName);
			}

			yield return root;
		}
	}
}
