/*
 * Marks what carries a Preserve attribute, recognised by name or by a base type of that name. A
 * Preserve attribute on the assembly or on a type marks the type, its parameterless constructor
 * and all of its nested types. Process visits each top-level type, and ProcessType recurses into
 * nested types. At each level it also marks any methods, fields and properties that carry the
 * attribute themselves.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    class ResolveFromPreserveAttribute : ResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                // An assembly-level Preserve attribute makes every type in the assembly count as
                // preserved, nested types included.
                bool hasPreserveAttribute = HasPreserveAttribute(assembly);
                foreach (var type in assembly.MainModule.Types)
                    ProcessType(type, context, hasPreserveAttribute);
            }
        }

        void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
        {
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
                MarkTypeForPreserveAttribute(type, context);

            // Members carrying the attribute are marked one by one, even when their type has none.
            MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
            MarkFields(context, type.Fields.Where(HasPreserveAttribute));
            MarkProperties(context, type.Properties.Where(HasPreserveAttribute));

            // Also recurse into nested types
            foreach (var nestedType in type.NestedTypes)
                ProcessType(nestedType, context, assemblyHasPreserveAttribute);
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            if (type == null || !type.HasMethods)
                return;

            // Only the parameterless instance constructor qualifies; null types and types without
            // methods are ignored.
            MarkMethodsIf(context, type.Methods, method => method.IsConstructor && !method.IsStatic && !method.HasParameters);
        }

        private void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type);

            // The default constructor is kept with the type, so a preserved type keeps a way to be
            // created.
            MarkDefaultConstructor(type, context);

            // Mark all nested types for [Preserve] since we want to process the types
            // that are nested in the root type that's annotated with [Preserve]
            foreach (var nestedType in type.NestedTypes)
            {
                MarkTypeForPreserveAttribute(nestedType, context);
            }
        }

        private static bool HasPreserveAttribute(ICustomAttributeProvider type)
        {
            return type.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
        }

        public static bool IsPreserveAttribute(TypeReference arg)
        {
            // Matches by simple name in any namespace, then walks base types. For example, with
            // class KeepAttribute : PreserveAttribute, KeepAttribute fails the name test,
            // resolves, and its base PreserveAttribute matches. A type that fails to resolve ends
            // the walk with false.
            if (arg.Name == "PreserveAttribute")
                return true;
            var td = arg.Resolve();
            if (td == null)
                return false;
            var bt = td.BaseType;
            return bt != null && IsPreserveAttribute(bt);
        }
    }
}
