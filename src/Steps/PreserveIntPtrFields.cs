/*
 * For each marked top-level type whose namespace starts with UnityEngine or UnityEditor, this step
 * marks every IntPtr field and the IntPtr type so the linker keeps them. It does the same for
 * every type nested inside such a type. Process filters each assembly's main-module types, and
 * PreserveIntPtrFieldsInType recurses through nested types, calling PreserveAllIntPtrFields at
 * each level.
 */
using System.Linq;
using Unity.IL2CPP.Common;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
    public class PreserveIntPtrFields : ResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assemblyDefinition in context.GetAssemblies())
            {
                foreach (var typeDefinition in assemblyDefinition.MainModule.Types.Where(IsInUnityNamespace))
                {
                    // Only marked top-level types are scanned; types nested in them are scanned
                    // whether or not they are marked themselves.
                    if (!context.Annotations.IsMarked(typeDefinition))
                        continue;
                    PreserveIntPtrFieldsInType(context, typeDefinition);
                }
            }
        }

        private static void PreserveIntPtrFieldsInType(LinkContext context, TypeDefinition type)
        {
            PreserveAllIntPtrFields(context, type);
            foreach (var nestedType in type.NestedTypes)
                PreserveIntPtrFieldsInType(context, nestedType);
        }

        private static void PreserveAllIntPtrFields(LinkContext context, TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // The test is on the field's metadata kind, so fields declared as IntPtr match but
                // UIntPtr or pointer-typed fields do not.
                if (field.FieldType.MetadataType != MetadataType.IntPtr)
                    continue;

                context.Annotations.Mark(field);

                // The field's type is marked as well as the field.
                context.Annotations.Mark(field.FieldType);
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
