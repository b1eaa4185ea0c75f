// Stand-in for the Mono.Linker library's API (no registry serves a build of it): the link
// context, its annotations, the dependency tracer, the pipeline and the driver helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker.Steps;

namespace Mono.Linker
{
	/// <summary>
	/// The four assembly actions are only part of what the library's AssemblyAction offers.
	/// </summary>
	public enum AssemblyAction { Skip, Copy, Link, Delete }

	public enum MethodAction { Nothing, Parse, ForceParse }

	public enum TypePreserve { Nothing, All, Fields, Methods }

	[Flags]
	public enum I18nAssemblies
	{
		None = 0,
		CJK = 1,
		MidEast = 2,
		Other = 4,
		Rare = 8,
		West = 16,
		All = CJK | MidEast | Other | Rare | West
	}

	public class XmlResolutionException : Exception
	{
		public XmlResolutionException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class AssemblyResolver : BaseAssemblyResolver
	{
		public Dictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>();

		public bool IgnoreUnresolved { get; set; }

		public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
			AssemblyDefinition cached;
			if (AssemblyCache.TryGetValue(assembly.Name.Name, out cached))
				return cached;
			AssemblyCache[assembly.Name.Name] = assembly;
			return assembly;
		}

		protected override void Dispose(bool disposing)
		{
			foreach (var assembly in AssemblyCache.Values)
				assembly.Dispose();
			AssemblyCache.Clear();
			base.Dispose(disposing);
		}
	}

	public class UnintializedContextFactory
	{
		public virtual AnnotationStore CreateAnnotationStore(LinkContext context) => new AnnotationStore(context);
		public virtual Tracer CreateTracer(LinkContext context) => new Tracer(context);
	}

	public class LinkContext : IDisposable
	{
		public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
		{
			Pipeline = pipeline;
			Resolver = resolver;
			ReaderParameters = readerParameters;
			Actions = new Dictionary<string, AssemblyAction>();
			Annotations = factory.CreateAnnotationStore(this);
			Tracer = factory.CreateTracer(this);
		}

		public Pipeline Pipeline { get; }
		public AnnotationStore Annotations { get; }
		public Tracer Tracer { get; }
		public AssemblyResolver Resolver { get; }
		public ReaderParameters ReaderParameters { get; }
		public string OutputDirectory { get; set; }
		public AssemblyAction CoreAction { get; set; }
		public AssemblyAction UserAction { get; set; }
		public Dictionary<string, AssemblyAction> Actions { get; }
		public bool LinkSymbols { get; set; }
		public bool KeepTypeForwarderOnlyAssemblies { get; set; }
		public bool StripResources { get; set; }
		public bool EnableReducedTracing { get; set; }
		public bool KeepUsedAttributeTypesOnly { get; set; }

		/// <summary>
		/// An existing file is read; any other name is resolved through the resolver.
		/// </summary>
		public AssemblyDefinition Resolve(string name)
		{
			if (File.Exists(name))
				return Register(Resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(Path.GetFullPath(name), ReaderParameters)));
			return Resolve(new AssemblyNameReference(name, new Version()));
		}

		public AssemblyDefinition Resolve(IMetadataScope scope)
		{
			var module = scope as ModuleDefinition;
			if (module != null)
				return Register(module.Assembly);
			var name = scope as AssemblyNameReference ?? new AssemblyNameReference(scope.Name, new Version());
			return Register(Resolver.Resolve(name, ReaderParameters));
		}

		public TypeDefinition Resolve(TypeReference type) => TypeMapStep.Resolve(type);

		/// <summary>
		/// An assembly seen for the first time gets its symbols and its action.
		/// </summary>
		internal AssemblyDefinition Register(AssemblyDefinition assembly)
		{
			if (assembly != null && SeenFirstTime(assembly))
			{
				SafeReadSymbols(assembly);
				SetAction(assembly);
			}
			return assembly;
		}

		public bool SeenFirstTime(AssemblyDefinition assembly) => !Annotations.HasAction(assembly);

		public void SafeReadSymbols(AssemblyDefinition assembly)
		{
			if (!LinkSymbols || assembly.MainModule.HasSymbols)
				return;
			try
			{
				assembly.MainModule.ReadSymbols();
				Annotations.AddSymbolReader(assembly, assembly.MainModule.SymbolReader);
			}
			catch (Exception e) when (e is SymbolsNotFoundException || e is IOException || e is InvalidOperationException || e is BadImageFormatException)
			{
			}
		}

		public void SetAction(AssemblyDefinition assembly)
		{
			AssemblyAction action;
			if (!Actions.TryGetValue(assembly.Name.Name, out action))
				action = IsCore(assembly.Name.Name) ? CoreAction : UserAction;
			Annotations.SetAction(assembly, action);
		}

		static bool IsCore(string name)
		{
			// In this stub mscorlib, netstandard, System and names starting with "System." or
			// "Mono." count as core, so a name such as Microsoft.CSharp gets UserAction. The
			// library's check treats any name starting with "Microsoft" as core as well.
			return name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.") || name.StartsWith("Mono.");
		}

		public virtual AssemblyDefinition[] GetAssemblies() => Annotations.GetAssemblies().ToArray();

		public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(r => Resolve((IMetadataScope)r)).ToList();
		}

		/// <summary>
		/// "Ns.Type, Assembly" among the loaded assemblies (any of them without an assembly name).
		/// </summary>
		public TypeDefinition GetType(string fullName)
		{
			var parts = fullName.Split(new[] { ',' }, 2);
			var typeName = parts[0].Trim().Replace('+', '/');
			return GetAssemblies()
				.Where(a => parts.Length == 1 || a.Name.Name == parts[1].Trim())
				.Select(a => a.MainModule.GetType(typeName))
				.FirstOrDefault(t => t != null);
		}

		public void Dispose()
		{
			Resolver.Dispose();
		}
	}

	public class AnnotationStore
	{
		readonly LinkContext _context;
		readonly Dictionary<AssemblyDefinition, AssemblyAction> _assemblyActions = new Dictionary<AssemblyDefinition, AssemblyAction>();
		readonly Dictionary<MethodDefinition, MethodAction> _methodActions = new Dictionary<MethodDefinition, MethodAction>();
		readonly HashSet<object> _marked = new HashSet<object>();
		readonly HashSet<object> _processed = new HashSet<object>();
		readonly Dictionary<TypeDefinition, TypePreserve> _preserved = new Dictionary<TypeDefinition, TypePreserve>();
		readonly Dictionary<MethodDefinition, List<MethodDefinition>> _overrides = new Dictionary<MethodDefinition, List<MethodDefinition>>();
		readonly Dictionary<MethodDefinition, List<MethodDefinition>> _baseMethods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
		readonly Dictionary<AssemblyDefinition, ISymbolReader> _symbolReaders = new Dictionary<AssemblyDefinition, ISymbolReader>();

		public AnnotationStore(LinkContext context)
		{
			_context = context;
		}

		/// <summary>
		/// A mark is also a dependency of whatever the tracer is processing.
		/// </summary>
		public void Mark(object item)
		{
			if (item == null)
				return;
			_marked.Add(item);
			if (item is IMetadataTokenProvider)
				_context.Tracer.AddDependency(item);
		}

		public bool IsMarked(object item) => item != null && _marked.Contains(item);

		public void Processed(object item) => _processed.Add(item);
		public bool IsProcessed(object item) => _processed.Contains(item);

		public void SetPreserve(TypeDefinition type, TypePreserve preserve) => _preserved[type] = preserve;
		public bool IsPreserved(TypeDefinition type) => _preserved.ContainsKey(type);

		public TypePreserve GetPreserve(TypeDefinition type)
		{
			TypePreserve preserve;
			return _preserved.TryGetValue(type, out preserve) ? preserve : TypePreserve.Nothing;
		}

		public void SetAction(AssemblyDefinition assembly, AssemblyAction action) => _assemblyActions[assembly] = action;
		public bool HasAction(AssemblyDefinition assembly) => _assemblyActions.ContainsKey(assembly);
		public AssemblyAction GetAction(AssemblyDefinition assembly)
		{
			AssemblyAction action;
			// An assembly with no recorded action gives Skip in this stub. The library's
			// AnnotationStore throws InvalidOperationException instead.
			return _assemblyActions.TryGetValue(assembly, out action) ? action : AssemblyAction.Skip;
		}
		public ICollection<AssemblyDefinition> GetAssemblies() => _assemblyActions.Keys;

		public void SetAction(MethodDefinition method, MethodAction action) => _methodActions[method] = action;

		public MethodAction GetAction(MethodDefinition method)
		{
			MethodAction action;
			return _methodActions.TryGetValue(method, out action) ? action : MethodAction.Nothing;
		}

		public void AddOverride(MethodDefinition baseMethod, MethodDefinition overridingMethod)
		{
			Add(_overrides, baseMethod, overridingMethod);
			Add(_baseMethods, overridingMethod, baseMethod);
		}

		public List<MethodDefinition> GetOverrides(MethodDefinition method)
		{
			List<MethodDefinition> overrides;
			return _overrides.TryGetValue(method, out overrides) ? overrides : null;
		}

		internal List<MethodDefinition> GetBaseMethods(MethodDefinition method)
		{
			List<MethodDefinition> bases;
			return _baseMethods.TryGetValue(method, out bases) ? bases : null;
		}

		static void Add(Dictionary<MethodDefinition, List<MethodDefinition>> table, MethodDefinition key, MethodDefinition value)
		{
			List<MethodDefinition> list;
			if (!table.TryGetValue(key, out list))
				table[key] = list = new List<MethodDefinition>();
			if (!list.Contains(value))
				list.Add(value);
		}

		public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader) => _symbolReaders[assembly] = symbolReader;

		internal bool HasSymbolReader(AssemblyDefinition assembly) => _symbolReaders.ContainsKey(assembly);
	}

	/// <summary>
	/// Records "b uses e" edges between what is being processed (the top of its stack) and what
	/// it marks, once started, and writes them when the output is written.
	/// </summary>
	public class Tracer
	{
		readonly LinkContext _context;
		readonly Stack<object> _stack = new Stack<object>();
		readonly HashSet<Tuple<string, string>> _seen = new HashSet<Tuple<string, string>>();
		readonly List<Tuple<string, string>> _edges = new List<Tuple<string, string>>();
		bool _started;
		string _fileName;

		public Tracer(LinkContext context)
		{
			_context = context;
		}

		/// <summary>
		/// A bare file name, or none, lands in the output directory; a path is taken as it is.
		/// </summary>
		public string DependenciesFileName
		{
			get
			{
				var name = _fileName ?? "linker-dependencies.xml.gz";
				return Path.IsPathRooted(name) || Path.GetDirectoryName(name) != "" ? name : Path.Combine(_context.OutputDirectory, name);
			}
			set { _fileName = value; }
		}

		public void Start() => _started = true;

		public void Push(object item, bool recursed = false)
		{
			if (recursed && _stack.Count > 0)
				AddEdge(_stack.Peek(), item);
			_stack.Push(item);
		}

		public void Pop() => _stack.Pop();

		internal void AddDependency(object item)
		{
			if (_stack.Count > 0)
				AddEdge(_stack.Peek(), item);
		}

		void AddEdge(object user, object used)
		{
			if (!_started || user == null)
				return;
			if (_context.EnableReducedTracing && !(user is IMetadataTokenProvider && used is IMetadataTokenProvider))
				return;
			var edge = Tuple.Create(user.ToString(), used.ToString());
			if (_seen.Add(edge))
				_edges.Add(edge);
		}

		internal void Finish()
		{
			if (!_started)
				return;
			var fileName = DependenciesFileName;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
			using (Stream file = File.Create(fileName))
			using (var stream = fileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : file)
			using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
			{
				writer.WriteStartElement("dependencies");
				foreach (var edge in _edges)
				{
					writer.WriteStartElement("edge");
					writer.WriteAttributeString("b", edge.Item1);
					writer.WriteAttributeString("e", edge.Item2);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}
	}

	public class Pipeline
	{
		readonly List<IStep> _steps = new List<IStep>();

		public void AppendStep(IStep step) => _steps.Add(step);

		public void AddStepBefore(Type target, IStep step) => _steps.Insert(IndexOf(target), step);
		public void AddStepAfter(Type target, IStep step) => _steps.Insert(IndexOf(target) + 1, step);
		public void AddStepBefore(IStep target, IStep step) => _steps.Insert(_steps.IndexOf(target), step);
		public void AddStepAfter(IStep target, IStep step) => _steps.Insert(_steps.IndexOf(target) + 1, step);

		public void RemoveStep(Type target) => _steps.RemoveAll(s => s.GetType() == target);

		public IStep[] GetSteps() => _steps.ToArray();

		int IndexOf(Type target)
		{
			var index = _steps.FindIndex(s => s.GetType() == target);
			if (index < 0)
				throw new InvalidOperationException(string.Format("Step {0} is not in the pipeline", target.Name));
			return index;
		}

		/// <summary>
		/// Runs each step in turn, also the steps inserted while the pipeline runs.
		/// </summary>
		public void Process(LinkContext context)
		{
			// Each step stays in the list after it has run in this stub, so GetSteps still returns
			// them once Process ends. The library's pipeline removes each step as soon as it has
			// run.
			for (var i = 0; i < _steps.Count; i++)
			{
				var step = _steps[i];
				context.Tracer.Push(step);
				step.Process(context);
				context.Tracer.Pop();
			}
		}
	}

	public class Driver
	{
		/// <summary>
		/// The arguments are ignored in this stub. The library's Driver keeps them for its later
		/// run.
		/// </summary>
		public Driver(string[] args)
		{
		}

		/// <summary>
		/// "Type,Assembly" appends the step; "+Step:Type,Assembly" and "-Step:Type,Assembly" put it
		/// after or before the step whose type is named Step.
		/// </summary>
		public static void AddCustomStep(Pipeline pipeline, string spec)
		{
			string target = null;
			var after = spec.StartsWith("+");
			if (after || spec.StartsWith("-"))
			{
				var colon = spec.IndexOf(':');
				if (colon < 0)
					throw new ArgumentException(string.Format("Custom step {0} does not name a step to go beside", spec));
				target = spec.Substring(1, colon - 1);
				spec = spec.Substring(colon + 1);
			}

			var type = Type.GetType(spec);
			if (type == null || !typeof(IStep).IsAssignableFrom(type))
				throw new ArgumentException(string.Format("Custom step {0} could not be found", spec));
			var step = (IStep)Activator.CreateInstance(type, true);

			if (target == null)
			{
				pipeline.AppendStep(step);
				return;
			}
			var targetStep = pipeline.GetSteps().FirstOrDefault(s => s.GetType().Name == target);
			if (targetStep == null)
				throw new ArgumentException(string.Format("Pipeline step {0} could not be found", target));
			if (after)
				pipeline.AddStepAfter(targetStep, step);
			else
				pipeline.AddStepBefore(targetStep, step);
		}

		public static I18nAssemblies ParseI18n(string str)
		{
			var assemblies = I18nAssemblies.None;
			foreach (var name in str.Split(','))
				assemblies |= (I18nAssemblies)Enum.Parse(typeof(I18nAssemblies), name.Trim(), true);
			return assemblies;
		}
	}
}
