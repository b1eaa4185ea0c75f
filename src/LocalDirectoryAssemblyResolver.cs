/*
 * Resolves assembly references by looking for matching files in the directories from
 * GetSearchDirectories and reading them with Mono.Cecil. Every Resolve overload ends in the
 * overload that takes a name and parameters, which tries the directories, then the ResolveFailure
 * event, and throws AssemblyResolutionException if both come up empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
	public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
	{
		internal ReaderParameters ReaderParameters { get; set; }

		/// <summary>
		/// Uses fresh ReaderParameters rather than the ReaderParameters property.
		/// </summary>
		public virtual AssemblyDefinition Resolve(string fullName)
		{
			return Resolve(fullName, new ReaderParameters());
		}

		public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
		{
			if (fullName == null)
				throw new ArgumentNullException("fullName");

			return Resolve(AssemblyNameReference.Parse(fullName), parameters);
		}

		public event AssemblyResolveEventHandler ResolveFailure;

		AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
		{
			// Putting this resolver on the parameters lets Cecil resolve the read module's own
			// references here as well. The caller's parameters object is changed in place.
			if (parameters.AssemblyResolver == null)
				parameters.AssemblyResolver = this;

			return ModuleDefinition.ReadModule(file, parameters).Assembly;
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return Resolve(name, ReaderParameters ?? new ReaderParameters());
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			if (parameters == null)
				parameters = ReaderParameters ?? new ReaderParameters();

			var assembly = SearchDirectory(name, GetSearchDirectories(), parameters);
			if (assembly != null)
				return assembly;

			if (ResolveFailure != null)
			{
				assembly = ResolveFailure(this, name);
				if (assembly != null)
					return assembly;
			}

			throw new AssemblyResolutionException(name);
		}

		protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
		{
			// Within each directory, the extensions are tried in order. For name Foo and
			// directories A, B the order is A/Foo.exe, A/Foo.dll, B/Foo.exe, B/Foo.dll. Files that
			// exist but are not valid images are skipped.
			var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
			foreach (var directory in directories)
			{
				foreach (var extension in extensions)
				{
					string file = Path.Combine(directory, name.Name + extension);
					if (!File.Exists(file))
						continue;
					try
					{
						return GetAssembly(file, parameters);
					}
					catch (BadImageFormatException)
					{
						continue;
					}
				}
			}

			return null;
		}
	}
}
