// Stand-in for Unity.IL2CPP.Common's Windows Runtime support (no registry serves it): the
// CLR <-> Windows Runtime projection table, and a Cecil metadata resolver over AlreTro's resolver.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
	public class WindowsRuntimeProjections
	{
		static readonly string[,] Projections =
		{
			{ "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1" },
			{ "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1" },
			{ "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1" },
			{ "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2" },
			{ "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2" },
			{ "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2" },
			{ "Windows.Foundation.IClosable", "System.IDisposable" },
			{ "Windows.Foundation.DateTime", "System.DateTimeOffset" },
			{ "Windows.Foundation.TimeSpan", "System.TimeSpan" },
			{ "Windows.Foundation.Uri", "System.Uri" },
			{ "Windows.Foundation.HResult", "System.Exception" },
			{ "Windows.Foundation.IReference`1", "System.Nullable`1" },
			{ "Windows.Foundation.EventHandler`1", "System.EventHandler`1" },
			{ "Windows.Foundation.EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken" },
			{ "Windows.Foundation.Metadata.AttributeTargets", "System.AttributeTargets" },
			{ "Windows.Foundation.Metadata.AttributeUsageAttribute", "System.AttributeUsageAttribute" },
			{ "Windows.Foundation.Numerics.Matrix3x2", "System.Numerics.Matrix3x2" },
			{ "Windows.Foundation.Numerics.Matrix4x4", "System.Numerics.Matrix4x4" },
			{ "Windows.Foundation.Numerics.Plane", "System.Numerics.Plane" },
			{ "Windows.Foundation.Numerics.Quaternion", "System.Numerics.Quaternion" },
			{ "Windows.Foundation.Numerics.Vector2", "System.Numerics.Vector2" },
			{ "Windows.Foundation.Numerics.Vector3", "System.Numerics.Vector3" },
			{ "Windows.Foundation.Numerics.Vector4", "System.Numerics.Vector4" },
			{ "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable" },
			{ "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList" },
			{ "Windows.UI.Xaml.Interop.TypeName", "System.Type" },
			{ "Windows.UI.Xaml.Interop.INotifyCollectionChanged", "System.Collections.Specialized.INotifyCollectionChanged" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedAction", "System.Collections.Specialized.NotifyCollectionChangedAction" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventArgs", "System.Collections.Specialized.NotifyCollectionChangedEventArgs" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventHandler", "System.Collections.Specialized.NotifyCollectionChangedEventHandler" },
			{ "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand" },
			{ "Windows.UI.Xaml.Data.INotifyPropertyChanged", "System.ComponentModel.INotifyPropertyChanged" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventArgs", "System.ComponentModel.PropertyChangedEventArgs" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventHandler", "System.ComponentModel.PropertyChangedEventHandler" },
		};

		readonly IAssemblyResolver _resolver;

		public WindowsRuntimeProjections(IAssemblyResolver resolver)
		{
			_resolver = resolver;
		}

		public TypeDefinition ProjectToClr(TypeDefinition type) => Project(type, 0, 1);

		public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type) => Project(type, 1, 0);

		/// <summary>
		/// The counterpart among the assemblies at hand, else the type itself.
		/// </summary>
		TypeDefinition Project(TypeDefinition type, int from, int to)
		{
			for (var i = 0; i < Projections.GetLength(0); i++)
			{
				if (Projections[i, from] != type.FullName)
					continue;
				var cache = (_resolver as Mono.Linker.AssemblyResolver)?.AssemblyCache;
				var counterpart = cache?.Values.Select(a => a.MainModule.GetType(Projections[i, to])).FirstOrDefault(t => t != null);
				return counterpart ?? type;
			}
			return type;
		}
	}

	public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
	{
		public WindowsRuntimeAwareMetadataResolver(Mono.Cecil.IAssemblyResolver resolver) : base(resolver)
		{
		}
	}
}
