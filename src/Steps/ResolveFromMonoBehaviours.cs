/*
 * Marks every type that passes the MonoBehaviour-or-ScriptableObject check, along with its
 * parameterless constructor, all its methods, and the fields reached from it, so serialized data
 * survives linking. Inside engine module assemblies only MonoBehaviour itself is taken. The fields
 * of each kept type are marked and queued. After each assembly, the queue is drained
 * breadth-first, walking the fields of each queued field's type until no new fields turn up.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class ResolveFromMonoBehaviours : ResolveStep, IStep
    {
        private UnityLinkContext _context;
        /// <summary>
        /// Fields whose types still need their own fields walked; drained at the end of each
        /// assembly, so it is empty when the next one starts.
        /// </summary>
        private readonly Queue<FieldDefinition> _queuedSerializableFields = new Queue<FieldDefinition>();
        /// <summary>
        /// Handed to every Utilities field walk and never cleared, so it carries over from one
        /// assembly to the next within a Process call.
        /// </summary>
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public override void Process(LinkContext context)
        {
            // Throws InvalidCastException if the step is given a context that is not a
            // UnityLinkContext.
            _context = (UnityLinkContext)context;

            foreach (var assemblyDefinition in context.GetAssemblies())
            {
                // True for UnityEngine itself and for names like UnityEngine.PhysicsModule;
                // UnityEngine.UI lacks the Module suffix and is handled like any other assembly.
                bool isUnityEngineModules = assemblyDefinition.Name.Name == "UnityEngine" ||
                    (assemblyDefinition.Name.Name.StartsWith("UnityEngine.") && assemblyDefinition.Name.Name.EndsWith("Module"));
                foreach (var typeDefinition in assemblyDefinition.MainModule.AllDefinedTypes().Where(IsMonoBehaviourOrScriptableObject))
                {
                    // In the engine modules only MonoBehaviour itself is marked; the serialized fields
                    // are still marked below.
                    if (isUnityEngineModules && typeDefinition.Name != "MonoBehaviour")
                        continue;

                    context.Annotations.Mark(typeDefinition);

                    // The marks made in this block happen while an AnnotationsDependency for the
                    // type, built from the tracer, is alive; it is disposed when the block ends.
                    using (new AnnotationsDependency(context.Tracer, typeDefinition))
                    {
                        // The runtime requires default ctors on serialized MonoBehaviors
                        MarkDefaultConstructor(typeDefinition);

                        EnqueueAllFieldsOf(typeDefinition);

                        // Every method of the type is passed to MarkMethods, whatever its name or
                        // visibility.
                        MarkMethods(_context, typeDefinition.Methods);
                    }
                }

                // Each dequeued field's type is walked and its fields are queued in turn, so
                // fields nested several levels deep are kept.
                while (_queuedSerializableFields.Any())
                {
                    var field = _queuedSerializableFields.Dequeue();
                    EnqueueAllFieldsOfPossibleNestedType(field.FieldType);
                }
            }
        }

        private void MarkDefaultConstructor(TypeDefinition typeDefinition)
        {
            // A type can declare at most one parameterless instance constructor, so
            // SingleOrDefault returns it, or null when there is none.
            var ctor = typeDefinition.Methods.SingleOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
            if (ctor != null)
                _context.Annotations.Mark(ctor);
        }

        private void EnqueueAllFieldsOfPossibleNestedType(TypeReference fieldType)
        {
            foreach (var field in Utilities.AllFieldsOfPossibleNestedType(_context, fieldType, _processed))
            {
                MarkAndQueueField(field);
            }
        }

        private void EnqueueAllFieldsOf(TypeDefinition typeDefinition)
        {
            foreach (var field in Utilities.AllFieldsOf(_context, typeDefinition, _processed))
                MarkAndQueueField(field);
        }

        private void MarkAndQueueField(FieldDefinition field)
        {
            _context.Annotations.Mark(field.DeclaringType);
            _context.Annotations.Mark(field);

            // Keep the resolved field type as well.
            _context.Annotations.Mark(field.FieldType.Resolve());

            // The field's type is walked later, when the queue is drained.
            _queuedSerializableFields.Enqueue(field);
        }

        IEnumerable<TypeDefinition> HierarchyChainFor(TypeDefinition typeDefinition)
        {
            yield return typeDefinition;

            var baseType = typeDefinition.BaseType != null ? typeDefinition.BaseType.Resolve() : null;
            if (baseType == null)
                yield break;

            foreach (var type in HierarchyChainFor(baseType))
                yield return type;
        }

        private bool IsMonoBehaviourOrScriptableObject(TypeDefinition typeDefinition)
        {
            return Utilities.IsMonoBehaviourOrScriptableObject(_context, typeDefinition);
        }
    }
}
