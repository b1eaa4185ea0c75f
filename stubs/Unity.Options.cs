// Stand-in for the Unity.Options library (no registry serves it). The public static fields of
// each [ProgramOptions] class are the options; Mono.Options' OptionSet does the parsing and the
// help listing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mono.Options;

namespace Unity.Options
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ProgramOptionsAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public class HelpDetailsAttribute : Attribute
	{
		public readonly string Summary;
		public HelpDetailsAttribute(string summary) { Summary = summary; }
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class OptionAliasAttribute : Attribute
	{
		public readonly string Name;
		public OptionAliasAttribute(string name) { Name = name; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HideFromHelpAttribute : Attribute { }

	public static class OptionsParser
	{
		public static bool HelpRequested(string[] args)
		{
			return args.Any(a => a == "--help" || a == "-help" || a == "-h" || a == "-?" || a == "/?");
		}

		public static void DisplayHelp(Assembly assembly, bool includeReferencedAssemblies)
		{
			Console.WriteLine("Options:");
			BuildOptionSet(assembly, includeReferencedAssemblies, null).WriteOptionDescriptions(Console.Out);
		}

		/// <summary>
		/// Sets the option fields from args and returns the arguments that no option took.
		/// </summary>
		public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeReferencedAssemblies, Func<Type, string, object> customParser)
		{
			return BuildOptionSet(assembly, includeReferencedAssemblies, customParser).Parse(args);
		}

		public static string OptionNameFor(Type type, string fieldName)
		{
			return "--" + KebabCase(fieldName);
		}

		static string KebabCase(string name)
		{
			var builder = new StringBuilder();
			for (var i = 0; i < name.Length; i++)
			{
				if (i > 0 && char.IsUpper(name[i]))
					builder.Append('-');
				builder.Append(char.ToLowerInvariant(name[i]));
			}
			return builder.ToString();
		}

		static OptionSet BuildOptionSet(Assembly assembly, bool includeReferencedAssemblies, Func<Type, string, object> customParser)
		{
			var assemblies = new List<Assembly> { assembly };
			if (includeReferencedAssemblies)
				assemblies.AddRange(assembly.GetReferencedAssemblies().Select(Assembly.Load));

			var set = new OptionSet();
			foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(ProgramOptionsAttribute), false)))
			{
				foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					var names = new[] { KebabCase(field.Name) }.Concat(field.GetCustomAttributes<OptionAliasAttribute>().Select(a => a.Name));
					var isFlag = field.FieldType == typeof(bool);
					var prototype = string.Join("|", names) + (isFlag ? "" : "=");
					var help = field.GetCustomAttribute<HelpDetailsAttribute>()?.Summary ?? "";
					var hidden = field.IsDefined(typeof(HideFromHelpAttribute), false);
					var target = field;
					set.Add(prototype, help, value => SetField(target, value, customParser), hidden);
				}
			}
			return set;
		}

		static void SetField(FieldInfo field, string value, Func<Type, string, object> customParser)
		{
			var type = field.FieldType;
			if (type == typeof(bool))
			{
				field.SetValue(null, value != null);
				return;
			}

			if (type.IsArray)
			{
				var old = (Array)field.GetValue(null);
				var grown = Array.CreateInstance(type.GetElementType(), (old?.Length ?? 0) + 1);
				old?.CopyTo(grown, 0);
				grown.SetValue(Convert(type.GetElementType(), value, customParser), grown.Length - 1);
				field.SetValue(null, grown);
				return;
			}

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)field.GetValue(null) ?? (IList)Activator.CreateInstance(type);
				list.Add(Convert(type.GetGenericArguments()[0], value, customParser));
				field.SetValue(null, list);
				return;
			}

			field.SetValue(null, Convert(type, value, customParser));
		}

		static object Convert(Type type, string value, Func<Type, string, object> customParser)
		{
			if (type == typeof(string))
				return value;
			if (type.IsEnum)
				return Enum.Parse(type, value, true);
			return customParser?.Invoke(type, value) ?? System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
