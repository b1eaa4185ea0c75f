/*
 * Link context with Unity-specific state shared by the pipeline steps. It wires one
 * UnityAssemblyResolver into reading, resolving and Windows Runtime projections. It collects
 * unresolved types and methods, and finds link XML files in descriptor directories. It also sets
 * up the snapshot directory and loads assemblies into the resolver cache. Its Annotations and
 * Tracer are the Unity types made by UnityUnintializedContextFactory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
	public class UnityLinkContext : LinkContext, IAssemblyLoader
	{
		private readonly UnityAssemblyResolver _unityResolver;
		private WindowsRuntimeProjections _windowsRuntimeProjections;
		private HashSet<TypeReference> _unresolvedTypes;
		private HashSet<MethodReference> _unresolvedMethods;
		private readonly AssemblyDependenciesComponent _assemblyDependencies;
		internal const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";

		public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) :
			this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
		{
		}

		/// <summary>
		/// The same resolver serves as assembly resolver, metadata resolver base and projection
		/// source, so every lookup shares one cache.
		/// </summary>
		public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) :
			base(pipeline, resolver, new ReaderParameters
			{
				AssemblyResolver = resolver,
				MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
				ApplyWindowsRuntimeProjections = true,
			}, new UnityUnintializedContextFactory())
		{
			_unityResolver = resolver;
			_assemblyDependencies = new AssemblyDependenciesComponent();
			// The comparers decide which references count as duplicates, so each unresolved type
			// or method is stored once.
			_unresolvedTypes = new HashSet<TypeReference>(typeComparer);
			_unresolvedMethods = new HashSet<MethodReference>(methodComparer);

			// The resolver then reads assemblies with the same parameters as the context,
			// including Windows Runtime projections.
			resolver.ReaderParameters = ReaderParameters;
		}

		public WindowsRuntimeProjections WindowsRuntimeProjections
		{
			get
			{
				// Created on first use and then reused.
				if (_windowsRuntimeProjections == null)
					_windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);
				return _windowsRuntimeProjections;
			}
		}

		/// <summary>
		/// The cast holds because the factory builds a UnityAnnotationStore.
		/// </summary>
		public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;

		public new UnityTracer Tracer => (UnityTracer)base.Tracer;

		public NPath[] DescriptorDirectories { get; set; }
		public IEnumerable<TypeReference> UnresolvedTypes => _unresolvedTypes;
		public IEnumerable<MethodReference> UnresolvedMethods => _unresolvedMethods;

		public AssemblyDependenciesComponent AssemblyDependencies => _assemblyDependencies;
		public HashSet<string> DontPreserveFeatures { get; set; }
		public NPath SnapshotOutputDirectory { get; private set; }
		public DotnetRuntime DotnetRuntime { get; set; }
		public RuntimeProfile DotnetProfile { get; set; }
		public Architecture Architecture { get; set; }
		public RuntimePlatform Platform { get; set; }

		public void AddUnresolvedType(TypeReference type)
		{
			_unresolvedTypes.Add(type);
		}

		public void AddUnresolvedMethod(MethodReference method)
		{
			_unresolvedMethods.Add(method);
		}

		/// <summary>
		/// Returns the XML files whose name matches a loaded assembly, for example "Foo.xml" for
		/// assembly Foo; an empty or missing directory list gives none.
		/// </summary>
		public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
		{
			if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
				return Enumerable.Empty<NPath>();

			var assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));
			return DescriptorDirectories.SelectMany(d => d.Files("*.xml")).Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
		}

		public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
		{
			// References come from AssemblyDependencies, and each is resolved through the context.
			return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).ToList();
		}

		public void SetupSnapshotOutput(string userDefinedOutput)
		{
			NPath outputDirectory;

			if (!string.IsNullOrEmpty(userDefinedOutput))
				outputDirectory = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath();
			else
				outputDirectory = NPath.SystemTemp.Combine(DefaultSnapshotDirectoryUnderTemp);

			outputDirectory.EnsureDirectoryExists();

			// A random file name with its dot removed, for example "ab12cd34.xyz" becoming
			// "ab12cd34xyz", gives each run its own subfolder, emptied before use.
			SnapshotOutputDirectory = outputDirectory.Combine(Path.GetRandomFileName().Replace(".", "")).DeleteContents();
		}

		public bool HasAssembly(string name)
		{
			return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
		}

		/// <summary>
		/// Copies the annotated assemblies into a new array, so callers cannot change the store
		/// through it.
		/// </summary>
		public override AssemblyDefinition[] GetAssemblies()
		{
			var collection = Annotations.GetAssemblies();
			var assemblies = new AssemblyDefinition[collection.Count];
			collection.CopyTo(assemblies, 0);
			return assemblies;
		}

		public AssemblyDefinition Load(string name)
		{
			AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
			// Registering the assembly lets the resolver find it by name and search its folder.
			_unityResolver.CacheAssembly(assembly);

			// Symbols and the assembly action are set only on the first sight of an assembly.
			if (SeenFirstTime(assembly))
			{
				SafeReadSymbols(assembly);
				SetAction(assembly);
			}

			return assembly;
		}
	}
}
