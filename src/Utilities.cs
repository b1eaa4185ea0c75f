/*
 * Walks Mono.Cecil type hierarchies to answer two questions: whether a type derives from
 * UnityEngine.MonoBehaviour or UnityEngine.ScriptableObject, and which fields a type carries
 * across its base classes and generic arguments. The subclass test recurses up base types,
 * resolving each reference itself and throwing when a base cannot be resolved. The field walk
 * resolves through the context and ends quietly at a missing base. An optional processed set can
 * be shared across field calls so that a type already visited is not enumerated again.
 */
using Mono.Cecil;
using System.Collections.Generic;

namespace AlreTro
{
    static class Utilities
    {
        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            // Only MonoBehaviour is matched by name on the type itself; ScriptableObject is
            // matched only as a direct base, so a type named UnityEngine.ScriptableObject falls
            // through to the recursion.
            if (type.FullName == "UnityEngine.MonoBehaviour")
                return true;
            
            if (type.BaseType == null)
                return false;

            if (type.BaseType.FullName == "UnityEngine.MonoBehaviour")
                return true;
            
            if (type.BaseType.FullName == "UnityEngine.ScriptableObject")
                return true;
            
            var baseType = type.BaseType.Resolve();
            if (baseType == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, context.DotnetProfile);
            
            return IsMonoBehaviourOrScriptableObject(context, type.BaseType.Resolve());
        }
        
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed = null)
        {
            foreach (var fd in AllFieldsOf(context, context.Resolve(fieldType), processed))
                yield return fd;
            
            // For a generic instance such as List<Foo>, the fields of the resolved List definition
            // come first, then Foo's fields, all under the same processed set.
            if (!fieldType.IsGenericInstance) 
                yield break;

            foreach (var genericArgument in ((GenericInstanceType) fieldType).GenericArguments)
            {
                foreach (var fd in AllFieldsOfPossibleNestedType(context, genericArgument, processed)) 
                    yield return fd;
            }
        }

        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
        {
            foreach (var t in HierarchyChainFor(context, typeDefinition))
            { 
                // A null set never stops the walk, because null differs from false. Add returns
                // false for a type already present, and that type's bases were added after it, so
                // the rest of the chain is skipped.
                if (processed?.Add(t) == false)
                    yield break;

                foreach (var fd in t.Fields)
                    yield return fd;
            }
        }
        
        static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            var t = typeDefinition;
                
            while (t != null)
            {
                yield return t;
                // An unresolvable base yields null and ends the chain, unlike the exception in the
                // subclass test.
                t = t.BaseType != null ? context.Resolve(t.BaseType) : null;
            }
        }
    }
}
