/*
 * Abstract base for linker steps that keep methods, fields and properties by marking them in the
 * link context's annotations. Subclasses implement Process and call the protected helpers. Each
 * helper also marks the member's declaring type. Properties are kept through their accessors.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	public abstract class ResolveStep : IStep
	{
		public abstract void Process (LinkContext context);

		protected void MarkMethods (LinkContext context, IEnumerable<MethodDefinition> methods)
		{
			foreach (var method in methods)
				MarkMethod (context, method);
		}

		protected void MarkFields (LinkContext context, IEnumerable<FieldDefinition> fields)
		{
			foreach (var field in fields)
				MarkField (context, field);
		}

		protected void MarkProperties (LinkContext context, IEnumerable<PropertyDefinition> properties)
		{
			foreach (var property in properties)
				MarkProperty (context, property);
		}

		void MarkField (LinkContext context, FieldDefinition field)
		{
			context.Annotations.Mark (field.DeclaringType);
			context.Annotations.Mark (field);
		}

		/// <summary>
		/// Besides marking the method and its declaring type, this sets the ForceParse action on
		/// the method. Every method marked through these helpers goes through here, including
		/// property accessors.
		/// </summary>
		protected void MarkMethod (LinkContext context, MethodDefinition method)
		{
			context.Annotations.Mark (method.DeclaringType);
			context.Annotations.Mark (method);
			context.Annotations.SetAction (method, MethodAction.ForceParse);
		}

		/// <summary>
		/// The collection is non-generic, so the foreach casts each element to MethodDefinition. An
		/// element of any other type throws InvalidCastException.
		/// </summary>
		protected void MarkMethodsIf (LinkContext context, System.Collections.ICollection methods, Func<MethodDefinition, bool> predicate)
		{
			foreach (MethodDefinition method in methods) {
				if (predicate (method)) {
					// The predicate is pushed onto the tracer only for matching methods and popped
					// right after the mark, so the tracer stack stays balanced.
					context.Tracer.Push (predicate, true);
					MarkMethod (context, method);
					context.Tracer.Pop ();
				}
			}
		}

		void MarkProperty (LinkContext context, PropertyDefinition property)
		{
			// A property with only a getter or only a setter marks just that accessor. The
			// PropertyDefinition itself is never marked here.
			if (property.SetMethod != null)
				MarkMethod (context, property.SetMethod);

			if (property.GetMethod != null) 
				MarkMethod (context, property.GetMethod);
		}
	}
}
