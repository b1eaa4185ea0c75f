// Stand-in for the Mono.Linker library's steps (no registry serves a build of it): loading,
// rooting, type mapping, output and the small steps AlreTro's pipeline runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
	public interface IStep
	{
		void Process(LinkContext context);
	}

	public abstract class BaseStep : IStep
	{
		public LinkContext Context { get; private set; }
		public AnnotationStore Annotations => Context.Annotations;
		public Tracer Tracer => Context.Tracer;

		public void Process(LinkContext context)
		{
			Context = context;
			Process();
		}

		protected virtual void Process()
		{
		}

		internal IEnumerable<AssemblyDefinition> LinkedAssemblies() => Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link);
	}

	/// <summary>
	/// Loads, recursively, the references of every assembly in the context.
	/// </summary>
	public class LoadReferencesStep : BaseStep
	{
		readonly HashSet<AssemblyDefinition> _done = new HashSet<AssemblyDefinition>();

		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
				ProcessReferences(assembly);
		}

		void ProcessReferences(AssemblyDefinition assembly)
		{
			if (!_done.Add(assembly))
				return;
			foreach (var reference in Context.ResolveReferences(assembly))
			{
				if (reference != null)
					ProcessReferences(reference);
			}
		}
	}

	/// <summary>
	/// Loads the file and roots every type and member in it.
	/// </summary>
	public class ResolveFromAssemblyStep : BaseStep
	{
		public enum RootVisibility { Any }

		readonly string _file;

		public ResolveFromAssemblyStep(string file, RootVisibility rootVisibility)
		{
			_file = file;
		}

		/// <summary>
		/// This stub roots every type and member whatever the module kind, and ignores
		/// rootVisibility. The library's step roots only the entry point when the assembly is an
		/// executable.
		/// </summary>
		protected override void Process()
		{
			var assembly = Context.Resolve(_file);
			Annotations.Mark(assembly);
			foreach (var type in assembly.AllDefinedTypes())
			{
				Annotations.Mark(type);
				Annotations.SetPreserve(type, TypePreserve.All);
				foreach (var field in type.Fields)
					Annotations.Mark(field);
				foreach (var method in type.Methods)
				{
					Annotations.Mark(method);
					Annotations.SetAction(method, MethodAction.ForceParse);
				}
			}
		}

		public override string ToString() => "ResolveFromAssemblyStep: " + _file;
	}

	/// <summary>
	/// Records, for each virtual method, the methods it overrides or implements.
	/// </summary>
	public class TypeMapStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) != AssemblyAction.Skip))
			{
				foreach (var type in assembly.AllDefinedTypes())
				{
					foreach (var method in type.Methods.Where(m => m.IsVirtual))
					{
						foreach (var baseMethod in BaseMethodsOf(type, method))
							Annotations.AddOverride(baseMethod, method);
					}
				}
			}
		}

		IEnumerable<MethodDefinition> BaseMethodsOf(TypeDefinition type, MethodDefinition method)
		{
			foreach (var explicitOverride in method.Overrides)
			{
				var resolved = Resolve(explicitOverride);
				if (resolved != null)
					yield return resolved;
			}

			if (!method.IsNewSlot)
			{
				for (var baseType = Resolve(type.BaseType); baseType != null; baseType = Resolve(baseType.BaseType))
				{
					var match = baseType.Methods.FirstOrDefault(m => m.IsVirtual && SignaturesMatch(m, method));
					if (match != null)
					{
						yield return match;
						break;
					}
				}
			}

			if (method.Name.IndexOf('.') > 0 && method.HasOverrides)
				yield break;
			foreach (var itf in InterfacesOf(type).Distinct())
			{
				var match = itf.Methods.FirstOrDefault(m => SignaturesMatch(m, method));
				if (match != null)
					yield return match;
			}
		}

		static IEnumerable<TypeDefinition> InterfacesOf(TypeDefinition type)
		{
			for (; type != null; type = Resolve(type.BaseType))
			{
				foreach (var itf in type.Interfaces.Select(i => Resolve(i.InterfaceType)).Where(i => i != null))
				{
					yield return itf;
					foreach (var inherited in InterfacesOf(itf))
						yield return inherited;
				}
			}
		}

		/// <summary>
		/// Name and parameter and return types; a generic parameter matches any type.
		/// </summary>
		static bool SignaturesMatch(MethodDefinition a, MethodDefinition b)
		{
			if (a.Name != b.Name || a.Parameters.Count != b.Parameters.Count || a.GenericParameters.Count != b.GenericParameters.Count)
				return false;
			if (!TypesMatch(a.ReturnType, b.ReturnType))
				return false;
			for (var i = 0; i < a.Parameters.Count; i++)
			{
				if (!TypesMatch(a.Parameters[i].ParameterType, b.Parameters[i].ParameterType))
					return false;
			}
			return true;
		}

		static bool TypesMatch(TypeReference a, TypeReference b)
		{
			return a.ContainsGenericParameter || b.ContainsGenericParameter || a.FullName == b.FullName;
		}

		internal static TypeDefinition Resolve(TypeReference type) => Resolve(() => type?.Resolve());

		internal static MethodDefinition Resolve(MethodReference method) => Resolve(method.Resolve);

		/// <summary>
		/// Null when the reference does not resolve: its assembly is missing, or its module was swept.
		/// </summary>
		internal static T Resolve<T>(Func<T> resolve) where T : class
		{
			try
			{
				return resolve();
			}
			catch (Exception e) when (e is AssemblyResolutionException || e is NotSupportedException)
			{
				return null;
			}
		}
	}

	/// <summary>
	/// In linked assemblies, drops properties and events whose accessors are gone and overrides
	/// that point at removed methods.
	/// </summary>
	public class CleanStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var type in LinkedAssemblies().SelectMany(a => a.AllDefinedTypes()))
			{
				foreach (var property in type.Properties.ToArray())
				{
					if (Removed(property.GetMethod))
						property.GetMethod = null;
					if (Removed(property.SetMethod))
						property.SetMethod = null;
					if (property.GetMethod == null && property.SetMethod == null)
						type.Properties.Remove(property);
				}

				foreach (var evt in type.Events.ToArray())
				{
					if (Removed(evt.AddMethod))
						evt.AddMethod = null;
					if (Removed(evt.RemoveMethod))
						evt.RemoveMethod = null;
					if (Removed(evt.InvokeMethod))
						evt.InvokeMethod = null;
					if (evt.AddMethod == null && evt.RemoveMethod == null)
						type.Events.Remove(evt);
				}

				foreach (var method in type.Methods.Where(m => m.HasOverrides))
				{
					foreach (var explicitOverride in method.Overrides.ToArray())
					{
						var resolved = TypeMapStep.Resolve(explicitOverride);
						if (Removed(resolved))
							method.Overrides.Remove(explicitOverride);
					}
				}
			}
		}

		static bool Removed(MethodDefinition method) => method != null && (method.DeclaringType == null || method.DeclaringType.Module == null);
	}

	/// <summary>
	/// A new MVID for each linked module.
	/// </summary>
	public class RegenerateGuidStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var module in LinkedAssemblies().SelectMany(a => a.Modules))
				module.Mvid = Guid.NewGuid();
		}
	}

	/// <summary>
	/// Clears security declarations and security attributes from linked assemblies, their types
	/// and methods.
	/// </summary>
	public class RemoveSecurityStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in LinkedAssemblies())
			{
				Clear(assembly);
				foreach (var type in assembly.AllDefinedTypes())
				{
					Clear(type);
					type.HasSecurity = false;
					foreach (var method in type.Methods)
					{
						Clear(method);
						method.HasSecurity = false;
					}
				}
			}
		}

		static void Clear<T>(T provider) where T : ISecurityDeclarationProvider, ICustomAttributeProvider
		{
			if (provider.HasSecurityDeclarations)
				provider.SecurityDeclarations.Clear();
			foreach (var attribute in provider.CustomAttributes.Where(a => a.AttributeType.Namespace == "System.Security").ToArray())
				provider.CustomAttributes.Remove(attribute);
		}
	}

	/// <summary>
	/// Adds each chosen I18N assembly that the search directories hold, with action Copy.
	/// </summary>
	public class LoadI18nAssemblies : BaseStep
	{
		readonly I18nAssemblies _assemblies;

		public LoadI18nAssemblies(I18nAssemblies assemblies)
		{
			_assemblies = assemblies;
		}

		protected override void Process()
		{
			if (_assemblies == I18nAssemblies.None)
				return;
			Load("I18N");
			foreach (I18nAssemblies assembly in Enum.GetValues(typeof(I18nAssemblies)))
			{
				if (assembly != I18nAssemblies.None && assembly != I18nAssemblies.All && (_assemblies & assembly) != 0)
					Load("I18N." + assembly);
			}
		}

		void Load(string name)
		{
			try
			{
				var assembly = Context.Resolve(new AssemblyNameReference(name, new Version()));
				if (assembly != null)
					Annotations.SetAction(assembly, AssemblyAction.Copy);
			}
			catch (AssemblyResolutionException)
			{
			}
		}
	}

	/// <summary>
	/// Writes, copies or deletes each assembly in the output directory as its action says, then
	/// the tracer's file.
	/// </summary>
	public class OutputStep : BaseStep
	{
		protected override void Process()
		{
			Directory.CreateDirectory(Context.OutputDirectory);
			foreach (var assembly in Context.GetAssemblies())
			{
				switch (Annotations.GetAction(assembly))
				{
					case AssemblyAction.Link:
						WriteAssembly(assembly, Context.OutputDirectory, GetWriterParameters(assembly));
						break;
					case AssemblyAction.Copy:
						CopyAssembly(assembly, Context.OutputDirectory);
						break;
					case AssemblyAction.Delete:
						DeleteAssembly(assembly, Context.OutputDirectory);
						break;
				}
			}
			Tracer.Finish();
		}

		WriterParameters GetWriterParameters(AssemblyDefinition assembly)
		{
			var parameters = new WriterParameters();
			if (Context.LinkSymbols && Annotations.HasSymbolReader(assembly) && assembly.MainModule.SymbolReader != null)
			{
				parameters.WriteSymbols = true;
				parameters.SymbolWriterProvider = assembly.MainModule.SymbolReader.GetWriterProvider();
			}
			return parameters;
		}

		protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
		{
			assembly.Write(GetAssemblyFileName(assembly, directory), writerParameters);
		}

		protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
		{
			var source = assembly.MainModule.FileName;
			var target = GetAssemblyFileName(assembly, directory);
			if (Path.GetFullPath(source) != Path.GetFullPath(target))
				File.Copy(source, target, true);
		}

		protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
		{
			var target = GetAssemblyFileName(assembly, directory);
			if (File.Exists(target))
				File.Delete(target);
		}

		protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
		{
			return Path.Combine(directory, Path.GetFileName(assembly.MainModule.FileName));
		}
	}
}
