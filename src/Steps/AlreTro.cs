/*
 * Three linker step subclasses that adapt assembly output, XML-driven preservation and sweeping.
 * UnityOutputStep writes, copies and deletes assemblies through the base step and, for Windows
 * metadata assemblies, also copies or deletes the .dll next to the .winmd. UnityResolveFromXmlStep
 * reads link XML and skips nodes whose feature attribute names a feature in the context's
 * DontPreserveFeatures. It also honours ignoreIfMissing and ignoreIfUnreferenced, and records stub
 * actions for methods in the annotation store. UnitySweepStep reads those stub actions back so
 * stubbed elements escape removal. It turns the base sweep's removal callbacks into per-assembly
 * statistics, written to SweepReport.log when reporting is enabled.
 */
namespace AlreTro.Steps {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.XPath;
    using Mono.Cecil;
    using Mono.Linker;
    using Mono.Linker.Steps;
    using NiceIO;
    using Unity.IL2CPP;
    using Unity.IL2CPP.Common;

    /// <summary>
    /// Output step that names output files by module kind and carries a .winmd's companion .dll
    /// through writing, copying and deleting.
    /// </summary>
    public class UnityOutputStep : OutputStep {
        public UnityOutputStep() { }

        /// <summary>
        /// After the base writes the assembly, a .winmd also gets the .dll from beside its source
        /// module copied into the output directory.
        /// </summary>
        protected override void WriteAssembly(AssemblyDefinition assembly, string directory,
            WriterParameters writerParameters) {
            base.WriteAssembly(assembly, directory, writerParameters);
            CopyDllFileIfNeeded(assembly, directory);
        }

        /// <summary>
        /// Same companion .dll handling as WriteAssembly, applied after the base copy.
        /// </summary>
        protected override void CopyAssembly(AssemblyDefinition assembly, string directory) {
            base.CopyAssembly(assembly, directory);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void DeleteAssembly(AssemblyDefinition assembly, string directory) {
            // If the target file doesn't exist, there is no associated .dll to delete either.
            string targetFile = GetAssemblyFileName(assembly, directory);
            if (File.Exists(targetFile)) {
                var mainModule = assembly.MainModule;
                // For a .winmd, base.DeleteAssembly deletes the .winmd only.  It drops the associated .dll on the floor.
                // To avoid that, we'll explicitly delete the .dll here.
                bool isWinMd = mainModule.MetadataKind == MetadataKind.WindowsMetadata;
                if (isWinMd) {
                    // The .dll path is the target path with its extension swapped, e.g.
                    // out/Foo.winmd becomes out/Foo.dll.
                    File.Delete(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll"));
                }
            }
            // The base delete comes after the File.Exists check above, which needs the target file
            // as it stood before this call.
            base.DeleteAssembly(assembly, directory);
        }

        /// <summary>
        /// Only Windows metadata assemblies have a companion; the source .dll is looked up beside
        /// the module's original file, not in the output directory.
        /// </summary>
        private void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory) {
            bool isWinMd = assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata;
            if (!isWinMd) {
                return;
            }

            // For a .winmd, base.CopyAssembly copies the .winmd only.  We also need to copy the .dll.
            string dllSourceFile = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");
            if (!File.Exists(dllSourceFile)) {
                // No .dll next to the source .winmd, so there is nothing to copy.
                return;
            }

            string dllDestFile = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");
            // Comparing full paths catches relative and absolute spellings of one file, so a file
            // is never copied onto itself.
            if (Path.GetFullPath(dllSourceFile) == Path.GetFullPath(dllDestFile)) {
                return;
            }

            // Overwrite is true, so an existing .dll in the output directory is replaced.
            File.Copy(dllSourceFile, dllDestFile, true);
        }

        /// <summary>
        /// Location the module was read from, taken from the main module's FileName.
        /// </summary>
        private static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly) {
            return new FileInfo(assembly.MainModule.FileName);
        }

        /// <summary>
        /// The extension comes from module kind and metadata kind: any non-Dll module gets .exe, an
        /// ECMA-335 Dll gets .dll, and a Dll with any other metadata kind gets .winmd. The simple
        /// assembly name is used, so assembly Foo as an Ecma335 Dll maps to directory/Foo.dll
        /// whatever file it was read from.
        /// </summary>
        protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory) {
            var mainModule = assembly.MainModule;

            string extension = ".exe";
            if (mainModule.Kind == ModuleKind.Dll) {
                extension = mainModule.MetadataKind == MetadataKind.Ecma335 ? ".dll" : ".winmd";
            }

            string name = assembly.Name.Name + extension;
            return Path.Combine(directory, name);
        }
    }

    /// <summary>
    /// Link-XML step that checks each assembly, type, event, field, property and method node for a
    /// disabled feature before handing it to the base step.
    /// </summary>
    public class UnityResolveFromXmlStep : ResolveFromXmlStep {
        /// <summary>
        /// Attribute names read from link XML nodes.
        /// </summary>
        static readonly string _windowsruntime = "windowsruntime";
        static readonly string _ignoreIfMissing = "ignoreIfMissing";
        static readonly string _ignoreIfUnreferenced = "ignoreIfUnreferenced";
        static readonly string _stub = "stub";

        /// <summary>
        /// Path of the link file; null when built from an embedded resource, which selects the
        /// resource wording of the missing-assembly error.
        /// </summary>
        string _file;

        /// <summary>
        /// Casts the base context, so the step must run with a UnityLinkContext or the cast throws
        /// InvalidCastException.
        /// </summary>
        public UnityLinkContext Context {
            get { return (UnityLinkContext)base.Context;  } 
        }

        public UnityAnnotationStore Annotations {
            get { return Context.Annotations;  }
        }
        public UnityResolveFromXmlStep(string file) : base(new XPathDocument(file), file) {
            _file = file;
        }

        /// <summary>
        /// The display name passed to the base is the assembly simple name followed by the resource
        /// name, e.g. "Foo Resource: bar.xml".
        /// </summary>
        public UnityResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly)
            : base(document, resourceName, resourceAssembly, string.Format("{0} Resource: {1}", resourceAssembly.Name.Name, resourceName)) { }

        /// <summary>
        /// Assembly nodes are resolved one at a time. A resolution failure is swallowed when
        /// ignoreIfMissing parses to a non-zero integer; otherwise it is wrapped in
        /// XmlResolutionException, which names the assembly and, for file input, the link file.
        /// </summary>
        protected override void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator) {
            while (iterator.MoveNext()) {

                AssemblyNameReference name = GetAssemblyName(iterator.Current);
                try {
                    var assembly = GetAssembly(context, name);
                    // A null result from GetAssembly skips the node without error.
                    if (assembly != null)
                        ProcessAssembly(assembly, iterator);
                } catch (AssemblyResolutionException ex) {
                    if (!GetIgnoreIfMissing(iterator.Current)) {
                        var msg = (_file == null)
                            //Resource case
                            ? string.Format("Unable to find the file for the assembly named '{0}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.", name)
                            : string.Format("Unable to find the file for the assembly named '{0}' specified in link file '{1}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.", name, _file);
                        throw new XmlResolutionException(msg, ex);
                    }
                }
            }
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator) {
            // Disabled-feature nodes are dropped before the unreferenced check, so nothing beneath
            // them reaches the base step.
            if (TaggedWithDisabledFeature(iterator.Current)) {
                return;
            }

            // Skipped when ignoreIfUnreferenced is non-zero and the context does not already
            // report an assembly of this simple name.
            if (GetIgnoreIfUnreferenced(iterator.Current) && !Context.HasAssembly(assembly.Name.Name)) {
                return;
            }

            base.ProcessAssembly(assembly, iterator);
        }

        protected override void ProcessType(TypeDefinition type, XPathNavigator nav) {
            if (TaggedWithDisabledFeature(nav)) {
                //type needs special handling here as it is not in an iterator, it's just nav
                return;
            }
            
            base.ProcessType(type, nav);
        }

        /// <summary>
        /// Event, field and property nodes follow the same pattern: a disabled feature drops the
        /// node, and anything else goes to the base step.
        /// </summary>
        protected override void ProcessEvent(TypeDefinition type, XPathNodeIterator iterator) {
            if (TaggedWithDisabledFeature(iterator.Current)) {
                return;
            }
            
            base.ProcessEvent(type, iterator);
        }

        protected override void ProcessField(TypeDefinition type, XPathNodeIterator iterator) {
            if (TaggedWithDisabledFeature(iterator.Current)) {
                return;
            }

            base.ProcessField(type, iterator);
        }

        protected override void ProcessProperty(TypeDefinition type, XPathNodeIterator iterator) {
            if (TaggedWithDisabledFeature(iterator.Current)) {
                return;
            }

            base.ProcessProperty(type, iterator);
        }

        /// <summary>
        /// True only when the node has a non-empty feature attribute found in
        /// Context.DontPreserveFeatures; a node without the attribute is never treated as disabled.
        /// </summary>
        private bool TaggedWithDisabledFeature(XPathNavigator nav) {
            string feature = GetAttribute(nav, "feature");
            if (string.IsNullOrEmpty(feature)) {
                return false;
            }

            return Context.DontPreserveFeatures.Contains(feature);
        }

        /// <summary>
        /// A missing or non-numeric value leaves TryParse's output at 0, so only an integer other
        /// than zero sets the flag: "1" and "-1" give true, while "true" and an absent attribute
        /// give false.
        /// </summary>
        private static bool GetIgnoreIfMissing(XPathNavigator nav) {
            string value = GetAttribute(nav, _ignoreIfMissing);
            int ret;
            Int32.TryParse(value, out ret);
            return (ret != 0);
        }

        /// <summary>
        /// Same parsing rule as GetIgnoreIfMissing, applied to the ignoreIfUnreferenced attribute.
        /// </summary>
        private static bool GetIgnoreIfUnreferenced(XPathNavigator nav) {
            string value = GetAttribute(nav, _ignoreIfUnreferenced);
            int ret;
            Int32.TryParse(value, out ret);
            return (ret != 0);
        }

        protected override void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator) {
            if (TaggedWithDisabledFeature(iterator.Current)) {
                return;
            }

            string stubVal = GetAttribute(iterator.Current, _stub);

            // The stub value is matched case-insensitively against StubAction, e.g. "ifnotused"
            // gives IfNotUsed; an unrecognised name makes Enum.Parse throw ArgumentException.
            StubAction stub = String.IsNullOrEmpty(stubVal) ? StubAction.None : (StubAction)Enum.Parse(typeof(StubAction), stubVal, true);

            // An explicit "None" behaves like an absent attribute; a stubbed node is never passed
            // to base.ProcessMethod.
            if (stub == StubAction.None)
                base.ProcessMethod(type, iterator);
            else
                ProcessStubbedMethod(type, iterator, stub);
        }

        /// <summary>
        /// Signature and name are applied independently, so one node can stub the signature match
        /// plus every method sharing the name, including overloads.
        /// </summary>
        private void ProcessStubbedMethod(TypeDefinition type, XPathNodeIterator iterator, StubAction stub) {
            string signature = GetSignature(iterator.Current);
            if (!String.IsNullOrEmpty(signature)) {
                MethodDefinition method = GetMethod(type, signature);
                if (method != null)
                    Annotations.SetStubbed(method, stub);
                else
                    AddUnresolveMarker(string.Format("T: {0}; M: {1}", type, signature));
            }

            // Name matching records nothing when no method has that name.
            string name = GetAttribute(iterator.Current, "name");
            if (!String.IsNullOrEmpty(name) && type.HasMethods)
                foreach (MethodDefinition method in type.Methods)
                    if (method.Name == name)
                        Annotations.SetStubbed(method, stub);
        }

        /// <summary>
        /// Reads the windowsruntime attribute: "true" in any letter case, compared under the
        /// current culture, marks the reference IsWindowsRuntime, and any other value leaves the
        /// base result unchanged.
        /// </summary>
        protected override AssemblyNameReference GetAssemblyName(XPathNavigator nav) {
            var name = base.GetAssemblyName(nav);

            var windowsRuntimeAttribute = GetAttribute(nav, _windowsruntime);
            if (string.Equals(windowsRuntimeAttribute, "true", StringComparison.CurrentCultureIgnoreCase)) {
                name.IsWindowsRuntime = true;
            }
            return name;
        }

        /// <summary>
        /// Prefixes the base description with "Unity".
        /// </summary>
        public override string ToString() {
            return string.Format("Unity{0}", base.ToString());
        }
    }

    /// <summary>
    /// Sweep step that spares stubbed elements and turns the base step's removal callbacks into a
    /// per-assembly report.
    /// </summary>
    public class UnitySweepStep : SweepStep {
        /// <summary>
        /// Removal record for one assembly, keyed by full type names; ModifiedTypes holds types
        /// that lost members and TypeRemovals holds removed types.
        /// </summary>
        class AssemblySweepStats {
            /// <summary>
            /// Maps the declaring type's full name to the names of its removed methods, built with
            /// GetFullName.
            /// </summary>
            public readonly Dictionary<string, List<string>> TypeToMethods = new Dictionary<string, List<string>>();

            /// <summary>
            /// Maps the declaring type's full name to the FullName of each removed field.
            /// </summary>
            public readonly Dictionary<string, List<string>> TypeToFields = new Dictionary<string, List<string>>();

            public readonly HashSet<string> ModifiedTypes = new HashSet<string>();

            public readonly HashSet<string> TypeRemovals = new HashSet<string>();

            /// <summary>
            /// The counters are independent tallies, so one removed type can raise several; a
            /// nested generic interface adds to Nested, Interfaces, WithGenerics and
            /// InterfacesWithGenerics.
            /// </summary>
            public int TypeRemovalCounterNested;
            public int TypeRemovalCounterInterfaces;
            public int TypeRemovalCounterAbstractClass;
            public int TypeRemovalCounterWithGenerics;
            public int TypeRemovalCounterInterfacesWithGenerics;
            public int TypeRemovalCounterAbstractClassWithGenerics;
            public int TypeRemovalCounterAttributes;

            /// <summary>
            /// Simple names of assembly references dropped from this assembly; a set, so a repeat
            /// counts once.
            /// </summary>
            public readonly HashSet<string> ReferencesRemoved = new HashSet<string>();

            /// <summary>
            /// Every type listed in the report section: types with removed members plus removed
            /// types, each once.
            /// </summary>
            public IEnumerable<string> AllTypes {
                get { return ModifiedTypes.Concat(TypeRemovals).Distinct(); }
            }

            public void AddRemovedType(TypeDefinition type) {
                TypeRemovals.Add(type.FullName);
                // Interfaces are abstract in metadata too, so the else keeps them out of the
                // abstract-class count; the generic split below follows the same order.
                if (type.IsInterface) {
                    TypeRemovalCounterInterfaces++;
                }
                else if (type.IsAbstract) {
                    TypeRemovalCounterAbstractClass++;
                }

                if (type.HasGenericParameters) TypeRemovalCounterWithGenerics++;
                if (type.IsInterface && type.HasGenericParameters) TypeRemovalCounterInterfacesWithGenerics++;
                else if (type.IsAbstract && type.HasGenericParameters) TypeRemovalCounterAbstractClassWithGenerics++;
                if (type.IsAttribute()) TypeRemovalCounterAttributes++;
                if (type.IsNested) TypeRemovalCounterNested++;
            }

            public void AddRemovedMethod(MethodDefinition method) {
                AddMemberElementToTable(TypeToMethods, method, m => m.GetFullName());
            }

            public void AddRemovedField(FieldDefinition field) {
                AddMemberElementToTable(TypeToFields, field);
            }

            /// <summary>
            /// The first member from a declaring type creates its list and registers the type as
            /// modified; the stored name comes from getName when given, otherwise from the member's
            /// FullName.
            /// </summary>
            void AddMemberElementToTable<T>(Dictionary<string, List<string>> table, T member, Func<T, string> getName = null) where T : MemberReference {
                List<String> members;
                if (!table.TryGetValue(member.DeclaringType.FullName, out members)) {
                    table[member.DeclaringType.FullName] = members = new List<string>();
                    ModifiedTypes.Add(member.DeclaringType.FullName);
                }

                members.Add(getName != null ? getName(member) : member.FullName);
            }
        }

        public const string SweepReportFileName = "SweepReport.log";
        /// <summary>
        /// Per-assembly statistics keyed by simple assembly name, created on first use by GetStats.
        /// </summary>
        readonly Dictionary<string, AssemblySweepStats> _assemblySweepStats = new Dictionary<string, AssemblySweepStats>();
        /// <summary>
        /// Removals that are not types, methods or fields, grouped by the runtime type of the
        /// removed element.
        /// </summary>
        readonly Dictionary<Type, List<string>> _uncategorizedTable = new Dictionary<Type, List<string>>();

        public UnityLinkContext Context => (UnityLinkContext) base.Context;

        public UnityAnnotationStore Annotations => Context.Annotations;

        public UnitySweepStep() : base(true) { }

        /// <summary>
        /// Report data is cleared first so an earlier Process call on this instance cannot leak
        /// into the report, which is written once the base sweep returns.
        /// </summary>
        protected override void Process() {
            ClearReportData();
            base.Process();
            WriteReport();
        }

        /// <summary>
        /// An element is removed only when the base step would remove it and it has no stub action;
        /// IfNotUsed and Force both keep it.
        /// </summary>
        protected override bool ShouldRemove<T>(T element) {
            return base.ShouldRemove(element) && Annotations.GetStubAction(element) == StubAction.None;
        }

        protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference) {
            GetStats(assembly).ReferencesRemoved.Add(reference.Name);
        }

        /// <summary>
        /// Dispatches on the element kind; the first matching kind records the removal and returns.
        /// </summary>
        protected override void ElementRemoved(IMetadataTokenProvider element) {
            var type = element as TypeDefinition;
            if (type != null) {
                GetStats(type).AddRemovedType(type);
                return;
            }

            var method = element as MethodDefinition;
            if (method != null) {
                GetStats(method).AddRemovedMethod(method);
                return;
            }

            var field = element as FieldDefinition;
            if (field != null) {
                GetStats(field).AddRemovedField(field);
                return;
            }

            // Add as 'Uncategorized' for other types (i.e MethodBody)
            List<string> uncategorizedRemovals;
            // One list per runtime type, created when an element of that type is first removed.
            if (!_uncategorizedTable.TryGetValue(element.GetType(), out uncategorizedRemovals)) {
                uncategorizedRemovals = new List<string>();
                _uncategorizedTable[element.GetType()] = uncategorizedRemovals;
            }
            uncategorizedRemovals.Add(element.ToString());
        }

        /// <summary>
        /// Only the first element is used, to find the declaring type, and the sweep then runs over
        /// type.Methods; an empty collection makes First() throw InvalidOperationException.
        /// </summary>
        protected override void SweepMethods(Mono.Collections.Generic.Collection<MethodDefinition> methods) {
            var type = methods.First().DeclaringType;
            // Imported interfaces take the placeholder path below instead of the base sweep.
            if (type.IsInterface && type.IsImport)
                SweepImportInterfaceMethods(type);
            else
                base.SweepMethods(type.Methods);
        }

        /// <summary>
        /// Unmarked methods of an imported interface are replaced in place by public abstract
        /// virtual placeholders with no parameters and a void return, so the number and order of
        /// method slots stay the same. Names combine a running counter with the old name, so the
        /// second unmarked method Foo becomes $__Stripped1_Foo.
        /// </summary>
        void SweepImportInterfaceMethods(TypeDefinition type) {
            var stripCounter = 0;

            // Note: "Don't want to invalidate the collection" so don't use foreach.
            for (int i = 0; i < type.Methods.Count; i++) {
                // Marked methods stay untouched and do not advance the counter.
                if (Annotations.IsMarked(type.Methods[i]))
                    continue;

                // Reported before the slot is overwritten, because afterwards type.Methods[i]
                // would be the placeholder instead of the original method.
                ElementRemoved(type.Methods[i]);
                var method = new MethodDefinition(string.Format(System.Globalization.CultureInfo.InvariantCulture, "$__Stripped{0}_{1}", stripCounter++, type.Methods[i].Name),
                    Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.HideBySig | Mono.Cecil.MethodAttributes.Virtual | Mono.Cecil.MethodAttributes.NewSlot | Mono.Cecil.MethodAttributes.Abstract, type.Module.TypeSystem.Void);
                type.Methods[i] = method;
            }
        }

        private void ClearReportData() {
            _assemblySweepStats.Clear();
            _uncategorizedTable.Clear();
        }

        AssemblySweepStats GetStats(AssemblyDefinition assemblyDefinition) {
            return GetStats(assemblyDefinition.Name.Name);
        }

        AssemblySweepStats GetStats(MemberReference member) {
            return GetStats(member.Module.Assembly.Name.Name);
        }

        /// <summary>
        /// Creates an empty record on first lookup, so callers never get null.
        /// </summary>
        AssemblySweepStats GetStats(string assemblyName) {
            AssemblySweepStats theStats = null;
            if (!_assemblySweepStats.TryGetValue(assemblyName, out theStats)) {
                _assemblySweepStats[assemblyName] = theStats = new AssemblySweepStats();
            }
            return theStats;
        }

        /// <summary>
        /// Does nothing unless LinkerOptions.EnableReport is set. Otherwise it writes a combined
        /// summary, then one section per assembly in name order, then one block per uncategorized
        /// element type.
        /// </summary>
        private void WriteReport() {
            if (!LinkerOptions.EnableReport)
                return;

            var outputPath = Context.OutputDirectory.ToNPath().EnsureDirectoryExists();
            
            // Opening a StreamWriter on a path replaces any existing report file.
            using (var writer = new StreamWriter(outputPath.Combine(SweepReportFileName).ToString())) {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Summary:");
                // The combined summary sums each counter across assemblies; field and method
                // totals count list entries, so 3 methods in one type plus 2 in another give 5.
                writer.WriteLine(string.Format("  Total Type Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()));
                writer.WriteLine(string.Format("    Nested = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()));
                writer.WriteLine(string.Format("    Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()));
                writer.WriteLine(string.Format("    Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()));
                writer.WriteLine(string.Format("    Generic Types = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Attributes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()));
                writer.WriteLine(string.Format("  Total Field Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeToFields.Values.Select(f => f.Count).Sum()).Sum()));
                writer.WriteLine(string.Format("  Total Method Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeToMethods.Values.Select(m => m.Count).Sum()).Sum()));
                writer.WriteLine("---------------------------------------------------");
                foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys)) {
                    WriteSectionForAssembly(writer, assemblyName);
                }

                // Uncategorized blocks follow dictionary enumeration order, while the entries
                // inside each block are sorted.
                foreach (var type in _uncategorizedTable.Keys) {
                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine(string.Format("{0} Removals:", type));
                    writer.WriteLine(string.Format("  Total: {0}", _uncategorizedTable[type].Count));
                    writer.WriteLine("---------------------------------------------------");
                    foreach (var typeName in ToSortedList(_uncategorizedTable[type]))
                        writer.WriteLine(typeName);
                }
            }
        }

        /// <summary>
        /// Lists every affected type in sorted order, each followed by its removed fields and then
        /// its removed methods, each group sorted by short name. A type with no recorded field or
        /// method removals is printed alone.
        /// </summary>
        void WriteSectionForAssembly(StreamWriter writer, string assemblyName) {
            var stats = _assemblySweepStats[assemblyName];

            var allTypes = stats.AllTypes.ToList();
            allTypes.Sort();

            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine(string.Format("Assembly: {0}", assemblyName));
            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Summary:");
            writer.WriteLine(string.Format("  Total Type Removals = {0}", stats.TypeRemovals.Count));
            writer.WriteLine(string.Format("    Nested = {0}", stats.TypeRemovalCounterNested));
            writer.WriteLine(string.Format("    Interfaces = {0}", stats.TypeRemovalCounterInterfaces));
            writer.WriteLine(string.Format("    Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClass));
            writer.WriteLine(string.Format("    Generic Types = {0}", stats.TypeRemovalCounterWithGenerics));
            writer.WriteLine(string.Format("    Generic Interfaces = {0}", stats.TypeRemovalCounterInterfacesWithGenerics));
            writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClassWithGenerics));
            writer.WriteLine(string.Format("    Attributes = {0}", stats.TypeRemovalCounterAttributes));
            writer.WriteLine(string.Format("  Total Field Removals = {0}", stats.TypeToFields.Values.Select(f => f.Count).Sum()));
            writer.WriteLine(string.Format("  Total Method Removals = {0}", stats.TypeToMethods.Values.Select(m => m.Count).Sum()));
            writer.WriteLine(string.Format("  References Removed = {0}", stats.ReferencesRemoved.Count));
            foreach (var reference in ToSortedList(stats.ReferencesRemoved))
                writer.WriteLine(string.Format("    {0}", reference));
            writer.WriteLine("---------------------------------------------------");
            foreach (var type in allTypes) {
                writer.WriteLine(string.Format("    {0}", type));
                List<string> fieldList = null;
                if (stats.TypeToFields.TryGetValue(type, out fieldList)) {
                    foreach (var fieldName in ToSortedList(fieldList.Select(ShortName)))
                        writer.WriteLine(string.Format("        {0}", fieldName));
                }
                List<string> methodList = null;
                if (stats.TypeToMethods.TryGetValue(type, out methodList)) {
                    foreach (var methodName in ToSortedList(methodList.Select(ShortName)))
                        writer.WriteLine(string.Format("        {0}", methodName));
                }
            }
        }

        /// <summary>
        /// Drops everything up to and including the first "::", e.g. "System.Int32 Foo::count"
        /// gives "count". Without "::", IndexOf returns -1 and the substring starts at 1, dropping
        /// only the first character.
        /// </summary>
        static string ShortName(string fullName) {
            return fullName.Substring(fullName.IndexOf("::") + 2);
        }

        /// <summary>
        /// Copies into a new list and sorts it with the default comparer, leaving the source
        /// collection unchanged.
        /// </summary>
        static ICollection<T> ToSortedList<T>(IEnumerable<T> collection) {
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
