/*
 * Replaces the bodies of methods listed among the annotations' stubbed tokens with code that
 * throws System.Exception. A method keeps its body when its action is None, when it is marked and
 * only stubbed if unused, or when the nearest preserved enclosing type keeps its methods. Process
 * resets a per-module cache of exception constructor references before walking the tokens. As a
 * result, each module imports that constructor at most once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    class StubifyStep : BaseUnityStep
    {
        /// <summary>
        /// Maps each module to a one-parameter Exception constructor reference that its code can
        /// use. It is recreated in Initialize on every Process.
        /// </summary>
        Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

        public StubifyStep()
        {
        }

        protected override void Process()
        {
            Initialize();
            ProcessStubbedMethods();
        }

        void Initialize()
        {
            _importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
        }

        void ProcessStubbedMethods()
        {
            // Only method tokens are handled here; stubbed tokens of other kinds are skipped.
            foreach (var token in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
            {
                if (Annotations.IsMarked(token.Key) && token.Value == StubAction.IfNotUsed)
                {
                    // probably internal support code
                    continue;
                }

                if (token.Value == StubAction.None)
                {
                    continue;
                }

                var method = (MethodDefinition)token.Key;
                // The method's own type is checked first, then its enclosing types outward.
                var preserveLevel = GetFirstPreservation(method.DeclaringType);

                // Any other level, such as Nothing or Fields, lets the stub go ahead.
                if (preserveLevel == TypePreserve.All || preserveLevel == TypePreserve.Methods)
                {
                    continue;
                }

                StubifyMethod(method);
            }
        }

        void StubifyMethod(MethodDefinition method)
        {
            // Bodiless methods, such as abstract or extern ones, stay as they are.
            if (!method.HasBody)
                return;

            // Handlers, locals and debug scope are cleared along with the instructions so nothing
            // still refers to removed instructions or variables.
            method.Body.Instructions.Clear();
            method.Body.ExceptionHandlers.Clear();
            method.Body.Variables.Clear();
            if (method.DebugInformation != null)
            {
                method.DebugInformation.SequencePoints.Clear();
                if (method.DebugInformation.Scope != null)
                {
                    method.DebugInformation.Scope.Variables.Clear();
                    method.DebugInformation.Scope.Constants.Clear();
                    method.DebugInformation.Scope = null;
                }
            }

            // The new body is ldstr, newobj, throw. Because the body always throws, it needs no
            // ret even when the method returns a value.
            var il = method.Body.GetILProcessor();
            method.Body.Instructions.Add(il.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
            method.Body.Instructions.Add(il.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
            method.Body.Instructions.Add(il.Create(OpCodes.Throw));
        }

        MethodReference GetImportedExceptionCtor(TypeDefinition type)
        {
            MethodReference importedExceptionCtor;
            // The cache is keyed by module because a reference imported into one module is built
            // for that module.
            if (_importedExceptionCtors.TryGetValue(type.Module, out importedExceptionCtor))
                return importedExceptionCtor;

            // The core library is resolved from the method's own module, so System.Exception comes
            // from the core library that module references.
            var resolvedCoreLibrary = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
            var exceptionType = resolvedCoreLibrary.MainModule.GetType("System.Exception");
            if (exceptionType == null)
                throw new InvalidOperationException(string.Format("Unable to resolve System.Exception in {0}", resolvedCoreLibrary.Name.Name));

            // First throws if System.Exception has no one-parameter constructor.
            var exceptionCtor = exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);

            //See if we are already in the same module as exception ctor.
            if (exceptionCtor.DeclaringType.Module == type.Module)
            {
                _importedExceptionCtors.Add(type.Module, exceptionCtor);
                return exceptionCtor;
            }

            // Other modules get a reference imported into them, which is then cached.
            importedExceptionCtor = type.Module.ImportReference(exceptionCtor);
            _importedExceptionCtors.Add(type.Module, importedExceptionCtor);
            return importedExceptionCtor;
        }

        /// <summary>
        /// Returns the first explicit preservation found walking outward. Example: for nested type
        /// A.B.C where only A is preserved with Methods, C and B are passed over and Methods is
        /// returned. A top-level type with none yields Nothing.
        /// </summary>
        TypePreserve GetFirstPreservation(TypeDefinition type)
        {
            if (Annotations.IsPreserved(type))
                return Annotations.GetPreserve(type);
            if (type.DeclaringType == null)
                return TypePreserve.Nothing;
            return GetFirstPreservation(type.DeclaringType);
        }
    }
}
