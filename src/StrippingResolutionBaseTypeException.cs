/*
 * Builds the error for a base type that could not be resolved, naming the type, its assembly's
 * simple name with .dll appended, and the profile. The message is printed to the console during
 * construction.
 */
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
	public class StrippingResolutionBaseTypeException : StrippingResolutionException
	{
		public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, RuntimeProfile profile) : base(FormatMessage(baseType, type, profile))
		{ }

		private static string FormatMessage(TypeReference baseType, TypeReference type, RuntimeProfile profile)
		{
			string message = string.Format("ERROR: Failed to resolve base type {0} for type {1} in assembly {2}.dll when linking against the {3} profile", baseType, type, type.Module.Assembly.Name.Name, profile);
			Console.WriteLine(message);
			return message;
		}
	}
}
