/*
 * Makes the blacklist step resolve embedded descriptor resources with UnityResolveFromXmlStep,
 * passing descriptor, resource name and assembly.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps {
	public class UnityBlacklistStep : BlacklistStep
	{
		protected override IStep GetExternalResolveStep (EmbeddedResource resource, AssemblyDefinition assembly)
		{
			return new UnityResolveFromXmlStep (GetExternalDescriptor (resource), resource.Name, assembly);
		}
	}
}
