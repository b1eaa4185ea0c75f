/*
 * Lets a trace start directly into a given path by setting the dependencies file first.
 */
using Mono.Linker;
using NiceIO;

namespace AlreTro
{
	public class UnityTracer : Tracer
	{
		public UnityTracer(LinkContext context) : base(context)
		{
		}

		public void Start(NPath outputPath)
		{
			DependenciesFileName = outputPath.ToString();
			Start();
		}
	}
}
