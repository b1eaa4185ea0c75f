/*
 * Exception for a type that failed to resolve during stripping. The message, with the assembly's
 * full name and the profile, is written to the console while the exception is being constructed.
 */
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
	public class StrippingResolutionException : Exception
	{
		public StrippingResolutionException(TypeReference type, RuntimeProfile profile) : this(FormatMessage(type, profile))
		{ }

		/// <summary>
		/// Lets subclasses supply their own formatted message.
		/// </summary>
		protected StrippingResolutionException(string message) : base(message)
		{ }

		private static string FormatMessage(TypeReference type, RuntimeProfile profile)
		{
			string message = string.Format("ERROR: Failed to resolve type {0} in assembly {1} when linking against the `{2}` profile", type, type.Module.Assembly.FullName, profile);
			Console.WriteLine(message);
			return message;
		}
	}
}
