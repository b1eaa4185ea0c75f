/*
 * Gives each type and method reference listed as unresolved a definition inside an assembly the
 * link rewrites. Process stubs all listed types before any listed method. StubMethod asks StubType
 * again for its declaring type; StubType returns the existing definition when the reference
 * resolves, and otherwise builds nested types from the outermost one in. Nothing is added when the
 * target assembly is absent or its action is not Link, and non-interface method stubs get a body
 * that throws.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	/// <summary>
	/// Adds to the linked assemblies a stub for each type and method that the kept code refers
	/// to and that did not resolve, so the output defines every name it uses. A stub method's body
	/// throws.
	/// </summary>
	public class AddUnresolvedStubsStep : BaseUnityStep
	{
		/// <summary>
		/// True for an explicit override of the interface method, or a virtual method of the same
		/// name and signature.
		/// </summary>
		public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate)
		{
			// The explicit overrides are checked first because such a method's name can differ
			// from the interface method's. The fallback also needs the candidate to be virtual,
			// since only a virtual method can fill an interface slot.
			if (candidate.Overrides.Any(o => TypeReferenceEqualityComparer.AreEqual(o.DeclaringType, interfaceMethod.DeclaringType) && MethodReferenceComparer.AreSignaturesEqual(o, interfaceMethod)))
				return true;

			return candidate.IsVirtual && MethodReferenceComparer.AreSignaturesEqual(candidate, interfaceMethod);
		}

		/// <summary>
		/// Marks the assembly the reference names, when it resolves, so the sweep keeps it for its
		/// stubs.
		/// </summary>
		public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference typeReference)
		{
			var assembly = context.Resolve(typeReference.Scope);
			if (assembly != null)
				context.Annotations.Mark(assembly);
		}

		protected override void Process()
		{
			foreach (var type in Context.UnresolvedTypes.ToArray())
				StubType(type);

			foreach (var method in Context.UnresolvedMethods.ToArray())
				StubMethod(method);
		}

		TypeDefinition StubType(TypeReference reference)
		{
			// A reference that resolves keeps its definition, so a type that already resolves is
			// not defined again.
			var existing = Context.Resolve(reference);
			if (existing != null)
				return existing;

			ModuleDefinition module;
			Mono.Collections.Generic.Collection<TypeDefinition> container;
			if (reference.IsNested)
			{
				// The declaring type is found or stubbed first. A null there, such as an outer
				// type whose assembly is not linked, gives null for the whole nested chain.
				var declaringType = StubType(reference.DeclaringType);
				if (declaringType == null)
					return null;
				module = declaringType.Module;
				container = declaringType.NestedTypes;
			}
			else
			{
				// Only an assembly whose simple name equals the scope name and whose action is
				// Link takes new types. Any other case returns null and leaves the reference
				// without a stub.
				var assembly = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == reference.Scope.Name && Annotations.GetAction(a) == AssemblyAction.Link);
				if (assembly == null)
					return null;
				module = assembly.MainModule;
				container = module.Types;
			}

			var attributes = reference.IsNested ? TypeAttributes.NestedPublic : TypeAttributes.Public;
			var baseType = module.TypeSystem.Object;
			if (reference.IsValueType)
			{
				attributes |= TypeAttributes.Sealed | TypeAttributes.SequentialLayout;
				baseType = new TypeReference("System", "ValueType", module, module.TypeSystem.CoreLibrary);
			}

			var type = new TypeDefinition(reference.IsNested ? "" : reference.Namespace, reference.Name, attributes, baseType);
			// The arity comes from the text after the backtick. For Pair`2 the tick is at index 4,
			// Substring gives 2, and T0 and T1 are added. A name without a backtick gives -1, so
			// no parameters are added.
			var tick = reference.Name.IndexOf('`');
			for (var i = 0; tick >= 0 && i < int.Parse(reference.Name.Substring(tick + 1)); i++)
				type.GenericParameters.Add(new GenericParameter("T" + i, type));
			container.Add(type);
			return type;
		}

		void StubMethod(MethodReference reference)
		{
			// GetElementType strips generic arguments, so a call on Box<int> stubs Box`1. A
			// resolved definition can lie in an assembly that is not linked, so the action is
			// checked again, and an existing method of the same signature is not duplicated.
			var type = StubType(reference.DeclaringType.GetElementType());
			if (type == null || Annotations.GetAction(type.Module.Assembly) != AssemblyAction.Link || type.Methods.Any(m => MethodReferenceComparer.AreSignaturesEqual(m, reference)))
				return;

			var module = type.Module;
			var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
			if (!reference.HasThis)
				attributes |= MethodAttributes.Static;
			if (type.IsInterface)
				attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Abstract;
			else if (type.IsAbstract && reference.HasThis && reference.Name != ".ctor")
				attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot;
			if (reference.Name == ".ctor" || reference.Name == ".cctor")
				attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

			// Void is a placeholder. The method is attached and given its generic parameters
			// before the real return and parameter types are imported with it as context, so
			// references to method generic parameters can bind to the new method's own.
			var method = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
			type.Methods.Add(method);
			foreach (var genericParameter in reference.GenericParameters)
				method.GenericParameters.Add(new GenericParameter(genericParameter.Name, method));
			method.ReturnType = Import(module, reference.ReturnType, method);
			foreach (var parameter in reference.Parameters)
				method.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, Import(module, parameter.ParameterType, method)));

			if (type.IsInterface)
				return;
			var il = method.Body.GetILProcessor();
			il.Emit(OpCodes.Ldstr, string.Format("Error: called method {0} that was stubbed because it could not be resolved", reference.FullName));
			il.Emit(OpCodes.Newobj, ExceptionConstructor(module));
			il.Emit(OpCodes.Throw);
		}

		/// <summary>
		/// A type that this module defines is used as its definition, so the module never refers
		/// to itself.
		/// </summary>
		TypeReference Import(ModuleDefinition module, TypeReference type, MethodDefinition context)
		{
			// Type specifications and generic parameters are never resolved here and always go
			// through ImportReference.
			if (!(type is TypeSpecification) && !(type is GenericParameter))
			{
				var definition = Context.Resolve(type);
				if (definition != null && definition.Module == module)
					return definition;
			}
			return module.ImportReference(type, context);
		}

		MethodReference ExceptionConstructor(ModuleDefinition module)
		{
			var exceptionType = Context.Resolve(module.TypeSystem.CoreLibrary).MainModule.GetType("System.Exception");
			var ctor = exceptionType.Methods.First(m => m.IsConstructor && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);
			return ctor.Module == module ? (MethodReference)ctor : module.ImportReference(ctor);
		}
	}
}
