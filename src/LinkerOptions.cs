/*
 * Holds the linker's command-line settings as static fields that the options parser fills by
 * reflection over this assembly, then checks and completes them. InitAndSetup is the entry point:
 * it resets every field, shows help or rejects unknown arguments, refuses the legacy -g, -b and -t
 * flags, validates option combinations and then derives further settings. The editor preset runs
 * before the profile step because it turns on IncludeProfileDescriptors, which the profile step
 * reads, and validation guarantees that a profile is set whenever the preset is used. After a true
 * return, other code reads the fields directly; NameFor and FormatArgument turn field names back
 * into option text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;

namespace AlreTro
{
	[ProgramOptions]
	public static class LinkerOptions
	{
		/// <summary>
		/// This list stays null when the option is absent. SetupOtherArgumentsBasedOnProfile may
		/// create it and append profile directories after the ones the user gave.
		/// </summary>
		[HelpDetails("Add a directory where the linker will look for assemblies")]
		[OptionAlias("d")]
		public static List<NiceIO.NPath> SearchDirectory;

		[HelpDetails("Add a directory where the linker will look for descriptor files")]
		[OptionAlias("f")]
		public static List<NiceIO.NPath> DescriptorDirectory;

		[HelpDetails("Specify the output directory, default to `output'")]
		[OptionAlias("o")]
		public static NiceIO.NPath Out;

		/// <summary>
		/// Defaults to Skip in SetToDefaults. The editor preset replaces any value the user gave
		/// with Link.
		/// </summary>
		[HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
		[OptionAlias("c")]
		public static Mono.Linker.AssemblyAction CoreAction;

		[HelpDetails("Action per assembly")]
		[OptionAlias("p")]
		public static string[] AdditionalAction;

		[HelpDetails("Add a new step to the pipeline.")]
		[OptionAlias("s")]
		public static string[] CustomStep;

		[HelpDetails("Link from an XML descriptor")]
		[OptionAlias("x")]
		public static List<NiceIO.NPath> IncludeLinkXml;

		[HelpDetails("Link from a list of assemblies")]
		[OptionAlias("a")]
		public static NiceIO.NPath[] IncludeAssembly;

		[HelpDetails("Link from an mono-api-info descriptor")]
		[OptionAlias("i")]
		public static string[] IncludeXApi;

		/// <summary>
		/// Left null unless given; the editor preset forces it to "none".
		/// </summary>
		[HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
		[OptionAlias("l")]
		public static string I18n;

		/// <summary>
		/// Picks the Aggressive descriptor folders instead of Default. It is rejected with a
		/// profile that is not new-Mono, and under the editor preset it requires Platform (and
		/// Architecture, except on Android) and turns on extra stripping.
		/// </summary>
		[HelpDetails("Flag to indicate a more aggressive approach to stripping.")]
		public static bool Aggressive;

		[HideFromHelp]
		[OptionAlias("m")]
		public static string[] Parameter;

		[HelpDetails("Enables generation of debug symbols for each linked module")]
		public static bool LinkSymbols;

		[HelpDetails("Disables generation of a new unique guid for each linked module")]
		public static bool DisableRegenGuid;

		[HelpDetails("Disables keeping facade assemblies")]
		public static bool DisableKeepFacades;

		[HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
		public static bool DisableEmbeddedLinkXml;

		[HelpDetails("Print the version number")]
		[OptionAlias("v")]
		public static bool Version;

		/// <summary>
		/// Hidden legacy flags. They are parsed only so that BlockLegacyOptionsIfUsed can reject
		/// any non-empty value with a message naming the replacement option.
		/// </summary>
		[HideFromHelp]
		public static string G;
		[HideFromHelp]
		public static string B;
		[HideFromHelp]
		public static string T;

		[HelpDetails("Enables generation of a preservation report.")]
		public static bool EnableReport;

		[HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
		public static bool ReducedTracing;

		[HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
		public static string DependenciesFile;

		[HideFromHelp]
		public static bool DumpDependencies;

		[HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
		public static bool EnableSnapshot;

		[HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
		public static string SnapshotOut;

		[HelpDetails("AlreTro will pause until the AlreTro-DeleteToResume.txt file in the output directory is deleted.  This will happen at the beginning and end of the program")]
		public static bool EnablePause;

		[HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
		public static bool UsedAttrsOnly;

		[HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
		public static bool StripSecurity;

		[HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
		public static bool DisableStripResources;

		/// <summary>
		/// Not shown in help; the editor preset sets it to true.
		/// </summary>
		[HideFromHelp]
		public static bool SkipUnresolved;

		/// <summary>
		/// Converted by CustomOptionParser through Profile.GetRuntimeProfile. When it is non-null,
		/// InitAndSetup runs the profile step.
		/// </summary>
		[HelpDetails("The class library profile to link against")]
		public static RuntimeProfile Dotnetprofile;

		[HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
		public static DotnetRuntime Dotnetruntime;

		[HelpDetails("The target architecture")]
		public static Architecture Architecture;

		[HelpDetails("The platform being targeted")]
		public static RuntimePlatform Platform;

		[HelpDetails("Enables searching of the profile directories for assemblies")]
		public static bool IncludeProfileSearchDirs;

		[HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
		public static bool IncludeProfileDescriptors;

		[HelpDetails("Removes the default search directories of `.` and `bin`")]
		public static bool NoDefaultSearchDirs;

		[HelpDetails("Enables the same set of options that the unity editor would use")]
		public static bool UseEditorOptions;

		/// <summary>
		/// The aggressive editor preset appends feature names after any the user supplied.
		/// </summary>
		[HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
		public static List<string> DisablePreserveFeature;

		/// <summary>
		/// Resets every field. The fields are static and would otherwise keep values from an
		/// earlier InitAndSetup call in the same process. Running this before parsing means an
		/// unset option reads as the value given here.
		/// </summary>
		static void SetToDefaults()
		{
			SearchDirectory = null;
			DescriptorDirectory = null;
			Out = null;
			CoreAction = Mono.Linker.AssemblyAction.Skip;
			AdditionalAction = null;
			CustomStep = null;
			IncludeLinkXml = null;
			IncludeAssembly = null;
			IncludeXApi = null;
			I18n = null;
			Aggressive = false;
			Parameter = null;
			LinkSymbols = false;
			DisableRegenGuid = false;
			DisableKeepFacades = false;
			DisableEmbeddedLinkXml = false;
			Version = false;
			EnableReport = false;
			ReducedTracing = false;
			DependenciesFile = null;
			DumpDependencies = false;
			EnableSnapshot = false;
			SnapshotOut = null;
			EnablePause = false;
			UsedAttrsOnly = false;
			StripSecurity = false;
			SkipUnresolved = false;
			DisableStripResources = false;
			Dotnetprofile = null;
			Dotnetruntime = DotnetRuntime.Undefined;
			Architecture = null;
			Platform = null;
			IncludeProfileSearchDirs = false;
			IncludeProfileDescriptors = false;
			UseEditorOptions = false;
			NoDefaultSearchDirs = false;
			DisablePreserveFeature = null;

			// temporary legacy arguments
			G = null;
			B = null;
			T = null;
		}

		public static bool InitAndSetup(string[] args)
		{
			SetToDefaults();

			// An empty argument list is handled like a help request: help is printed, and false
			// tells the caller not to run.
			if (OptionsParser.HelpRequested(args) || args.Length == 0)
			{
				OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
				return false;
			}

			// Prepare fills the option fields from args, using CustomOptionParser for field
			// values, and returns the arguments it did not recognise. Any such argument aborts
			// with false after each one is printed on its own line.
			var unknownOptions = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, CustomOptionParser).ToList();
			if (unknownOptions.Count > 0)
			{
				Console.WriteLine("Unknown arguments : ");
				foreach (var unknownOption in unknownOptions)
				{
					Console.WriteLine("\t {0}", unknownOption);
				}
				return false;
			}

			// These two steps throw ArgumentException or NotSupportedException instead of
			// returning false, so bad combinations reach the caller as exceptions.
			BlockLegacyOptionsIfUsed();
			ValidateArguments();

			// Must run before the profile step, because it sets IncludeProfileDescriptors, which
			// SetupOtherArgumentsBasedOnProfile reads.
			if (UseEditorOptions)
				SetupOtherArgumentsForUseEditorOptions();
			
			// Validation ensures a profile is always set when UseEditorOptions is on, so the
			// preset is always followed by this step.
			if (Dotnetprofile != null)
				SetupOtherArgumentsBasedOnProfile();

			return true;
		}

		/// <summary>
		/// Converts a raw option value for the four field types handled here: a profile by name, a
		/// path, and an architecture or platform through OptionsHelpers.CreateInstanceWithName
		/// keyed on each instance's Name. Any other field type yields null.
		/// </summary>
		static object CustomOptionParser(Type fieldType, string value)
		{
			if (fieldType == typeof(RuntimeProfile))
				return Profile.GetRuntimeProfile(value);

			if (fieldType == typeof(NiceIO.NPath))
				return value.ToNPath();

			if (fieldType == typeof(Architecture))
				return OptionsHelpers.CreateInstanceWithName<Architecture>(value, a => a.Name);

			if (fieldType == typeof(RuntimePlatform))
				return OptionsHelpers.CreateInstanceWithName<RuntimePlatform>(value, p => p.Name);

			return null;
		}

		/// <summary>
		/// Maps a field name to the option name the parser exposes for it, so error messages show
		/// what the user actually types.
		/// </summary>
		static public string NameFor(string fieldName)
		{
			return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
		}

		/// <summary>
		/// Builds "option=value" text for a field. For example, FormatArgument("Out", dir) gives
		/// NameFor("Out"), then "=", then dir's string form.
		/// </summary>
		static public string FormatArgument(string fieldName, object value)
		{
			return string.Format("{0}={1}", NameFor(fieldName), value);
		}

		/// <summary>
		/// The checks run in the order G, B, T, so only the first legacy flag found is reported.
		/// </summary>
		static void BlockLegacyOptionsIfUsed()
		{
			if (!string.IsNullOrEmpty(G))
			{
				throw new ArgumentException(string.Format("The -g <bool> argument has changed.  Please use {0} to disable to the guid regeneration step", NameFor("DisableRegenGuid")));
			}

			if (!string.IsNullOrEmpty(B))
			{
				throw new ArgumentException(string.Format("The -b <bool> argument has changed.  Please use {0} to enable symbol linking", NameFor("LinkSymbols")));
			}

			if (!string.IsNullOrEmpty(T))
			{
				throw new ArgumentException(string.Format("The -t <bool> argument has changed.  Please use {0} to disable keeping facade assemblies", NameFor("DisableKeepFacades")));
			}
		}

		/// <summary>
		/// Rules are checked in order and the first violation throws, so only one problem is
		/// reported per run.
		/// </summary>
		static void ValidateArguments()
		{
			if (UseEditorOptions)
			{
				if (Dotnetprofile == null)
					throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetprofile"), NameFor("UseEditorOptions")));
				
				if (Dotnetruntime == DotnetRuntime.Undefined)
					throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetruntime"), NameFor("UseEditorOptions")));

				if (Aggressive)
				{
					// Android platforms need no architecture. If Platform is also null, this
					// architecture error fires first, because a null Platform is not an
					// AndroidRuntimePlatform.
					if (Architecture == null && !(Platform is AndroidRuntimePlatform))
						throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Architecture"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
					
					// This check also guarantees that Platform is non-null when
					// SetupOtherArgumentsForUseEditorOptions reads Platform.SupportsCom.
					if (Platform == null)
						throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Platform"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
				}
			}

			if (Dotnetprofile != null)
			{
				// Aggressive stripping requires a new-Mono profile, whether or not the editor
				// preset is used.
				if (!Dotnetprofile.IsProfileForNewMono && Aggressive)
					throw new NotSupportedException(string.Format("The {0} option is not supported with the legacy mono profile `{1}`", NameFor("Aggressive"), Dotnetprofile));
			}

			// Both profile-based inclusions need a profile to take their directories from.
			if (Dotnetprofile == null && IncludeProfileSearchDirs)
				throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileSearchDirs"), NameFor("Dotnetprofile")));
			
			if (Dotnetprofile == null && IncludeProfileDescriptors)
				throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileDescriptors"), NameFor("Dotnetprofile")));
		}

		/// <summary>
		/// Appends profile-derived directories after any the user supplied, so user directories
		/// come first in each list.
		/// </summary>
		static void SetupOtherArgumentsBasedOnProfile()
		{
			if (IncludeProfileDescriptors)
			{
				if (DescriptorDirectory == null)
					DescriptorDirectory = new List<NiceIO.NPath>();
				// For example, with the Mono runtime, Aggressive and a new-Mono profile, this adds
				// Aggressive/mono and Aggressive/45 if they exist, then Aggressive itself.
				DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, Aggressive));
			}

			// Whenever a profile is set, IncludeLinkXml ends up non-null, though possibly empty,
			// even if no link xml was given.
			if (IncludeLinkXml == null)
				IncludeLinkXml = new List<NiceIO.NPath>();
			
			if (IncludeProfileSearchDirs)
			{
				if (SearchDirectory == null)
					SearchDirectory = new List<NiceIO.NPath>();
				SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
			}
		}

		/// <summary>
		/// Replaces, rather than merges, whatever the user gave for I18n, CoreAction,
		/// IncludeProfileDescriptors, LinkSymbols and SkipUnresolved.
		/// </summary>
		static void SetupOtherArgumentsForUseEditorOptions()
		{
			I18n = "none";
			CoreAction = Mono.Linker.AssemblyAction.Link;
			IncludeProfileDescriptors = true;
			LinkSymbols = true;
			SkipUnresolved = true;

			// Aggressive adds stripping flags and preserve features to disable. For example, the
			// Il2Cpp runtime on a platform without COM support appends "remoting", "sre" and "com"
			// after any features the user gave.
			if (Aggressive)
			{
				DisableKeepFacades = true;
				UsedAttrsOnly = true;
				StripSecurity = true;

				if (DisablePreserveFeature == null)
					DisablePreserveFeature = new List<string>();

				if (Dotnetruntime == DotnetRuntime.Il2Cpp)
					DisablePreserveFeature.Add("remoting");

				// "sre" is disabled for Il2Cpp, and also for a UnityAotProfile on any runtime.
				if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
					DisablePreserveFeature.Add("sre");

				if (!Platform.SupportsCom)
					DisablePreserveFeature.Add("com");
			}
		}
	}
}
