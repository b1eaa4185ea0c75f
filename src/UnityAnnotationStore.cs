/*
 * Extends the linker's annotation store with two per-item records: the symbol format stored
 * alongside each assembly's symbol reader, and a stub action for each metadata item. Repeated stub
 * requests for one item are merged so that the action changing the least wins, and the merged map
 * can be enumerated.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro
{
	public class UnityAnnotationStore : AnnotationStore
	{
		private readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();
		private readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();

		public UnityAnnotationStore(UnityLinkContext context) : base(context)
		{
		}

		public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader, SymbolType symbolType)
		{
			base.AddSymbolReader(assembly, symbolReader);
			// Overwrites any earlier symbol type for the same assembly.
			symbol_types[assembly] = symbolType;
		}

		public bool GetSymbolType(AssemblyDefinition assembly, out SymbolType symbolType)
		{
			return symbol_types.TryGetValue(assembly, out symbolType);
		}

		public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
		{
			StubAction existingAction;

			if (markStubbed.TryGetValue(provider, out existingAction))
				markStubbed[provider] = ChooseStubActionWhichChangesTheLeast(action, existingAction);
			else
				markStubbed.Add(provider, action);
		}

		public StubAction GetStubAction(IMetadataTokenProvider provider)
		{
			StubAction result;

			// Items that were never marked report None.
			if (!markStubbed.TryGetValue(provider, out result))
				return StubAction.None;

			return result;
		}

		public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens
		{
			get { return markStubbed; }
		}

		/// <summary>
		/// Order-independent merge: None beats anything, then IfNotUsed beats the rest; for
		/// example, IfNotUsed with None gives None. Two distinct values that are neither None nor
		/// IfNotUsed throw.
		/// </summary>
		public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
		{
			if (leftAction == rightAction)
				return leftAction;

			if (leftAction == StubAction.None)
				return leftAction;

			if (rightAction == StubAction.None)
				return rightAction;

			if (leftAction == StubAction.IfNotUsed)
				return leftAction;

			if (rightAction == StubAction.IfNotUsed)
				return rightAction;

			throw new System.ArgumentException(string.Format("Unhandled value cominbation of {0} and {1}", leftAction, rightAction));
		}
	}
}
