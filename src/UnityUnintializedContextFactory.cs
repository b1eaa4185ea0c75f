/*
 * Supplies the Unity annotation store and tracer that UnityLinkContext's Annotations and Tracer
 * properties cast to.
 */
using Mono.Linker;

namespace AlreTro
{
	class UnityUnintializedContextFactory : UnintializedContextFactory
	{
		public UnityUnintializedContextFactory()
		{
		}

		public override AnnotationStore CreateAnnotationStore(LinkContext context)
		{
			return new UnityAnnotationStore((UnityLinkContext)context);
		}

		public override Tracer CreateTracer(LinkContext context)
		{
			return new UnityTracer(context);
		}
	}
}
