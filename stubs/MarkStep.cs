// Stand-in for the Mono.Linker library's MarkStep and SweepStep (no registry serves a build of
// it): the reachability walk, and the removal of what it did not reach.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
	/// <summary>
	/// Marks, from what earlier steps marked and from whole Copy assemblies, all that the marked
	/// code reaches: method bodies, declaring and base types, interfaces, custom attributes,
	/// static constructors, generic arguments and the overrides of marked virtual methods.
	/// </summary>
	public class MarkStep : IStep
	{
		protected LinkContext _context;
		readonly Queue<IMemberDefinition> _queue = new Queue<IMemberDefinition>();
		readonly HashSet<object> _queued = new HashSet<object>();
		readonly List<TypeDefinition> _markedTypes = new List<TypeDefinition>();
		readonly List<CustomAttribute> _pendingAttributes = new List<CustomAttribute>();

		protected Tracer Tracer => _context.Tracer;

		AnnotationStore Store => _context.Annotations;

		public virtual void Process(LinkContext context)
		{
			_context = context;
			Initialize();
			do
			{
				ProcessQueue();
				DoAdditionalProcessing();
			} while (_queue.Count > 0);
		}

		void Initialize()
		{
			foreach (var assembly in _context.GetAssemblies())
			{
				var copy = Store.GetAction(assembly) == AssemblyAction.Copy;
				var link = Store.GetAction(assembly) == AssemblyAction.Link;
				foreach (var type in assembly.AllDefinedTypes())
				{
					if (copy || Store.IsMarked(type))
						MarkType(type);
					foreach (var field in type.Fields.Where(f => copy || Store.IsMarked(f)))
						MarkField(field);
					foreach (var method in type.Methods.Where(m => copy || Store.IsMarked(m)))
						MarkMethod(method);
					// A linked method whose body is not to be parsed while it is unmarked is a stub,
					// which the sweep keeps: its signature is processed now, its body once it is marked.
					foreach (var method in type.Methods.Where(m => link && m.HasBody && !Store.IsMarked(m) && !ShouldParseMethodBody(m)))
						_queue.Enqueue(method);
				}
			}
		}

		void ProcessQueue()
		{
			do
			{
				while (_queue.Count > 0)
				{
					var item = _queue.Dequeue();
					if (item is TypeDefinition)
						ProcessType((TypeDefinition)item);
					else
						ProcessMethod((MethodDefinition)item);
				}
				MarkOverrides();
				MarkPendingAttributes();
			} while (_queue.Count > 0);
		}

		/// <summary>
		/// An unmarked virtual method of a marked type is kept when a method it overrides is
		/// marked or lies outside the linked assemblies.
		/// </summary>
		void MarkOverrides()
		{
			foreach (var type in _markedTypes.ToArray())
			{
				foreach (var method in type.Methods.Where(m => m.IsVirtual && !Store.IsMarked(m)))
				{
					var bases = Store.GetBaseMethods(method);
					if (bases != null && bases.Any(b => Store.IsMarked(b) || Store.GetAction(b.Module.Assembly) != AssemblyAction.Link))
					{
						Tracer.Push(type);
						MarkMethod(method);
						Tracer.Pop();
					}
				}
			}
		}

		void MarkPendingAttributes()
		{
			foreach (var attribute in _pendingAttributes.ToArray())
			{
				if (!ShouldMarkCustomAttribute(attribute))
					continue;
				_pendingAttributes.Remove(attribute);
				MarkCustomAttribute(attribute);
			}
		}

		protected TypeDefinition ResolveTypeDefinition(TypeReference type) => TypeMapStep.Resolve(type);

		protected TypeDefinition MarkType(TypeReference reference)
		{
			while (reference is TypeSpecification)
			{
				if (reference is FunctionPointerType)
					return null;
				var instance = reference as GenericInstanceType;
				if (instance != null)
				{
					foreach (var argument in instance.GenericArguments)
						MarkType(argument);
				}
				var modifier = reference as IModifierType;
				if (modifier != null)
					MarkType(modifier.ModifierType);
				reference = ((TypeSpecification)reference).ElementType;
			}
			if (reference == null || reference is GenericParameter)
				return null;

			var type = ResolveTypeDefinition(reference);
			if (type == null)
			{
				HandleUnresolvedType(reference);
				return null;
			}
			Store.Mark(type);
			if (_queued.Add(type))
				_queue.Enqueue(type);
			return type;
		}

		protected MethodDefinition MarkMethod(MethodReference reference)
		{
			var instance = reference as GenericInstanceMethod;
			if (instance != null)
			{
				foreach (var argument in instance.GenericArguments)
					MarkType(argument);
				reference = instance.ElementMethod;
			}
			MarkType(reference.DeclaringType);

			var method = TypeMapStep.Resolve(reference);
			if (method == null)
			{
				HandleUnresolvedMethod(reference);
				return null;
			}
			Store.Mark(method);
			if (_queued.Add(method))
				_queue.Enqueue(method);
			return method;
		}

		protected void MarkField(FieldReference reference)
		{
			MarkType(reference.DeclaringType);
			var field = TypeMapStep.Resolve(reference.Resolve);
			if (field == null)
			{
				if (!_context.Resolver.IgnoreUnresolved)
					throw new ResolutionException(reference);
				return;
			}
			Store.Mark(field);
			if (!_queued.Add(field))
				return;
			Tracer.Push(field);
			MarkType(field.FieldType);
			MarkCustomAttributes(field);
			Tracer.Pop();
		}

		protected virtual void MarkMethods(TypeDefinition type)
		{
			foreach (var method in type.Methods)
				MarkMethod(method);
		}

		void MarkFields(TypeDefinition type)
		{
			foreach (var field in type.Fields)
				MarkField(field);
		}

		protected void MarkDefaultConstructor(TypeDefinition type)
		{
			var ctor = type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
			if (ctor != null)
				MarkMethod(ctor);
		}

		void MarkAssembly(AssemblyDefinition assembly)
		{
			if (!_queued.Add(assembly))
				return;
			Store.Mark(assembly);
			foreach (var attribute in assembly.CustomAttributes.Concat(assembly.Modules.SelectMany(m => m.CustomAttributes)))
			{
				if (ShouldMarkTopLevelCustomAttribute(attribute, TypeMapStep.Resolve(attribute.Constructor)))
					MarkCustomAttribute(attribute);
			}
		}

		void ProcessType(TypeDefinition type)
		{
			Tracer.Push(type);
			_markedTypes.Add(type);
			MarkAssembly(type.Module.Assembly);
			MarkType(type.BaseType);
			MarkType(type.DeclaringType);
			MarkCustomAttributes(type);
			foreach (var itf in type.Interfaces)
				MarkType(itf.InterfaceType);
			MarkGenericParameters(type);

			if (type.IsValueType || !type.IsAutoLayout)
				MarkFields(type);
			if (type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate")
				MarkMethods(type);
			var cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
			if (cctor != null)
				MarkMethod(cctor);

			var preserve = Store.GetPreserve(type);
			if (preserve == TypePreserve.All || preserve == TypePreserve.Fields)
				MarkFields(type);
			if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
				MarkMethods(type);

			DoAdditionalTypeProcessing(type);
			Tracer.Pop();
		}

		protected virtual void ProcessMethod(MethodDefinition method)
		{
			Tracer.Push(method);
			Store.Processed(method);
			MarkType(method.DeclaringType);
			MarkCustomAttributes(method);
			MarkCustomAttributes(method.MethodReturnType);
			MarkType(method.ReturnType);
			foreach (var parameter in method.Parameters)
			{
				MarkType(parameter.ParameterType);
				MarkCustomAttributes(parameter);
			}
			MarkGenericParameters(method);
			foreach (var explicitOverride in method.Overrides)
				MarkMethod(explicitOverride);
			foreach (var property in method.DeclaringType.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
				MarkCustomAttributes(property);
			foreach (var evt in method.DeclaringType.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method))
				MarkCustomAttributes(evt);

			if (ShouldParseMethodBody(method))
				MarkMethodBody(method.Body);

			DoAdditionalMethodProcessing(method);
			Tracer.Pop();
		}

		void MarkMethodBody(MethodBody body)
		{
			foreach (var variable in body.Variables)
				MarkType(variable.VariableType);
			foreach (var handler in body.ExceptionHandlers.Where(h => h.CatchType != null))
				MarkType(handler.CatchType);
			foreach (var instruction in body.Instructions)
			{
				if (instruction.Operand is TypeReference)
					MarkType((TypeReference)instruction.Operand);
				else if (instruction.Operand is MethodReference)
					MarkMethod((MethodReference)instruction.Operand);
				else if (instruction.Operand is FieldReference)
					MarkField((FieldReference)instruction.Operand);
			}
			MarkThingsUsedViaReflection(body);
		}

		void MarkGenericParameters(IGenericParameterProvider provider)
		{
			foreach (var constraint in provider.GenericParameters.SelectMany(p => p.Constraints))
				MarkType(constraint.ConstraintType);
		}

		void MarkCustomAttributes(ICustomAttributeProvider provider)
		{
			if (!provider.HasCustomAttributes)
				return;
			foreach (var attribute in provider.CustomAttributes)
			{
				if (ShouldMarkCustomAttribute(attribute))
					MarkCustomAttribute(attribute);
				else if (_context.KeepUsedAttributeTypesOnly)
					_pendingAttributes.Add(attribute);
			}
		}

		protected void MarkCustomAttribute(CustomAttribute attribute)
		{
			Store.Mark(attribute);
			MarkMethod(attribute.Constructor);
			foreach (var argument in attribute.ConstructorArguments)
				MarkAttributeArgument(argument);

			var type = ResolveTypeDefinition(attribute.AttributeType);
			foreach (var named in attribute.Properties)
			{
				MarkAttributeArgument(named.Argument);
				var setter = Hierarchy(type).SelectMany(t => t.Properties).FirstOrDefault(p => p.Name == named.Name)?.SetMethod;
				if (setter != null)
					MarkMethod(setter);
			}
			foreach (var named in attribute.Fields)
			{
				MarkAttributeArgument(named.Argument);
				var field = Hierarchy(type).SelectMany(t => t.Fields).FirstOrDefault(f => f.Name == named.Name);
				if (field != null)
					MarkField(field);
			}
		}

		static IEnumerable<TypeDefinition> Hierarchy(TypeDefinition type)
		{
			for (; type != null; type = TypeMapStep.Resolve(type.BaseType))
				yield return type;
		}

		void MarkAttributeArgument(CustomAttributeArgument argument)
		{
			MarkType(argument.Type);
			if (argument.Value is TypeReference)
				MarkType((TypeReference)argument.Value);
			else if (argument.Value is CustomAttributeArgument)
				MarkAttributeArgument((CustomAttributeArgument)argument.Value);
			else if (argument.Value is CustomAttributeArgument[])
			{
				foreach (var element in (CustomAttributeArgument[])argument.Value)
					MarkAttributeArgument(element);
			}
		}

		protected virtual bool ShouldParseMethodBody(MethodDefinition method)
		{
			if (!method.HasBody)
				return false;
			if (Store.GetAction(method) == MethodAction.ForceParse)
				return true;
			var action = Store.GetAction(method.Module.Assembly);
			return action == AssemblyAction.Link || action == AssemblyAction.Copy;
		}

		/// <summary>
		/// With KeepUsedAttributeTypesOnly an attribute is kept once its type is marked for
		/// another reason.
		/// </summary>
		protected virtual bool ShouldMarkCustomAttribute(CustomAttribute attribute)
		{
			return !_context.KeepUsedAttributeTypesOnly || Store.IsMarked(ResolveTypeDefinition(attribute.AttributeType));
		}

		protected virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, MethodDefinition resolvedConstructor)
		{
			return resolvedConstructor != null && ShouldMarkCustomAttribute(attribute);
		}

		/// <summary>
		/// Type.GetType("literal") keeps the type it names.
		/// </summary>
		protected virtual void MarkThingsUsedViaReflection(MethodBody body)
		{
			// This stub follows only Type.GetType called right after a string literal is loaded.
			// The library's MarkStep also looks for GetConstructor, GetMethod, GetProperty,
			// GetField and GetEvent calls.
			var instructions = body.Instructions;
			for (var i = 1; i < instructions.Count; i++)
			{
				var method = instructions[i].Operand as MethodReference;
				if (method == null || method.Name != "GetType" || method.DeclaringType.FullName != "System.Type" || !method.HasParameters)
					continue;
				if (instructions[i - 1].OpCode != OpCodes.Ldstr)
					continue;
				var type = _context.GetType((string)instructions[i - 1].Operand);
				if (type != null)
					MarkType(type);
			}
		}

		protected virtual void HandleUnresolvedType(TypeReference reference)
		{
			// This stub throws for every unresolved type. The library's MarkStep throws only when
			// unresolved references are not set to be ignored.
			throw new ResolutionException(reference);
		}

		protected virtual void HandleUnresolvedMethod(MethodReference reference)
		{
			// This stub throws for every unresolved method. The library's MarkStep throws only
			// when unresolved references are not set to be ignored.
			throw new ResolutionException(reference);
		}

		protected virtual void DoAdditionalProcessing()
		{
		}

		protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
		{
		}

		protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
		{
		}
	}

	/// <summary>
	/// Deletes linked assemblies that nothing was marked in, and removes from the others what was
	/// not marked.
	/// </summary>
	public class SweepStep : BaseStep
	{
		/// <summary>
		/// The sweepSymbols argument is ignored in this stub. The library's SweepStep keeps it to
		/// decide whether symbol data is swept as well.
		/// </summary>
		public SweepStep(bool sweepSymbols)
		{
		}

		protected override void Process()
		{
			var assemblies = Context.GetAssemblies();
			foreach (var assembly in LinkedAssemblies().ToArray())
			{
				if (!Annotations.IsMarked(assembly) && !(Context.KeepTypeForwarderOnlyAssemblies && IsFacade(assembly)))
					Annotations.SetAction(assembly, AssemblyAction.Delete);
			}
			foreach (var assembly in LinkedAssemblies())
			{
				foreach (var module in assembly.Modules)
					SweepModule(module);
			}
			foreach (var assembly in LinkedAssemblies())
			{
				foreach (var module in assembly.Modules)
					SweepReferences(assembly, module, assemblies);
			}
		}

		static bool IsFacade(AssemblyDefinition assembly) => assembly.MainModule.HasExportedTypes && assembly.MainModule.Types.All(t => t.Name == "<Module>");

		void SweepModule(ModuleDefinition module)
		{
			if (module == module.Assembly.MainModule)
				SweepCustomAttributes(module.Assembly);
			SweepCustomAttributes(module);
			foreach (var type in module.Types.Where(t => t.Name != "<Module>").ToArray())
			{
				if (ShouldRemove(type))
				{
					ReportRemoved(type);
					module.Types.Remove(type);
				}
				else
					SweepType(type);
			}
		}

		void ReportRemoved(TypeDefinition type)
		{
			ElementRemoved(type);
			foreach (var nested in type.NestedTypes)
				ReportRemoved(nested);
		}

		void SweepType(TypeDefinition type)
		{
			SweepCustomAttributes(type);
			foreach (var nested in type.NestedTypes.ToArray())
			{
				if (ShouldRemove(nested))
				{
					ReportRemoved(nested);
					type.NestedTypes.Remove(nested);
				}
				else
					SweepType(nested);
			}
			foreach (var field in type.Fields.ToArray())
			{
				if (ShouldRemove(field))
				{
					ElementRemoved(field);
					type.Fields.Remove(field);
				}
				else
					SweepCustomAttributes(field);
			}
			if (type.HasMethods)
				SweepMethods(type.Methods);
			foreach (var property in type.Properties)
				SweepCustomAttributes(property);
			foreach (var evt in type.Events)
				SweepCustomAttributes(evt);
			foreach (var method in type.Methods)
			{
				SweepCustomAttributes(method);
				SweepCustomAttributes(method.MethodReturnType);
				foreach (var parameter in method.Parameters)
					SweepCustomAttributes(parameter);
			}
		}

		protected virtual void SweepMethods(Mono.Collections.Generic.Collection<MethodDefinition> methods)
		{
			foreach (var method in methods.ToArray())
			{
				if (!ShouldRemove(method))
					continue;
				ElementRemoved(method);
				methods.Remove(method);
			}
		}

		void SweepCustomAttributes(ICustomAttributeProvider provider)
		{
			if (!provider.HasCustomAttributes)
				return;
			foreach (var attribute in provider.CustomAttributes.Where(a => !Annotations.IsMarked(a)).ToArray())
				provider.CustomAttributes.Remove(attribute);
		}

		/// <summary>
		/// Drops the references to deleted assemblies, after pointing the type references made
		/// through them (type forwarders) at the assembly that defines the type.
		/// </summary>
		void SweepReferences(AssemblyDefinition assembly, ModuleDefinition module, AssemblyDefinition[] assemblies)
		{
			foreach (var reference in module.AssemblyReferences.ToArray())
			{
				var target = assemblies.FirstOrDefault(a => a.Name.Name == reference.Name);
				if (target == null || Annotations.GetAction(target) != AssemblyAction.Delete)
					continue;
				foreach (var typeReference in module.GetTypeReferences().Where(t => t.Scope == reference).ToArray())
				{
					var definition = TypeMapStep.Resolve(typeReference);
					if (definition != null)
						typeReference.Scope = module.ImportReference(definition).Scope;
				}
				module.AssemblyReferences.Remove(reference);
				ReferenceRemoved(assembly, reference);
			}
		}

		protected virtual bool ShouldRemove<T>(T element) where T : IMetadataTokenProvider
		{
			return !Annotations.IsMarked(element);
		}

		protected virtual void ElementRemoved(IMetadataTokenProvider element)
		{
		}

		protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
		{
		}
	}
}
