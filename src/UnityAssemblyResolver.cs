/*
 * Resolves assemblies by simple name through a cache keyed on that name. When unresolved
 * references are ignored, it remembers names that failed so they are not searched again.
 * Assemblies registered through CacheAssembly also add their own folder to the search path. The
 * default "." and "bin" search directories are dropped at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace AlreTro
{
	public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver, IAssemblyResolver, IDisposable
	{
		private HashSet<string> _unresolvedAssemblies;
		public UnityAssemblyResolver()
		{
			RemoveSearchDirectory(".");
			RemoveSearchDirectory("bin");
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			AssemblyDefinition assemblyDefinition;
			if (!base.AssemblyCache.TryGetValue(name.Name, out assemblyDefinition))
			{
				// A name that failed before is skipped, so the method returns null without
				// searching again.
				if (_unresolvedAssemblies == null || !_unresolvedAssemblies.Contains(name.Name))
				{
					try
					{
						assemblyDefinition = base.Resolve(name, parameters);
						base.AssemblyCache.Add(name.Name, assemblyDefinition);
					}
					catch (AssemblyResolutionException)
					{
						// With IgnoreUnresolved set, the failure is recorded and null is returned,
						// because assemblyDefinition still holds the null left by TryGetValue.
						if (!base.IgnoreUnresolved)
						{
							throw;
						}
						if (_unresolvedAssemblies == null)
						{
							_unresolvedAssemblies = new HashSet<string>();
						}
						_unresolvedAssemblies.Add(name.Name);
					}
				}
			}
			return assemblyDefinition;
		}

		/// <summary>
		/// The first assembly cached under a name wins; a later one with the same simple name gets
		/// the cached instance back.
		/// </summary>
		public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
			AssemblyDefinition assemblyDefinition;
			if (base.AssemblyCache.TryGetValue(assembly.Name.Name, out assemblyDefinition))
			{
				return assemblyDefinition;
			}
			base.AssemblyCache.Add(assembly.Name.Name, assembly);
			// Referenced assemblies that sit next to an explicitly loaded one can then be found.
			base.AddSearchDirectory(System.IO.Path.GetDirectoryName(assembly.MainModule.FileName));
			return assembly;
		}

		public bool IsAssemblyCached(AssemblyNameReference assemblyName)
		{
			return base.AssemblyCache.ContainsKey(assemblyName.Name);
		}

		IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
		{
			return base.GetSearchDirectories().Select(d => new NPath(d));
		}

		/// <summary>
		/// Windows Runtime names pass through unchanged; any other name gives the resolved
		/// assembly's name, or null when it could not be resolved.
		/// </summary>
		public AssemblyNameReference ResolveName(AssemblyNameReference name)
		{
			if (name.IsWindowsRuntime)
			{
				return name;
			}
			return Resolve(name)?.Name;
		}
	}
}
