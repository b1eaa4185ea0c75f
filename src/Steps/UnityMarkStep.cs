using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;
using Unity.Options;

namespace AlreTro.Steps
{
    /// <summary>
    /// This mark step extends the linker's marking with rules for members the runtime needs without
    /// visible IL references. These include Windows Runtime projections and factories, XAML
    /// adapters, crypto providers, WebRequest handlers, and serialized script types. Unresolved
    /// interface and abstract methods are collected for a final pass.
    /// </summary>
    public class UnityMarkStep : MarkStep
    {
        private const string s_CryptoNamespace = "System.Security.Cryptography";

        private readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
        private readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();

        public UnityLinkContext Context
        {
            get { return (UnityLinkContext)_context; }
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get { return Context.WindowsRuntimeProjections; }
        }


        public UnityAnnotationStore Annotations
        {
            get { return Context.Annotations; }
        }

        protected override void MarkMethods(TypeDefinition type)
        {
            using (new AnnotationsDependency(Tracer, type))
            {
                base.MarkMethods(type);

                if (type.IsInterface)
                {
                    foreach (var itf in type.Interfaces)
                    {
                        var resolvedItf = ResolveTypeDefinition(itf.InterfaceType);
                        if (resolvedItf != null) // Might be external type and can't resolve.
                            MarkMethods(resolvedItf);
                    }
                }
            }
        }

        protected override bool ShouldParseMethodBody(MethodDefinition method)
        {
            var stubAction = Annotations.GetStubAction(method);

            switch (stubAction)
            {
                // A forced stub never has its body parsed, so its callees are not kept on its
                // account.
                case StubAction.Force:
                    return false;
                case StubAction.IfNotUsed:
                    // With IfNotUsed, the body is parsed only once the method has been marked.
                    // Until then it stays unparsed, so nothing it references gets marked.
                    if (!Annotations.IsMarked(method))
                        return false;
                    break;
                case StubAction.None:
                    break;
                default:
                    // Any StubAction value added later must be handled above, or marking throws.
                    throw new ArgumentException(string.Format("Unhandled {0} value of {1}", nameof(StubAction), stubAction));
            }

            return base.ShouldParseMethodBody(method);
        }

        private void MarkWindowsRuntimeFactory(MethodDefinition method)
        {
            // Both attribute kinds can name a factory type. Composable factories differ only in
            // the two trailing arguments checked below.
            var attributesOnActivatableType = method.DeclaringType.CustomAttributes.Where(a => a.AttributeType.FullName == "Windows.Foundation.Metadata.ActivatableAttribute" || a.AttributeType.FullName == "Windows.Foundation.Metadata.ComposableAttribute");
            // XAML may reference factories on the managed side. Find all possible factories for this type and mark the compatible ones.
            var declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
            foreach (var activatableAttribute in attributesOnActivatableType)
            {
                // The first constructor argument is read without a count check. Every matching
                // attribute is expected to carry at least one argument.
                var argument = activatableAttribute.ConstructorArguments[0];

                if (argument.Type.FullName != "System.Type")
                    continue; // ignore old activatable attribute with statically activatable versions instead of factory type

                var factoryType = ((TypeReference)argument.Value).Resolve();

                foreach (var factory in factoryType.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr)))
                {
                    // Worked example: a composable constructor with 2 parameters needs a factory
                    // method with 4. The first 2 match the constructor's parameter types, and the
                    // last two are System.Object and System.Object&. An activatable constructor
                    // with 2 parameters needs a factory with exactly 2.
                    var expectedArgCount = activatableAttribute.AttributeType.Name == "ComposableAttribute" ? 2 : 0; // Composable factories take (Object baseInterface, Object& innerInterface) arguments

                    if (factory.Parameters.Count != method.Parameters.Count + expectedArgCount)
                        continue;

                    var parametersMatch = true;

                    // Only the leading parameters are compared pairwise. The composable extras are
                    // checked separately below.
                    for (var i = 0; i < method.Parameters.Count; ++i)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(factory.Parameters[i].ParameterType, method.Parameters[i].ParameterType))
                        {
                            parametersMatch = false;
                            break;
                        }
                    }
                    if (!parametersMatch)
                        continue;

                    if (expectedArgCount != 0)
                    {
                        // This check is reached only for composable factories, whose parameter
                        // count is already known to be at least 2.
                        if (factory.Parameters[factory.Parameters.Count - 2].ParameterType.FullName != "System.Object")
                            continue;
                        if (factory.Parameters[factory.Parameters.Count - 1].ParameterType.FullName != "System.Object&")
                            continue;
                    }

                    // The attribute is kept along with the factory, since it is what links the
                    // type to its factory.
                    MarkCustomAttribute(activatableAttribute); // Mark ActivatableAttribute that contains factory declerations
                    MarkMethod(factory);
                }
            }
        }

        private IEnumerable<TypeDefinition> GetAllMarkedTypes()
        {
            return _context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked);
        }

        protected override void DoAdditionalProcessing()
        {
            // Take a snapshot of the marked types first. MarkMethod below can mark further types,
            // and the lazy query would change underneath the loops if it were walked directly.
            var markedTypes = GetAllMarkedTypes().ToArray(); // Make a copy since ToArray is greedy

            // Interface methods that failed to resolve are recorded during marking and only
            // handled here, once the set of marked types is known. An implementation is marked
            // only when no annotation file processed it and normal marking did not already reach
            // it.
            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);
                foreach (var markedType in markedTypes)
                {
                    if (markedType.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition)))
                    {
                        var method = markedType.Methods.FirstOrDefault(m => AddUnresolvedStubsStep.IsInterfaceImplementation(missingInterfaceMethod, m));
                        if (method == null)
                            continue;

                        // if the user annotated the method with a custom linker annotation file, we don't want to replace that with a stub
                        if (Annotations.IsProcessed(method))
                            continue;

                        // if our Stripping system also marks this method used, then it means a user assembly has defined this method, so we take that (either way is fine though)
                        if (Annotations.IsMarked(method))
                            continue;

                        MarkMethod(method);
                    }
                }
            }

            // This is the same pass for unresolved abstract methods. Implementations are matched
            // on signature in any marked type deriving from the abstract declaring type.
            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                var typeDefinition = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);

                foreach (var markedType in markedTypes)
                {
                    if (markedType.DerivesFrom(typeDefinition))
                    {
                        // we use similar logic here as in the field lookup to see if we have an implementation for this method
                        var method = markedType.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));
                        if (method == null)
                            continue;

                        // if the user annotated the method with a custom linker annotation file, we don't want to replace that with a stub
                        if (Annotations.IsProcessed(method))
                            continue;

                        // if our Stripping system also marks this method used, then it means a user assembly has defined this method, so we take that (either way is fine though)
                        if (Annotations.IsMarked(method))
                            continue;

                        MarkMethod(method);
                    }
                }
            }
        }

        protected override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            ApplySpecialTypeRules(type);

            if (type.IsWindowsRuntime)
            {
                var projectedToClr = WindowsRuntimeProjections.ProjectToClr(type);
                // The projection returns the type itself when there is no mapping, so only a real
                // counterpart gets marked.
                if (projectedToClr != type)
                {
                    MarkType(projectedToClr);

                    // Interfaces and value types have no constructors with factories, so only
                    // classes are scanned.
                    if (!type.IsInterface && !type.IsValueType)
                    {
                        // XAML may reference types and members on the managed side which are not referenced on the C++ side.
                        // We need to keep these factories because they are required for biding.
                        // For example: m_ComboBox.Items.Add("Foo") will fail without keeping the IVector<Object> factory.
                        foreach (var method in type.Methods)
                        {
                            if (method.IsConstructor)
                                MarkWindowsRuntimeFactory(method);
                        }
                    }
                }
            }
            else
            {
                var projectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
                if (projectedToWindowsRuntime != type)
                    MarkType(projectedToWindowsRuntime);
            }

            if (type.HasInterfaces)
            {
                foreach (var itf in type.Interfaces)
                {
                    // Imported, Windows Runtime and abstract types are skipped. Only concrete
                    // managed classes need the full interface method set for their interfaces.
                    if (!type.IsImport && !type.IsWindowsRuntime && !type.IsAbstract)
                    {
                        var resolvedItf = ResolveTypeDefinition(itf.InterfaceType);
                        if (resolvedItf != null)
                        {
                            // The native side calls these interfaces through their vtables, so
                            // every method must be kept, not just those called from managed code.
                            if (resolvedItf.IsImport || resolvedItf.IsWindowsRuntime)
                            {
                                MarkMethods(resolvedItf);
                            }
                            else
                            {
                                var projectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(resolvedItf);
                                // For a managed interface with a Windows Runtime counterpart, both
                                // sides are kept whole so the mapping between them stays complete.
                                if (projectedToWindowsRuntime != resolvedItf)
                                {
                                    MarkMethods(resolvedItf);
                                    MarkMethods(projectedToWindowsRuntime);
                                }
                            }
                        }
                    }
                }
            }

            if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation" && type.Name == "DateTime")
            {
                // SingleOrDefault throws if more than one ToLocalTime(bool) overload is found. A
                // missing one is simply skipped.
                var dateTimeOffsetType = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope).Resolve();
                var toLocalTimeMethod = dateTimeOffsetType.Methods.SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
                if (toLocalTimeMethod != null)
                    MarkMethod(toLocalTimeMethod);
            }

            if (IsMonoBehaviorTypeThatShouldHaveAllFieldsAndMethodsPreserved(type))
            {
                // Our runtime instantiates MonoBehaviors, and some MonoBehaviors are only referenced from serialized data.
                // We need to preserve these types and all their fields/methods, since we can't detect by things called
                // from code which are required.
                MarkFields(type);
                MarkMethods(type);
            }
            else if (Utilities.IsMonoBehaviourOrScriptableObject(Context, type))
            {
                // MonoBehavior/ScriptableObject are instantiated by the runtime and this code isn't visible with our analysis of whole program, so ensure any fields are kept and they are serializable
                MarkFields(type);
            }
        }

        void MarkFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                MarkField(field);

                // If this field is a non serializable type (e.g. class, not struct) with references to more classes containing serializable fields, mark all of the nested type's fields as well.
                foreach (var nestedTypeField in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType))
                    MarkField(nestedTypeField);
            }
        }

        bool IsMonoBehaviorTypeThatShouldHaveAllFieldsAndMethodsPreserved(TypeDefinition type)
        {
            if (!Utilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return false;

            // An unmarked MonoBehaviour or ScriptableObject reaches this check only when something
            // else is processing it. With no code reference at all it can only be created from
            // serialized data, so everything on it is kept.
            if (!Annotations.IsMarked(type))
                return true;

            // User explicitly told us to preserve everything
            if (Annotations.IsPreserved(type) && Annotations.GetPreserve(type) != TypePreserve.Nothing)
                return true;

            // At least one method is referenced from code, so preserve the whole type so that anything that might use it through using from code will still see it.
            if (type.Methods.Any(m => Annotations.IsMarked(m)))
                return true;

            // If at least one field is referenced from code, then the type could be used in practice, and something could also use it without visible uses from code, so preserve the whole type.
            if (type.Fields.Any(f => Annotations.IsMarked(f)))
                return true;

            // The type is marked, but none of its own methods or fields are, and there is no
            // preserve request. In that case the caller keeps only its fields.
            return false;
        }

        protected override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            AddSpecialDependenciesFor(method);

            if (method.DeclaringType.IsWindowsRuntime)
            {
                if (method.IsStatic)
                {
                    // Static members of a Windows Runtime class are reached through the interfaces
                    // named by StaticAttribute. Methods there with the same name and matching
                    // signature, ignoring staticness, are marked together with explicit overrides.
                    var staticInterfaces = method.DeclaringType.CustomAttributes.Where(ca => ca.AttributeType.FullName == "Windows.Foundation.Metadata.StaticAttribute").Select(ca => (TypeReference)ca.ConstructorArguments[0].Value);
                    var overridesAndStaticMethods = staticInterfaces.Select(i => i.Resolve()).SelectMany(i => i.Methods).Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method))
                        .Cast<MethodReference>().Concat(method.Overrides);
                    foreach (var overridesOrStaticMethod in overridesAndStaticMethods)
                        MarkMethod(overridesOrStaticMethod);
                }
                else if (method.IsConstructor)
                    MarkWindowsRuntimeFactory(method);
            }
            else
            {
                // XAML on the C++ side may require various managed stubs and we may not see any references into these managed stubs.
                // This code explicitly tells the linker to keept the Xaml stubs around because without them
                // the C++ code will crash because the stub implementation will be missing.
                // For example: m_ComboBox.Items.Add("Foo") will fail without keeping the IVectorView<Object*> implementation.
                var projectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
                if (projectedToWindowsRuntime != method.DeclaringType)
                {
                    MarkMethods(projectedToWindowsRuntime);
                }
            }
        }

        void ApplySpecialTypeRules(TypeDefinition type)
        {
            // This only applies to System.Net.WebRequest from the System assembly. A type of the
            // same name elsewhere is left alone.
            if (type.FullName != "System.Net.WebRequest")
                return;

            if (type.Module.Assembly.Name.Name != "System")
                return;

            // Without a static constructor there is no body to inspect, and no handler types are
            // added.
            var ctor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (ctor == null)
                return;
            var instructions = ctor.Body.Instructions;
            // If the static constructor reads configuration through
            // ConfigurationManager.GetSection, the Net20 set of handler types is kept. Otherwise
            // the Unity set is kept. Types from either set that are absent from the link are
            // skipped.
            var profile = instructions.Any(IsGetSectionInvocation) ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile;

            var dependentTypes = profile
                .Select(t => _context.GetType(t))
                .Where(typeDefinition => typeDefinition != null);

            foreach (var dependentType in dependentTypes)
            {
                MarkType(dependentType);
                // Handlers are created without direct references, so each one is kept whole, not
                // just its type.
                MarkMethods(dependentType);
            }
        }

        static bool IsGetSectionInvocation(Instruction i)
        {
            var methodRef = i.Operand as MethodReference;
            if (methodRef == null)
                return false;
            if (methodRef.Name != "GetSection")
                return false;
            if (methodRef.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
                return false;
            return true;
        }

        void AddSpecialDependenciesFor(MethodDefinition method)
        {
            // CreateFromName builds providers from names at run time, so every provider it can
            // return must survive stripping whenever this method is marked.
            if (method.DeclaringType.Namespace == s_CryptoNamespace && method.DeclaringType.Name == "CryptoConfig" && method.Name == "CreateFromName")
            {
                using (new AnnotationsDependency(Tracer, method))
                {
                    MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                    MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                    // Internal types have no typeof access, so they are looked up by name only.
                    MarkCryptoType("DSASignatureDescription"); // Internal- DSASignatureDescription
                    MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                    MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));
                    MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));
                    MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                    MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                    MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                    MarkCryptoType("RSAPKCS1SHA1SignatureDescription"); // Internal- RSAPKCS1SHA1SignatureDescription
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));
                    MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                    MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                    MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
                }
            }
        }

        void MarkCryptoType(string typeName)
        {
            // mscorlib is searched first, then System.Core. A name found in neither is silently
            // skipped, so a missing provider does not fail the link.
            TypeDefinition typeDefinition = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (typeDefinition == null)
                typeDefinition = FindCryptoTypeInAssembly(typeName, "System.Core");

            if (typeDefinition == null)
                return;

            MarkType(typeDefinition);
            // Providers are created through their default constructor, so the type alone is not
            // enough.
            MarkDefaultConstructor(typeDefinition);
        }

        TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            // SingleOrDefault throws if two loaded assemblies share the name.
            var asm = _context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (asm == null)
                return null;

            return asm.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        void MarkCryptoType(Type type)
        {
            // Lookups are always made in the crypto namespace, so a type from any other namespace
            // would be searched under the wrong name. It is rejected here instead.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception("Unexpected security type: " + type);

            MarkCryptoType(type.Name);
        }

        protected override void HandleUnresolvedType(TypeReference reference)
        {
            // The assembly of an unresolved type is still marked so stubs can be added for it
            // later.
            AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);
            Context.AddUnresolvedType(reference);
        }

        protected override void HandleUnresolvedMethod(MethodReference reference)
        {
            var declaringTypeDefinition = ResolveTypeDefinition(reference.DeclaringType);

            if (declaringTypeDefinition == null)
            {
                // When the declaring type cannot be resolved, the method is handled as an
                // unresolved type.
                HandleUnresolvedType(reference.DeclaringType);
            }
            else
            {
                // Only interface and abstract declaring types are queued for the final pass.
                // Unresolved methods on concrete classes are only recorded.
                if (declaringTypeDefinition.IsInterface)
                    _missingInterfaceMethods.Add(reference);
                else if (declaringTypeDefinition.IsAbstract)
                    _missingAbstractClassMethods.Add(reference);
            }

            Context.AddUnresolvedMethod(reference);
        }

        protected override void ProcessMethod(MethodDefinition method)
        {
            var type = method.DeclaringType;

            if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation.Collections" && method.Name == "GetView")
            {
                // GetView on IMap or IVector is served by a read-only wrapper. The wrapper
                // constructor that takes the matching generic collection interface must be kept,
                // or the view cannot be built.
                bool isIMap = type.Name == "IMap`2";
                bool isIVector = type.Name == "IVector`1";
                if (isIMap || isIVector)
                {
                    var backingType = isIMap ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                    var backingTypeInterface = isIMap ? "IDictionary`2" : "IList`1";
                    // The wrapper is looked up in the scope of the core library, taken from the
                    // module's type system.
                    var backingTypeRef = new TypeReference("System.Collections.ObjectModel", backingType, type.Module, type.Module.TypeSystem.Void.Scope);
                    var backingTypeDefinition = backingTypeRef.Resolve();
                    foreach (var methodOnBackingType in backingTypeDefinition.Methods)
                    {
                        // Only the one-argument instance constructors are considered. These are
                        // the ones that wrap an existing collection.
                        if (!methodOnBackingType.HasThis || !methodOnBackingType.IsConstructor)
                            continue;
                        if (methodOnBackingType.Parameters.Count != 1)
                            continue;
                        var resolvedParamType = methodOnBackingType.Parameters[0].ParameterType.Resolve();
                        if (resolvedParamType.Namespace == "System.Collections.Generic" && resolvedParamType.Name == backingTypeInterface)
                            MarkMethod(methodOnBackingType);
                    }
                }
            }

            if (type.IsWindowsRuntime && type.Namespace == "Windows.UI.Xaml.Interop" && type.Name == "IBindableVector" && method.Name == "GetView")
            {
                // This adapter lives in a separate assembly that may not be part of the link.
                var nonWindowsRuntimeWinRTReference = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new Version(4, 0, 0, 0));
                var backingTypeRef = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter", type.Module, nonWindowsRuntimeWinRTReference);
                try
                {
                    var backingTypeDefinition = backingTypeRef.Resolve();
                    if (backingTypeDefinition != null)
                        foreach (var methodOnBackingType in backingTypeDefinition.Methods)
                        {
                            if (methodOnBackingType.IsConstructor)
                                MarkMethod(methodOnBackingType);
                        }
                }
                catch (AssemblyResolutionException)
                {
                }
            }

            if (type.IsWindowsRuntime && type.Namespace == "Windows.UI.Xaml.Input" && type.Name == "ICommand")
            {
                // This is an explicit dependency taken by the Il2Cpp plugin to projected WinRT Methods. If we strip these methods we effectively strip the internal
                // plugin.
                var icommandHelperRef = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", type.Module, new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new Version(4, 0, 0, 0)));
                try
                {
                    var icommandHelper = icommandHelperRef.Resolve();
                    if (icommandHelper != null)
                        MarkMethods(icommandHelper);
                }
                catch (AssemblyResolutionException)
                {
                }

                var marshalClass = new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal", type.Module, type.Module.TypeSystem.Object.Scope).Resolve();
                // The three-argument AddEventHandler and two-argument RemoveEventHandler overloads
                // are the ones kept. A missing overload is skipped, and duplicates would throw.
                var addEvent = marshalClass.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
                if (addEvent != null)
                    MarkMethod(addEvent);
                var removeEvent = marshalClass.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
                if (removeEvent != null)
                    MarkMethod(removeEvent);
            }

            // The extra marking above happens before normal processing, and for every method of
            // these types.
            base.ProcessMethod(method);
        }

        public override void Process(LinkContext context)
        {
            // Order matters here. The tracer entry is popped before the base pass and pushed back
            // after it, so later steps see the stack as it was. If base.Process throws, the push
            // is skipped.
            context.Tracer.Pop();                 // Remove the MarkStep tracer to allow for correct appdomain setup
            base.Process(context);
            // This restores the entry popped above, flagged as recursed, so the tracer stack is
            // balanced again once marking ends.
            context.Tracer.Push(this, recursed: true);
        }

        protected override bool ShouldMarkCustomAttribute(CustomAttribute ca)
        {
            // Preserve attributes drive marking decisions themselves but are never kept in the
            // output.
            if (ResolveFromPreserveAttribute.IsPreserveAttribute(ca.AttributeType))
                return false;

            if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
            {
                if (CompilerServicesSupport.IsSetOptionAttribute(ca))
                    return true;

                // With KeepUsedAttributeTypesOnly, ContextStatic is kept on IL2CPP. Every other
                // attribute falls through to the default rules.
                if (_context.KeepUsedAttributeTypesOnly)
                {
                    if (ca.AttributeType.FullName == "System.ContextStaticAttribute")
                        return true;
                }
            }
            // This attribute is always kept, on every runtime.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
                return true;

            return base.ShouldMarkCustomAttribute(ca);
        }

        protected override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute ca, MethodDefinition resolvedConstructor)
        {
            if (ResolveFromPreserveAttribute.IsPreserveAttribute(ca.AttributeType))
                return false;

            return base.ShouldMarkTopLevelCustomAttribute(ca, resolvedConstructor);
        }

        protected override void MarkThingsUsedViaReflection(MethodBody body)
        {
            var type = body.Method.DeclaringType;

            if (type.Namespace == "UnityEngine.UI" && type.Name == "ReflectionMethodsCache")
            {
                // ReflectionMethodsCache caches System.Reflection.Emit stuff, which linker does not support.
                // The cache is populated lazily, so instead of keeping it whole, we can let the linker strip it,
                // and we will look up instead from managed code (when running with mono).
                return;
            }


            base.MarkThingsUsedViaReflection(body);
        }
    }
}
