/*
 * Command-line front end of the linker. It builds a fixed pipeline of steps and a UnityLinkContext
 * with defaults. It then applies the parsed LinkerOptions to both, by setting context fields,
 * inserting resolution steps, and removing or adding optional steps. Finally it runs the pipeline
 * over the context. Errors in the options end the process with exit code 1, either through Usage
 * or Version, or when InitAndSetup fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using AlreTro.Steps;
using Unity.Options;

namespace AlreTro
{
	public class UnityDriver : Driver
	{
		private const string LinkerName = "Unity CIL Linker";
		private readonly IEqualityComparer<TypeReference> _typeComparer;
		private readonly IEqualityComparer<MethodReference> _methodComparer;
		/// <summary>
		/// Passed to CaptureInputSnapshot when the pipeline is built.
		/// </summary>
		private readonly string[] _originalArguments;
		public UnityDriver(string[] args) : this(args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
		{
			// Runs after the chained constructor, but the pipeline that reads this field is built
			// later, in Run.
			_originalArguments = args;
		}

		public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(args)
		{
			// The options are static and must be set up before anything reads LinkerOptions; on
			// failure the process exits instead of throwing.
			if (!LinkerOptions.InitAndSetup(args))
			{
				Environment.Exit(1);
			}

			_typeComparer = typeComparer;
			_methodComparer = methodComparer;
		}

		/// <summary>
		/// Turns any exception into a printed message and exit code 1; success gives 0.
		/// </summary>
		public int RunDriver()
		{
			try
			{
				RunDriverWithoutErrorHandling();
			}
			catch (Exception ex)
			{
				Console.WriteLine(string.Format("Fatal error in {0}", LinkerName));
				Console.WriteLine(ex);
				return 1;
			}
			return 0;
		}

		public void RunDriverWithoutErrorHandling()
		{
			try
			{
				Pauser.PauseIfEnabled();
				Run();
			}
			finally
			{
				// Pausing again in finally gives a chance to pause even when Run throws.
				Pauser.PauseIfEnabled();
			}
		}

		private void Run()
		{
			Pipeline standardPipeline = GetStandardPipeline();
			// The context is disposed once the pipeline has finished, including on failure.
			using (UnityLinkContext defaultContext = GetDefaultContext(standardPipeline))
			{
				I18nAssemblies assemblies = I18nAssemblies.All;
				ArrayList customSteps = new ArrayList();
				// Options are applied after the default context is made, so they override its
				// defaults, for example CoreAction.
				ParseArguments(standardPipeline, defaultContext, customSteps, out assemblies);
				foreach (string step in customSteps)
				{
					Driver.AddCustomStep(standardPipeline, step);
				}

				// The i18n loader must come after references are loaded; its set defaults to All
				// unless an i18n option was parsed.
				standardPipeline.AddStepAfter(typeof(LoadReferencesStep), new LoadI18nAssemblies(assemblies));
				standardPipeline.Process(defaultContext);
			}
		}

		private void ParseArguments(Pipeline p, UnityLinkContext context, ArrayList custom_steps, out I18nAssemblies assemblies)
		{

			assemblies = I18nAssemblies.All;

			var resolution_options_specified = false;

			// Version prints and exits, so nothing below runs.
			if (LinkerOptions.Version)
				Version();

			if (LinkerOptions.SearchDirectory != null)
			{
				foreach (var searchDirectory in LinkerOptions.SearchDirectory)
					context.Resolver.AddSearchDirectory(searchDirectory.MakeAbsolute().ToString());
			}

			if (LinkerOptions.DescriptorDirectory != null)
				context.DescriptorDirectories = LinkerOptions.DescriptorDirectory.Select((path) => path.MakeAbsolute()).ToArray();

			if (LinkerOptions.Out != null)
			{
				context.OutputDirectory = LinkerOptions.Out.MakeAbsolute().ToString();
			}

			context.CoreAction = LinkerOptions.CoreAction;

			if (LinkerOptions.AdditionalAction != null)
			{
				// Entries come in pairs of action name then assembly name, for example ["copy",
				// "Foo"] sets Actions["Foo"] to Copy; the name is parsed ignoring case.
				for (var i = 0; i < LinkerOptions.AdditionalAction.Length; i += 2)
				{
					var action = (AssemblyAction) Enum.Parse(typeof (AssemblyAction), LinkerOptions.AdditionalAction[i], true);
					context.Actions[LinkerOptions.AdditionalAction[i + 1]] = action;
				}
			}

			if (LinkerOptions.CustomStep != null)
			{
				foreach (var step in LinkerOptions.CustomStep)
				{
					custom_steps.Add(step);
				}
			}

			if (LinkerOptions.IncludeLinkXml != null)
			{
				foreach (var XMLFileName in LinkerOptions.IncludeLinkXml)
				{
					// Each resolution step is put before LoadReferencesStep, so the roots are in
					// place before references load.
					AddResolutionStep(p, new UnityResolveFromXmlStep(XMLFileName));
				}

				resolution_options_specified = true;
			}

			if (LinkerOptions.IncludeAssembly != null)
			{
				foreach (var assembly in LinkerOptions.IncludeAssembly)
				{
					AddResolutionStep(p, new ResolveFromAssemblyStep(assembly, ResolveFromAssemblyStep.RootVisibility.Any));
				}
				resolution_options_specified = true;
			}

			if (LinkerOptions.IncludeXApi != null)
			{
				foreach (var XApiFileName in LinkerOptions.IncludeXApi)
				{
					AddResolutionStep(p, new ResolveFromXApiStep(new XPathDocument(XApiFileName)));
				}

				resolution_options_specified = true;
			}

			if (!string.IsNullOrEmpty(LinkerOptions.I18n))
				assemblies = ParseI18n(LinkerOptions.I18n);

			if (LinkerOptions.Parameter != null)
			{
				// Giving this option at all stops the run with an exception.
				throw new NotImplementedException(string.Format("Support for {0} is not implemented yet", LinkerOptions.NameFor(nameof(LinkerOptions.Parameter))));
			}

			context.LinkSymbols = LinkerOptions.LinkSymbols;
			context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;
			context.StripResources = !LinkerOptions.DisableStripResources;

			// RegenerateGuidStep and UnityBlacklistStep are in the standard pipeline and are taken
			// out only on request.
			if (LinkerOptions.DisableRegenGuid)
				p.RemoveStep(typeof(RegenerateGuidStep));

			if (LinkerOptions.DisableEmbeddedLinkXml)
				p.RemoveStep(typeof(UnityBlacklistStep));

			// Snapshot steps run only when enabled, and enabling also creates the snapshot output
			// directory.
			if (!LinkerOptions.EnableSnapshot)
			{
				p.RemoveStep(typeof(CaptureInputSnapshot));
				p.RemoveStep(typeof(CaptureOutputSnapshot));
			}
			else
			{
				context.SetupSnapshotOutput(LinkerOptions.SnapshotOut);
			}

			// At least one of the three include options is required; without one, Usage prints
			// help and exits.
			if (!resolution_options_specified)
				Usage($"No resolver was created (use {LinkerOptions.NameFor(nameof(LinkerOptions.IncludeLinkXml))}, {LinkerOptions.NameFor(nameof(LinkerOptions.IncludeAssembly))} or {LinkerOptions.NameFor(nameof(LinkerOptions.IncludeXApi))})");

			if (LinkerOptions.DependenciesFile != null)
				context.Tracer.DependenciesFileName = LinkerOptions.DependenciesFile;

			if (LinkerOptions.EnableReport)
			{
				// The report goes to DependenciesFile, or to "linkreport.xml.gz" if that is not
				// set. A relative name goes under the output directory, for example "deps.xml" with
				// Out "build" gives "build/deps.xml". Any existing file is deleted first.
				var outputFileName = LinkerOptions.DependenciesFile != null ? LinkerOptions.DependenciesFile : ReportGenerationStep.CompressedReportFileName;
				var outputPath = System.IO.Path.IsPathRooted(outputFileName) ? outputFileName.ToNPath() : context.OutputDirectory.ToNPath().Combine(outputFileName);
				outputPath.EnsureParentDirectoryExists();
				outputPath.DeleteIfExists();
				context.Tracer.Start(outputPath);
			}

			context.DotnetRuntime = LinkerOptions.Dotnetruntime;
			context.Architecture = LinkerOptions.Architecture;
			context.Platform = LinkerOptions.Platform;

			if (LinkerOptions.DumpDependencies)
				context.Tracer.Start();

			if (LinkerOptions.ReducedTracing)
				context.EnableReducedTracing = true;

			if (LinkerOptions.UsedAttrsOnly)
				context.KeepUsedAttributeTypesOnly = true;

			// Security removal has to happen before marking, so it is placed ahead of
			// UnityMarkStep.
			if (LinkerOptions.StripSecurity)
				p.AddStepBefore(typeof(UnityMarkStep), new RemoveSecurityStep());

			context.Resolver.IgnoreUnresolved = LinkerOptions.SkipUnresolved;
			context.DotnetProfile = LinkerOptions.Dotnetprofile;

			if (LinkerOptions.NoDefaultSearchDirs)
			{
				context.Resolver.RemoveSearchDirectory(".");
				context.Resolver.RemoveSearchDirectory("bin");
			}

			// Never left null: with no disabled features it is an empty set.
			context.DontPreserveFeatures = (LinkerOptions.DisablePreserveFeature != null) ? new HashSet<string>(LinkerOptions.DisablePreserveFeature) : new HashSet<string>();
		}

		/// <summary>
		/// Order matters: references load first, roots are gathered from blacklists,
		/// MonoBehaviours, attributes and type maps, then marking, sweeping, cleaning and stubbing
		/// run, and output, report and snapshot come last.
		/// </summary>
		private Pipeline GetStandardPipeline()
		{
			var pipeline = new Pipeline();
			pipeline.AppendStep(new LoadReferencesStep());
			pipeline.AppendStep(new UnityBlacklistStep());
			pipeline.AppendStep(new CaptureInputSnapshot(_originalArguments));
			pipeline.AppendStep(new BlacklistImplicitlyFromFilesStep());
			pipeline.AppendStep(new ResolveFromMonoBehaviours());
			pipeline.AppendStep(new ResolveFromPreserveAttribute());
			pipeline.AppendStep(new PreserveIntPtrFields());
			pipeline.AppendStep(new TypeMapStep());
			pipeline.AppendStep(new UnityMarkStep());
			pipeline.AppendStep(new UnitySweepStep());
			pipeline.AppendStep(new CleanStep());
			pipeline.AppendStep(new StubifyStep());
			pipeline.AppendStep(new AddUnresolvedStubsStep());
			pipeline.AppendStep(new RegenerateGuidStep());
			pipeline.AppendStep(new UnityOutputStep());
			pipeline.AppendStep(new ReportGenerationStep());
			pipeline.AppendStep(new CaptureOutputSnapshot());
			return pipeline;
		}

		/// <summary>
		/// Resolution steps are inserted relative to LoadReferencesStep, once for each such step
		/// found in the pipeline.
		/// </summary>
		private void AddResolutionStep(Pipeline p, IStep resolveStep)
		{
			foreach (var loadReferencesStep in p.GetSteps().OfType<LoadReferencesStep>())
			{
				p.AddStepBefore(loadReferencesStep, resolveStep);
			}
		}
		private UnityLinkContext GetDefaultContext(Pipeline pipeline)
		{
			var context = new UnityLinkContext(pipeline, _typeComparer, _methodComparer);
			// These defaults skip core assemblies, link user assemblies and write to "output"
			// unless options change them.
			context.CoreAction = AssemblyAction.Skip;
			context.UserAction = AssemblyAction.Link;
			context.OutputDirectory = "output";
			return context;
		}
		/// <summary>
		/// Prints the error and help, then exits with code 1.
		/// </summary>
		private static void Usage(string msg)
		{
			Console.WriteLine(LinkerName);
			if (msg != null) Console.WriteLine("Error: " + msg);
			OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
			Environment.Exit(1);
		}

		private static void Version()
		{
			Console.WriteLine("{0} Version {1}", LinkerName, Assembly.GetExecutingAssembly().GetName().Version);
			Environment.Exit(1);
		}
	}
}
