// Stand-in for the Mono.Linker library's descriptor steps (no registry serves a build of it):
// link xml files, mono-api-info files and link xml resources embedded in the assemblies.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
	/// <summary>
	/// Roots what a link xml file names:
	/// &lt;linker&gt;&lt;assembly fullname="A" preserve="all"&gt;&lt;type fullname="Ns.T" preserve="all|fields|methods|nothing"&gt;
	/// &lt;method signature="System.Void M(System.Int32)"|name="M"/&gt;&lt;field …/&gt;&lt;property …/&gt;&lt;event …/&gt;.
	/// A type with neither children nor preserve is kept whole.
	/// </summary>
	public class ResolveFromXmlStep : BaseStep
	{
		readonly XPathDocument _document;
		readonly string _xmlDocumentLocation;

		public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
		{
			_document = document;
			_xmlDocumentLocation = xmlDocumentLocation;
		}

		/// <summary>
		/// The resource name and the resource's assembly are dropped in this stub. The library's
		/// step keeps both.
		/// </summary>
		public ResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly, string xmlDocumentLocation)
			: this(document, xmlDocumentLocation)
		{
		}

		protected override void Process()
		{
			var navigator = _document.CreateNavigator();
			ProcessAssemblies(Context, navigator.Select("/linker/assembly"));
		}

		protected virtual void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
		{
			while (iterator.MoveNext())
				ProcessAssembly(GetAssembly(context, GetAssemblyName(iterator.Current)), iterator);
		}

		protected virtual void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
		{
			Context.Register(assembly);
			var nav = iterator.Current;
			if (GetAttribute(nav, "preserve") == "all")
			{
				foreach (var type in assembly.AllDefinedTypes())
				{
					Annotations.Mark(type);
					Annotations.SetPreserve(type, TypePreserve.All);
				}
				return;
			}

			var types = nav.SelectChildren("type", "");
			while (types.MoveNext())
			{
				var fullname = GetAttribute(types.Current, "fullname");
				var type = assembly.MainModule.GetType(fullname.Replace('+', '/'));
				if (type == null)
				{
					AddUnresolveMarker(string.Format("T: {0}", fullname));
					continue;
				}
				ProcessType(type, types.Current);
			}
		}

		protected virtual void ProcessType(TypeDefinition type, XPathNavigator nav)
		{
			Annotations.Mark(type);
			var preserve = GetAttribute(nav, "preserve");
			if (!string.IsNullOrEmpty(preserve))
				Annotations.SetPreserve(type, (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true));
			else if (nav.SelectChildren(XPathNodeType.Element).Count == 0)
				Annotations.SetPreserve(type, TypePreserve.All);

			ProcessChildren(type, nav, "field", ProcessField);
			ProcessChildren(type, nav, "method", ProcessMethod);
			ProcessChildren(type, nav, "property", ProcessProperty);
			ProcessChildren(type, nav, "event", ProcessEvent);
		}

		static void ProcessChildren(TypeDefinition type, XPathNavigator nav, string name, Action<TypeDefinition, XPathNodeIterator> process)
		{
			var iterator = nav.SelectChildren(name, "");
			while (iterator.MoveNext())
				process(type, iterator);
		}

		protected virtual void ProcessField(TypeDefinition type, XPathNodeIterator iterator)
		{
			ProcessMembers(type, iterator, type.Fields, f => f.FieldType.FullName + " " + f.Name, f => Annotations.Mark(f));
		}

		protected virtual void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
		{
			ProcessMembers(type, iterator, type.Methods, GetMethodSignature, MarkMethod);
		}

		protected virtual void ProcessProperty(TypeDefinition type, XPathNodeIterator iterator)
		{
			ProcessMembers(type, iterator, type.Properties, p => p.PropertyType.FullName + " " + p.Name, p =>
			{
				MarkMethod(p.GetMethod);
				MarkMethod(p.SetMethod);
			});
		}

		protected virtual void ProcessEvent(TypeDefinition type, XPathNodeIterator iterator)
		{
			ProcessMembers(type, iterator, type.Events, e => e.EventType.FullName + " " + e.Name, e =>
			{
				MarkMethod(e.AddMethod);
				MarkMethod(e.RemoveMethod);
				MarkMethod(e.InvokeMethod);
			});
		}

		/// <summary>
		/// Members by signature and by name; a signature or name that matches nothing is reported.
		/// </summary>
		void ProcessMembers<T>(TypeDefinition type, XPathNodeIterator iterator, Mono.Collections.Generic.Collection<T> members, Func<T, string> signatureOf, Action<T> mark) where T : IMemberDefinition
		{
			var signature = GetSignature(iterator.Current);
			var name = GetAttribute(iterator.Current, "name");
			var found = members.Where(m => (!string.IsNullOrEmpty(signature) && signatureOf(m) == signature) || (!string.IsNullOrEmpty(name) && m.Name == name)).ToList();
			if (found.Count == 0)
				AddUnresolveMarker(string.Format("T: {0}; {1}: {2}", type, iterator.Current.Name, string.IsNullOrEmpty(signature) ? name : signature));
			foreach (var member in found)
				mark(member);
		}

		void MarkMethod(MethodDefinition method)
		{
			if (method == null)
				return;
			Annotations.Mark(method);
			Annotations.SetAction(method, MethodAction.ForceParse);
		}

		static string GetMethodSignature(MethodDefinition method)
		{
			return method.ReturnType.FullName + " " + method.Name + "(" + string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)) + ")";
		}

		protected static MethodDefinition GetMethod(TypeDefinition type, string signature)
		{
			return type.Methods.FirstOrDefault(m => GetMethodSignature(m) == signature);
		}

		/// <summary>
		/// Resolves the assembly without adding it to the link; a missing one throws
		/// AssemblyResolutionException.
		/// </summary>
		protected AssemblyDefinition GetAssembly(LinkContext context, AssemblyNameReference name)
		{
			return context.Resolver.Resolve(name, context.ReaderParameters);
		}

		protected virtual AssemblyNameReference GetAssemblyName(XPathNavigator nav)
		{
			return AssemblyNameReference.Parse(GetAttribute(nav, "fullname"));
		}

		protected static string GetAttribute(XPathNavigator nav, string attribute)
		{
			return nav.GetAttribute(attribute, "");
		}

		protected static string GetSignature(XPathNavigator nav)
		{
			return GetAttribute(nav, "signature");
		}

		protected void AddUnresolveMarker(string signature)
		{
			Console.WriteLine("Warning: {0} could not be found ({1})", signature, _xmlDocumentLocation);
		}

		public override string ToString() => "ResolveFromXmlStep: " + _xmlDocumentLocation;
	}

	/// <summary>
	/// Roots the assemblies, classes and members that a mono-api-info file lists.
	/// </summary>
	public class ResolveFromXApiStep : BaseStep
	{
		readonly XPathDocument _document;

		public ResolveFromXApiStep(XPathDocument document)
		{
			_document = document;
		}

		protected override void Process()
		{
			var assemblies = _document.CreateNavigator().Select("/assemblies/assembly");
			while (assemblies.MoveNext())
			{
				var assembly = Context.Resolve(new AssemblyNameReference(assemblies.Current.GetAttribute("name", ""), new Version()));
				Annotations.Mark(assembly);
				var namespaces = assemblies.Current.Select("namespaces/namespace");
				while (namespaces.MoveNext())
				{
					var ns = namespaces.Current.GetAttribute("name", "");
					var classes = namespaces.Current.Select("classes/class");
					while (classes.MoveNext())
						ProcessClass(assembly.MainModule.GetType(ns, classes.Current.GetAttribute("name", "")), classes.Current);
				}
			}
		}

		void ProcessClass(TypeDefinition type, XPathNavigator nav)
		{
			if (type == null)
				return;
			Annotations.Mark(type);
			var fields = nav.Select("fields/field");
			while (fields.MoveNext())
				MarkAll(type.Fields.Where(f => f.Name == fields.Current.GetAttribute("name", "")));
			var methods = nav.Select("methods/method|constructors/constructor|properties/property/methods/method");
			while (methods.MoveNext())
			{
				var name = methods.Current.GetAttribute("name", "");
				var paren = name.IndexOf('(');
				var methodName = (paren < 0 ? name : name.Substring(0, paren)).Split(' ').Last();
				MarkAll(type.Methods.Where(m => m.Name == methodName));
			}
			var events = nav.Select("events/event");
			while (events.MoveNext())
				MarkAll(type.Events.Where(e => e.Name == events.Current.GetAttribute("name", "")).SelectMany(e => new[] { e.AddMethod, e.RemoveMethod }).Where(m => m != null));
			var nested = nav.Select("classes/class");
			while (nested.MoveNext())
				ProcessClass(type.NestedTypes.FirstOrDefault(t => t.Name == nested.Current.GetAttribute("name", "")), nested.Current);
		}

		void MarkAll(System.Collections.Generic.IEnumerable<IMemberDefinition> members)
		{
			foreach (var member in members)
			{
				Annotations.Mark(member);
				if (member is MethodDefinition)
					Annotations.SetAction((MethodDefinition)member, MethodAction.ForceParse);
			}
		}
	}

	/// <summary>
	/// Applies each link xml resource embedded in an assembly of the link, through the step that
	/// GetExternalResolveStep returns, and with StripResources removes it from linked assemblies.
	/// </summary>
	public class BlacklistStep : BaseStep
	{
		protected override void Process()
		{
			// Only the .xml resources of the assemblies in the link are read here. The library's
			// step also applies the descriptors embedded in the linker itself for the assemblies
			// that are referenced.
			foreach (var assembly in Context.GetAssemblies())
			{
				foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToArray())
				{
					if (!IsLinkXml(resource))
						continue;
					Context.Pipeline.AddStepAfter(this, GetExternalResolveStep(resource, assembly));
					if (Context.StripResources && Annotations.GetAction(assembly) == AssemblyAction.Link)
						assembly.MainModule.Resources.Remove(resource);
				}
			}
		}

		static bool IsLinkXml(EmbeddedResource resource)
		{
			try
			{
				using (var reader = XmlReader.Create(resource.GetResourceStream()))
					return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "linker";
			}
			catch (XmlException)
			{
				return false;
			}
		}

		protected XPathDocument GetExternalDescriptor(EmbeddedResource resource)
		{
			return new XPathDocument(resource.GetResourceStream());
		}

		protected virtual IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
		{
			return new ResolveFromXmlStep(GetExternalDescriptor(resource), "resource " + resource.Name + " in " + assembly.FullName);
		}
	}
}
