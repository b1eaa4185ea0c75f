// Stand-in for the Unity.IL2CPP.Common, Unity.IL2CPP.Common.Profiles, Unity.IL2CPP and
// Unity.IL2CPP.Metadata libraries (no registry serves them): the profiles, targets, resolver
// interfaces, comparers and metadata helpers that AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
	public class RuntimeProfile
	{
		readonly string _name;

		public RuntimeProfile(string name, bool isProfileForNewMono)
		{
			_name = name;
			IsProfileForNewMono = isProfileForNewMono;
		}

		public bool IsProfileForNewMono { get; }

		/// <summary>The class-library folder of the running Mono.</summary>
		public IEnumerable<NPath> SearchDirectories
		{
			get { yield return Path.GetDirectoryName(typeof(object).Assembly.Location).ToNPath(); }
		}

		public override string ToString() => _name;
	}

	public class UnityAotProfile : RuntimeProfile
	{
		public UnityAotProfile() : base("unityaot", true) { }
	}

	public static class Profile
	{
		static readonly string[] KnownProfiles = { "unityaot", "unityjit", "net20" };

		public static RuntimeProfile GetRuntimeProfile(string name)
		{
			switch (name.ToLowerInvariant())
			{
				case "unityaot":
					return new UnityAotProfile();
				case "unityjit":
					return new RuntimeProfile("unityjit", true);
				case "net20":
					return new RuntimeProfile("net20", false);
			}
			throw new ArgumentException(string.Format("Unknown profile `{0}`. Known profiles are: {1}", name, string.Join(", ", KnownProfiles)));
		}
	}
}

namespace Unity.IL2CPP.Common
{
	public abstract class Architecture
	{
		public abstract string Name { get; }
	}

	public class x86Architecture : Architecture { public override string Name => "x86"; }
	public class x64Architecture : Architecture { public override string Name => "x64"; }
	public class ARMv7Architecture : Architecture { public override string Name => "armv7"; }
	public class ARM64Architecture : Architecture { public override string Name => "arm64"; }

	public abstract class RuntimePlatform
	{
		public abstract string Name { get; }
		public virtual bool SupportsCom => false;
	}

	public class AndroidRuntimePlatform : RuntimePlatform { public override string Name => "Android"; }
	public class iOSRuntimePlatform : RuntimePlatform { public override string Name => "iOS"; }
	public class LinuxRuntimePlatform : RuntimePlatform { public override string Name => "Linux"; }

	public class WindowsDesktopRuntimePlatform : RuntimePlatform
	{
		public override string Name => "WindowsDesktop";
		public override bool SupportsCom => true;
	}

	public static class OptionsHelpers
	{
		/// <summary>
		/// Creates the concrete subclass of T whose name (nameOf) matches value, ignoring case.
		/// </summary>
		public static T CreateInstanceWithName<T>(string value, Func<T, string> nameOf)
		{
			var instances = typeof(T).Assembly.GetTypes()
				.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (T)Activator.CreateInstance(t))
				.ToList();
			foreach (var instance in instances)
			{
				if (string.Equals(nameOf(instance), value, StringComparison.OrdinalIgnoreCase))
					return instance;
			}
			throw new ArgumentException(string.Format("Unknown {0} `{1}`. Valid values are: {2}", typeof(T).Name, value, string.Join(", ", instances.Select(nameOf))));
		}
	}

	public interface IAssemblyResolver
	{
		IEnumerable<NPath> GetSearchDirectories();
	}

	public interface IAssemblyLoader
	{
		AssemblyDefinition Load(string name);
	}

	public class AssemblyDependenciesComponent
	{
		/// <summary>The assembly names that the assembly's modules reference.</summary>
		public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(m => m.AssemblyReferences);
		}
	}

	public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
	{
		public static bool AreEqual(TypeReference x, TypeReference y)
		{
			if (x == null || y == null)
				return x == y;
			return x.FullName == y.FullName;
		}

		public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y);
		public int GetHashCode(TypeReference obj) => obj.FullName.GetHashCode();
	}

	public class MethodReferenceComparer : IEqualityComparer<MethodReference>
	{
		/// <summary>Name, return type, parameter types and generic arity.</summary>
		public static bool AreSignaturesEqual(MethodReference x, MethodReference y)
		{
			return x.Name == y.Name
				&& x.GenericParameters.Count == y.GenericParameters.Count
				&& Unity.IL2CPP.VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(x, y);
		}

		public bool Equals(MethodReference x, MethodReference y) => TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType) && AreSignaturesEqual(x, y);
		public int GetHashCode(MethodReference obj) => (obj.DeclaringType.FullName + "::" + obj.Name).GetHashCode();
	}

	public static class Extensions
	{
		public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly) => assembly.Modules.SelectMany(AllDefinedTypes);

		public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module) => module.Types.SelectMany(WithNested);

		static IEnumerable<TypeDefinition> WithNested(TypeDefinition type) => new[] { type }.Concat(type.NestedTypes.SelectMany(WithNested));

		public static bool IsAttribute(this TypeDefinition type) => BaseTypes(type).Any(t => t.FullName == "System.Attribute");

		public static bool DerivesFrom(this TypeDefinition type, TypeDefinition baseType) => BaseTypes(type).Any(t => TypeReferenceEqualityComparer.AreEqual(t, baseType));

		public static string GetFullName(this MethodReference method) => method.FullName;

		/// <summary>The base type chain, as far as it resolves.</summary>
		static IEnumerable<TypeReference> BaseTypes(TypeDefinition type)
		{
			for (var baseType = type.BaseType; baseType != null; baseType = Mono.Linker.Steps.TypeMapStep.Resolve(baseType)?.BaseType)
				yield return baseType;
		}
	}
}

namespace Unity.IL2CPP
{
	public static class VirtualMethodResolution
	{
		public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference x, MethodReference y)
		{
			return Unity.IL2CPP.Common.TypeReferenceEqualityComparer.AreEqual(x.ReturnType, y.ReturnType)
				&& x.Parameters.Count == y.Parameters.Count
				&& x.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(y.Parameters.Select(p => p.ParameterType.FullName));
		}
	}
}

namespace Unity.IL2CPP.Metadata
{
	public static class CompilerServicesSupport
	{
		public static bool IsSetOptionAttribute(CustomAttribute attribute) => attribute.AttributeType.Name == "Il2CppSetOptionAttribute";
	}
}
