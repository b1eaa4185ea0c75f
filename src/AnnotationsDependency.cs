/*
 * Pushes a dependency onto the tracer when constructed and pops it on Dispose, so a using block
 * scopes it.
 */
using System;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
	public class AnnotationsDependency : IDisposable
	{
		private Tracer _tracer;

		public AnnotationsDependency(Tracer tracer, object dep)
		{
			_tracer = tracer;
			_tracer.Push(dep, true);
		}

		public void Dispose()
		{
			_tracer.Pop();
		}
	}
}
