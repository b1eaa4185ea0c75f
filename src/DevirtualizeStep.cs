/*
 * Finds virtual methods in assemblies the linker is rewriting that have no recorded overrides,
 * counts the callvirt sites that target them, and marks those methods final. Process first stores
 * the context and resets the counters. It then runs the call-site pass, then the finalizing pass,
 * and prints both counts. Both passes use the same candidate test and the override list from the
 * linker's annotations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro
{
    class DevirtualizeStep : IStep
    {
        /// <summary>
        /// Number of callvirt sites whose resolved target has exactly one possible implementation;
        /// reset at the start of every Process call.
        /// </summary>
        private int _virtualCallsRemoved = 0;
        private int _finalizedMethods = 0;
        /// <summary>
        /// Must be set before any helper runs, because PossibleImplementationsOf and
        /// AssembliesToProcess read it.
        /// </summary>
        private LinkContext _context;

        public void Process(LinkContext context)
        {
            _virtualCallsRemoved = 0;
            _finalizedMethods = 0;

            _context = context;
            // This pass must come before methods are made final: once IsFinal is set,
            // InvokingThisMethodCausesDynamicDispatch rejects the target, and its call sites would
            // no longer be counted.
            ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation();

            foreach (var method in MethodsIn(AssembliesToProcess()).Where(InvokingThisMethodCausesDynamicDispatch))
            {
                var implementations = PossibleImplementationsOf(method).ToArray();
                // A count of one means GetOverrides gave nothing, because the method itself is
                // always the first element.
                if (implementations.Count() == 1 && implementations.Single() == method)
                    FinalizeMethod(method);
            }

            Console.WriteLine("REPORT:");
            Console.WriteLine("finalizedMethods:" + _finalizedMethods);
            Console.WriteLine("virtualCallsRemoved:" + _virtualCallsRemoved);
        }

        void ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation()
        {
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(m => m.HasBody))
            {
                foreach (var callvirt in CallVirtsInstructionsIn(method))
                {
                    var methodReference = (MethodReference)callvirt.Operand;

                    var methodDefinition = methodReference.Resolve();
                    // Targets that don't resolve against the loaded assemblies are reported and
                    // their call sites are left as they are.
                    if (methodDefinition == null)
                    {
                        Console.WriteLine("Unable to resolve: " + methodReference);
                        continue;
                    }
                    if (!InvokingThisMethodCausesDynamicDispatch(methodDefinition))
                        continue;
                    var implementations = PossibleImplementationsOf(methodDefinition).ToArray();
                    // Any recorded override makes the count greater than one, so calls that can
                    // reach several bodies are skipped.
                    if (implementations.Count() != 1)
                        continue;
                    var implementation = implementations.Single();
                    if (methodDefinition != implementation)
                    {
                        callvirt.Operand = implementation;
                    }
                    _virtualCallsRemoved++;
                }
            }
        }

        private static bool InvokingThisMethodCausesDynamicDispatch(MethodDefinition methodDefinition)
        {
            // Non-virtual methods and methods already marked final bind to one body, so only
            // virtual methods without the final flag are candidates.
            return methodDefinition.IsVirtual && !methodDefinition.IsFinal;
        }

        void FinalizeMethod(MethodDefinition m)
        {
            m.IsFinal = true;
            _finalizedMethods++;
        }

        IEnumerable<MethodDefinition> PossibleImplementationsOf(MethodDefinition methodDefinition)
        {
            yield return methodDefinition;

            // A null list means no overrides were recorded. Otherwise each override follows the
            // method itself, so a method with two overrides yields three entries.
            List<MethodDefinition> overrides = _context.Annotations.GetOverrides(methodDefinition);
            if (overrides == null)
                yield break;

            foreach (MethodDefinition overridingMethod in overrides)
                yield return overridingMethod;
        }

        IEnumerable<AssemblyDefinition> AssembliesToProcess()
        {
            // Only assemblies whose action is Link are scanned; assemblies with any other action
            // are left out of both passes.
            return _context.GetAssemblies().Where(a => _context.Annotations.GetAction(a) == AssemblyAction.Link);
        }

        static IEnumerable<Instruction> CallVirtsInstructionsIn(MethodDefinition method)
        {
            // Only callvirt is inspected; plain call instructions are not looked at.
            return method.Body.Instructions.Where(i => i.OpCode == OpCodes.Callvirt);
        }

        static IEnumerable<MethodDefinition> MethodsIn(IEnumerable<AssemblyDefinition> assemblies)
        {
            // GetTypes on the main module includes nested types, so methods of nested classes are
            // visited. Other modules of a multi-module assembly are not.
            return assemblies.SelectMany(a => a.MainModule.GetTypes()).SelectMany(t => t.Methods);
        }
    }
}
