/*
 * Wraps one level of outline nodes in rooted nodes that know their outline and parent, and
 * resolves single reference components among them. Top-level collections wrap their nodes in the
 * constructor. Child collections, created by each rooted node, wrap the inner node's children on
 * the first access to AllNodes. Siblings that share a key get distinct repeat numbers.
 * Pass-through nodes are numbered and looked up as if their children sat at this level.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public class RootedOutlineNodeCollection
	{
		private readonly RootedSemanticOutlineNode _OuterNode;
		private readonly ISemanticOutlineNode      _InnerNode;
		private RootedSemanticOutlineNode[]        _CachedNodes;

		private Dictionary<string, RootedSemanticOutlineNode> _UniqueNodesByLowDetailKey;
		private Dictionary<string, RootedSemanticOutlineNode> _UniqueNodesByHighDetailKey;

		public RootedOutlineNodeCollection(RootedSemanticOutlineNode outerNode, ISemanticOutlineNode innerNode)
		{
			_OuterNode = outerNode;
			_InnerNode = innerNode;
		}

		public RootedOutlineNodeCollection(WrappedSemanticOutline outline, ISemanticOutlineNode[] topLevelNodes)
		{
			_CachedNodes = WrapNodes(outline, topLevelNodes, null, null);
		}

		/// <summary>
		/// Treats null input as empty. A node's repeat number is how many earlier nodes with the
		/// same key (taken with repeat 0) the counters have seen: for two "method Run" siblings,
		/// the first gets 0 and the second gets 1. Pass-through nodes get 0 and are not counted.
		/// Their children are wrapped at once with the same counters, so numbering carries on
		/// across that level.
		/// </summary>
		private static RootedSemanticOutlineNode[] WrapNodes(WrappedSemanticOutline outline, IEnumerable<ISemanticOutlineNode> nodes, RootedSemanticOutlineNode parent, Dictionary<string, int> repeatCounters = null)
		{
			if (repeatCounters == null)
				repeatCounters = new Dictionary<string, int>();

			var result = new List<RootedSemanticOutlineNode>();
			foreach (var node in nodes ?? new ISemanticOutlineNode[0])
			{
				var component = new VisitableNodeReference.Component(node.Name, 0);
				if ((node.Flags & SemanticOutlineNodeFlags.PassThroughForPersistentIDs) != 0)
				{
					var wrapped = new RootedSemanticOutlineNode(outline, node, parent, 0);
					wrapped.ChildNodes.Recompute(repeatCounters);
					result.Add(wrapped);
				}
				else
				{
					int repeatNumber;
					// When the key is missing, TryGetValue leaves repeatNumber at 0, so the first
					// occurrence gets 0 and the counter starts at 1.
					if (repeatCounters.TryGetValue(component.HighDetailKey, out repeatNumber))
						repeatCounters[component.HighDetailKey] = repeatNumber + 1;
					else
						repeatCounters.Add(component.HighDetailKey, 1);

					result.Add(new RootedSemanticOutlineNode(outline, node, parent, repeatNumber));
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// A child collection takes its outline and parent from the owning node. The result fills
		/// the cache only when the cache is empty, so a call from WrapNodes seeds it with the
		/// shared numbering.
		/// </summary>
		private RootedSemanticOutlineNode[] Recompute(Dictionary<string, int> repeatCounters = null)
		{
			var nodes = WrapNodes(_OuterNode?.OptionalOutline, _InnerNode?.ChildNodes, _OuterNode, repeatCounters);
			if (_CachedNodes == null)
				_CachedNodes = nodes;
			return nodes;
		}

		public RootedSemanticOutlineNode[] AllNodes => _CachedNodes ?? (_CachedNodes = Recompute());

		private List<RootedSemanticOutlineNode> ComputeAllNodesToLookup()
		{
			var result = new List<RootedSemanticOutlineNode>();
			foreach (var node in AllNodes)
				AddNodeToLookupList(node, result);
			return result;
		}

		/// <summary>
		/// Tries the low detail key first, which ignores disambiguation and repeat number, and
		/// accepts it only when its entry is non-null. Otherwise it falls back to the exact high
		/// detail key, and returns null if that is missing too.
		/// </summary>
		public RootedSemanticOutlineNode LookupNode(VisitableNodeReference.Component component)
		{
			if (!component.IsValid)
				return null;

			List<RootedSemanticOutlineNode> nodesToLookup = null;
			if (_UniqueNodesByLowDetailKey == null)
			{
				if (nodesToLookup == null)
					nodesToLookup = ComputeAllNodesToLookup();
				_UniqueNodesByLowDetailKey = nodesToLookup.GroupBy(n => n.LookupComponent.LowDetailKey).ToOverridingDictionary(g => g.Key, g => g.SingleOrDefaultNoThrow(), null);
			}

			RootedSemanticOutlineNode node;
			if (_UniqueNodesByLowDetailKey.TryGetValue(component.LowDetailKey, out node) && node != null)
				return node;

			if (_UniqueNodesByHighDetailKey == null)
			{
				if (nodesToLookup == null)
					nodesToLookup = ComputeAllNodesToLookup();
				_UniqueNodesByHighDetailKey = nodesToLookup.GroupBy(n => n.LookupComponent.HighDetailKey).ToOverridingDictionary(g => g.Key, g => g.SingleOrDefaultNoThrow(), null);
			}

			return _UniqueNodesByHighDetailKey.GetOrDefault(component.HighDetailKey);
		}

		/// <summary>
		/// Replaces pass-through nodes with their descendants, recursively, matching how ToLookup
		/// leaves those nodes out of references.
		/// </summary>
		private void AddNodeToLookupList(RootedSemanticOutlineNode node, List<RootedSemanticOutlineNode> result)
		{
			if ((node.Flags & SemanticOutlineNodeFlags.PassThroughForPersistentIDs) != 0)
			{
				foreach (var child in node.ChildNodes.AllNodes)
					AddNodeToLookupList(child, result);
				return;
			}

			result.Add(node);
		}

		public bool HasNodes => AllNodes.Length != 0;
	}
}
