/*
 * Holds the saved state of trace viewing. Data views and search indexes point by 1-based number
 * into a shared table of indexed trace fields. Alongside that sit per-file titles, event
 * descriptions, annotations and viewer preferences. BuildCondensedView deep-clones the views and
 * search indexes, renumbers every field reference in the clones against a new table holding only
 * the entries they use, and returns that trimmed state. TraceFieldReference pairs a KeyData
 * identity with display names, and preference folders can be rewritten in place when tracepoints
 * move.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalmeZa.Debugging.Tracing.Annotations;

namespace ZalmeZa.Debugging.Tracing
{
	public class TraceDataViewState
	{
		public TraceDataView[] DataViews;
		public TraceIndexCollection SearchIndexes;
		/// <summary>
		/// Entries are addressed by IndexedTraceFieldReference.Index starting at 1, so Index n
		/// means IndexedFieldTable[n - 1].
		/// </summary>
		public IndexedTraceField[] IndexedFieldTable;

		/// <summary>
		/// Returns null when the table is null or empty. Old numbers get new ones in the order they
		/// are first met, views before search indexes. For example, with a table of 5 and fields
		/// numbered 3, 5, 3, 0, the fields become 1, 2, 1, -1 and the new table holds old entries 3
		/// and 5.
		/// </summary>
		public TraceDataViewState BuildCondensedView()
		{
			if(IndexedFieldTable.IsNullOrEmpty())
				return null;

			// The renumbering below writes into these clones, not into DataViews or SearchIndexes
			// themselves.
			var dataViews = DataViews?.ArraySelect(a => a.DeepClone());
			var search = SearchIndexes?.DeepClone();

			Dictionary<int, int> newIndices = new Dictionary<int, int>();
			List<IndexedTraceField> newList = new List<IndexedTraceField>();
			// Views and the search collection are walked as one sequence; a null entry, such as a
			// null search, is skipped by the check below.
			foreach (var indexCollection in (dataViews ?? new TraceIndexCollection[0]).AppendSlow(search))
			{
				if (indexCollection?.TraceIndexes != null)
				{
					foreach (var index in indexCollection.TraceIndexes)
					{
						if (!index.Fields.IsNullOrEmpty())
						{
							for (int i = 0; i < index.Fields.Length; i++)
							{
								// The map remembers each old number, so a field used by several
								// indexes is copied into the new table once and all its users
								// share one new number.
								if (!newIndices.TryGetValue(index.Fields[i].Index, out var newId))
								{
									// Numbers outside 1 to the table length, including 0, become
									// -1 and add nothing to the new table.
									if (index.Fields[i].Index > 0 && index.Fields[i].Index <= IndexedFieldTable.Length)
									{
										newList.Add(IndexedFieldTable[index.Fields[i].Index - 1]);
										// The count right after Add is the new 1-based number of
										// the entry just added.
										newId = newList.Count;
									}
									else
										newId = -1;
									newIndices[index.Fields[i].Index] = newId;
								}
								index.Fields[i].Index = newId;
							}
						}
					}
				}

			}

			// OfType drops any null view clones and turns the mixed sequence back into a
			// TraceDataView array.
			return new TraceDataViewState
			{
				DataViews = dataViews?.OfType<TraceDataView>().ToArray(),
				SearchIndexes = search,
				IndexedFieldTable = newList.ToArray(),
			};
		}
	}

	public class TraceFileViewState : TraceDataViewState
	{
		public string Title;
		public string Description;
		public int LastViewedEvent;
		public TraceViewingPreferences Preferences;

		/// <summary>
		/// The dictionary below is XmlIgnore, so the XML serializer sees only this array; setting
		/// it rebuilds the dictionary keyed by EventIndex.
		/// </summary>
		public TraceEventDescription[] EventDescriptions {
			get => EventDescriptionDictionary.Values.ToArray();
			set => EventDescriptionDictionary = value.EnsureNotNull().ToOverridingDictionary(a => a.EventIndex, a => a);
		}

		[XmlIgnore]
		public Dictionary<int, TraceEventDescription> EventDescriptionDictionary = new Dictionary<int, TraceEventDescription>();

		public List<RecordedEventAnnotationCollection> AdvancedEventAnnotationSets;
	}



	public struct TraceFieldReference
	{
		/// <summary>
		/// Identity of a field: the operators use the default struct Equals, which compares each
		/// member, so keys match only when tracepoint, IDs, view and item size all agree.
		/// </summary>
		public struct KeyData
		{
			public PersistentTracepointLocation Tracepoint;
			public string QualifiedDataItemID;
			public string QualifiedSchemaNodeID;
			public string ViewID;
			public int FixedItemSize;

			public KeyData(PersistentTracepointLocation tracepoint, string qualifiedDataItemID, string qualifiedSchemaNodeID, string viewID, int fixedItemSize)
			{
				Tracepoint = tracepoint;
				QualifiedDataItemID = qualifiedDataItemID;
				QualifiedSchemaNodeID = qualifiedSchemaNodeID;
				ViewID = viewID;
				FixedItemSize = fixedItemSize;
			}

			public static bool operator ==(KeyData left, KeyData right)
			{
				return left.Equals(right);
			}

			public static bool operator !=(KeyData left, KeyData right)
			{
				return !left.Equals(right);
			}
		}

		public KeyData Key;
		public PersistentTracepointLocation Tracepoint => Key.Tracepoint;
		public string QualifiedDataItemID => Key.QualifiedDataItemID;
		public string QualifiedSchemaNodeID => Key.QualifiedSchemaNodeID;
		public string ViewID => Key.ViewID;
		public int FixedItemSize => Key.FixedItemSize;
		public string UserFriendlyPath;

		public string TracepointName;

		/// <summary>
		/// Valid needs both a tracepoint LocationID and a data item ID; schema node, view and size
		/// may be empty.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(Tracepoint.LocationID) && !QualifiedDataItemID.IsNullOrEmpty();

		public const string CustomDataObjectName = "DravidorTraceFieldReference";

		public TraceFieldReference(PersistentTracepointLocation tracepoint, string tracepointName, string qualifiedDataItemID, string qualifiedSchemaNodeID, string userFriendlyPath, int fixedItemSize, string viewID)
		{
			Key = new KeyData(tracepoint, qualifiedDataItemID, qualifiedSchemaNodeID, viewID, fixedItemSize);
			TracepointName = tracepointName;
			UserFriendlyPath = userFriendlyPath;
		}

		public override string ToString()
		{
			return TracepointName + "/" + UserFriendlyPath;
		}
	}

	/// <summary>
	/// Pairs a field reference with its indexing figures; the constructor sets every numeric member
	/// to zero.
	/// </summary>
	public struct IndexedTraceField
	{
		public TraceFieldReference Field;
		public int ItemSize;
		public int LastIndexedEventPlus1;

		public long OffsetInDataBlockPlus1;
		public long DataSize;

		public IndexedTraceField(TraceFieldReference field)
		{
			Field = field;
			OffsetInDataBlockPlus1 = 0;
			DataSize = 0;
			ItemSize = 0;
			LastIndexedEventPlus1 = 0;	
		}

		public override string ToString()
		{
			return Field.ToString();
		}
	}

	public struct IndexedTraceFieldReference
	{
		/// <summary>
		/// 1-based position in IndexedFieldTable; BuildCondensedView sets it to -1 when it points
		/// outside the table.
		/// </summary>
		public int Index;
		public bool IsEnabled;

		public IndexedTraceFieldReference(int index)
		{
			Index = index;
			IsEnabled = true;
		}
	}

	public class TraceIndex
	{
		public IndexedTraceFieldReference[] Fields;
		public string Name;
		public uint Color;
		public bool IsTimeIndex;
		public bool IsEnabled = true;
		public TraceIndexViewMode Display;

		public TraceIndex ShallowClone()
		{
			return (TraceIndex) MemberwiseClone();
		}

		/// <summary>
		/// Unlike ShallowClone, Fields is rebuilt through ArraySelect from struct copies of each
		/// reference, which is what BuildCondensedView relies on when it renumbers the clones.
		/// </summary>
		public TraceIndex DeepClone()
		{
			var result = ShallowClone();
			result.Fields = Fields?.ArraySelect(a => a);
			return result;
		}
	}

	public class TraceIndexCollection
	{
		public TraceIndex[] TraceIndexes;

		/// <summary>
		/// MemberwiseClone keeps the runtime type, so cloning a TraceDataView yields a
		/// TraceDataView with its kind, name and ID carried over.
		/// </summary>
		public TraceIndexCollection DeepClone()
		{
			var result = (TraceIndexCollection) MemberwiseClone();
			result.TraceIndexes = TraceIndexes?.ArraySelect(a => a.DeepClone());
			return result;
		}
	}

	public class TraceDataView : TraceIndexCollection
	{
		public TraceDataViewKind ViewKind;
		public string Name;
		public int UniqueID;
	}

	public class TraceViewingPreferences
	{
		public struct FavoriteDataItem
		{
			public string QualifiedID;
		}

		public FavoriteDataItem[] FavoriteDataItems;

		public struct DataViewerNodeRecord
		{
			public string QualifiedID;
			public bool? IsExpanded;
			public string ViewID;
			public bool IsFavorite;
		}

		public DataViewerNodeRecord[] ViewerNodes;

		public struct DataViewerTypeRecord
		{
			public string Name;
			public string ViewID;
		}

		public DataViewerTypeRecord[] ViewerTypes;

		public struct VirtualTracepointFolder
		{
			public string Name;

			public PersistentTracepointLocation[] Tracepoints;
			public VirtualTracepointFolder[] Subfolders;
			public bool IsCollapsed;

			/// <summary>
			/// Replaces each tracepoint found in the map with its relocation. If any relocation is
			/// invalid, it then drops every invalid tracepoint in this folder. Because this is a
			/// struct, changes persist only when called on a variable or array element, which is
			/// why subfolders are reached through Subfolders[i].
			/// </summary>
			public void ApplyTracepointMoveRecords(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> moveRecords)
			{
				if (Tracepoints != null)
				{
					bool invalid = false;
					for (int i = 0; i < Tracepoints.Length; i++)
					{
						if (moveRecords.TryGetValue(Tracepoints[i], out var reloc))
						{
							Tracepoints[i] = reloc;
							if (!reloc.IsValid)
								invalid = true;
						}
					}
					if (invalid)
						Tracepoints = Tracepoints.ArrayWhere(r => r.IsValid);
				}
				if (Subfolders != null)
					for (int i = 0; i < Subfolders.Length; i++)
						Subfolders[i].ApplyTracepointMoveRecords(moveRecords);
			}
		}

		public VirtualTracepointFolder[] VirtualFolders;

		public struct TracepointCustomizationRecord
		{
			public PersistentTracepointLocation Location;
			public string NameOverride;
		}

		public TracepointCustomizationRecord[] Tracepoints;
	}

	public class TracingPreferences : TraceViewingPreferences
	{
		public struct FavoriteTracepoint
		{
			public PersistentTracepointLocation Location;
		}

		public FavoriteTracepoint[] FavoriteTracepoints;

		public struct StickyItemGroup
		{
			public string ID;
			public StickyItemRecord[] Items;
		}

		public struct StickyItemRecord
		{
			public string ID;
			public VariableTraceMode Mode;
		}

		public struct StickyViewRecord
		{
			public string ID;
			public string Value;
		}

		public StickyItemRecord[] StickyItems;
		public StickyItemGroup[] StickyGroups;
		public StickyViewRecord[] StickyViews;

		public TraceDataViewState DataViewState;
	}
}
