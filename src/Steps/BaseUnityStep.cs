using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	/// <summary>
	/// A step that sees the link context and annotations as the Unity types, which
	/// UnityUnintializedContextFactory and UnityDriver create.
	/// </summary>
	public abstract class BaseUnityStep : BaseStep
	{
		public new UnityLinkContext Context => (UnityLinkContext)base.Context;

		public new UnityAnnotationStore Annotations => Context.Annotations;
	}
}
