/*
 * Builds an in-memory, deduplicated index of strings, files and expression entries, and writes it
 * in the layout that GlobalExpressionIndex.Load reads. An ExpressionIndexMapping from
 * CreateMapping calls Diff per node. Diff registers the node's file, linked to its parent's file,
 * and its type string, then appends an entry whose one-based id it remembers for that node.
 * SetRangeEnd later stamps an event number onto every mapped entry, and CreateBinding turns an id
 * back into an ExpressionSnapshotInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravidor;
using MeldeTia.Collections;
using MeldeTia.Tools;

public class ExpressionIndexBuilder : IIndexer, IBindingResolver
{
	/// <summary>
	/// Null returns -1 and is not stored. Otherwise the index is the list position: "int" first
	/// gives 0, "int" again gives 0, then "string" gives 1.
	/// </summary>
	public int GetOrAddString(string value)
	{
		if (value == null)
		{
			return -1;
		}
		int num;
		if (this.stringIndices.TryGetValue(value, out num))
		{
			return num;
		}
		num = this.strings.Count;
		this.stringIndices[value] = num;
		this.strings.Add(value);
		return num;
	}

	/// <summary>
	/// Lookup only; unlike GetOrAddFile it never adds, so an unregistered parent gives -1.
	/// </summary>
	public int FindFileIndex(IDebugNode node)
	{
		string text = (node != null) ? node.FullName : null;
		if (text == null)
		{
			return -1;
		}
		int num;
		if (this.fileIndices.TryGetValue(text, out num))
		{
			return num;
		}
		return -1;
	}

	/// <summary>
	/// Keyed by FullName; when the name is already known, the stored parent index is kept and the
	/// new parentIndex is ignored.
	/// </summary>
	public int GetOrAddFile(IDebugNode node, int parentIndex)
	{
		string text = (node != null) ? node.FullName : null;
		if (text == null)
		{
			return -1;
		}
		int num;
		if (this.fileIndices.TryGetValue(text, out num))
		{
			return num;
		}
		num = this.files.Count;
		this.fileIndices[text] = num;
		this.files.Add(new PointStructs.NamedValue
		{
			Name = text,
			Value = parentIndex
		});
		return num;
	}

	public string GetString(int index)
	{
		return this.strings.TryGet(index);
	}

	public LoadedExpressionInfo GetItem(int index)
	{
		if (index < 0 || index >= this.files.Count)
		{
			return default(LoadedExpressionInfo);
		}
		PointStructs.NamedValue sourceLocation = this.files[index];
		return new LoadedExpressionInfo(sourceLocation.Name, sourceLocation.Value);
	}

	/// <summary>
	/// The id is one-based, so IdPlusOne 0 falls below range and gives a default result. Z holds
	/// the event number plus one, so an entry never stamped by SetRangeEnd reports -1. The file
	/// index X is also passed as expressionId.
	/// </summary>
	public ExpressionSnapshotInfo CreateBinding(ExpressionSnapshotID id)
	{
		int num = id.IdPlusOne - 1;
		if (num < 0 || num >= this.expressions.Length)
		{
			return default(ExpressionSnapshotInfo);
		}
		PointStructs.Point3 entry = this.expressions[num];
		PointStructs.NamedValue sourceLocation = this.files.TryGet(entry.X);
		string text = this.strings.TryGet(entry.Y);
		return new ExpressionSnapshotInfo(entry.Z - 1, text, entry.X, new LoadedExpressionInfo(sourceLocation.Name, sourceLocation.Value));
	}

	public void Save(Stream stream)
	{
		using (PrimitiveWriter writer = new PrimitiveWriter(stream, false))
		{
			writer.WriteInt32(2);
			writer.WriteInt32(this.strings.Count);
			writer.WriteInt32(this.files.Count);
			foreach (string s in this.strings)
			{
				writer.WriteVarString(s);
			}
			foreach (PointStructs.NamedValue sourceLocation in this.files)
			{
				writer.WriteVarString(sourceLocation.Name);
				// A parent index of -1 is written as 0 so it fits the unsigned varint; Load
				// subtracts 1 again.
				writer.WriteVarint(sourceLocation.Value + 1, false);
			}
			writer.WriteInt32(this.expressions.Length);
			for (int i = 0; i < this.expressions.Length; i++)
			{
				PointStructs.Point3 entry = this.expressions[i];
				writer.WriteVarint(entry.X, true);
				writer.WriteVarint(entry.Y, true);
				writer.WriteVarint(entry.Z, true);
			}
		}
	}

	/// <summary>
	/// The id is taken before the Add, so the first entry, at index 0, gets id 1. Z stays 0 until
	/// SetRangeEnd sets it.
	/// </summary>
	public ExpressionSnapshotID AddExpression(int fileIndex, int typeIndex)
	{
		ExpressionSnapshotID result = new ExpressionSnapshotID(this.expressions.Length + 1);
		this.expressions.Add(new PointStructs.Point3
		{
			X = fileIndex,
			Y = typeIndex
		});
		return result;
	}

	public IAdvancer CreateMapping(IEnumerable<KeyValuePair<IDebugNode, ExpressionSnapshotID>> existing)
	{
		return new ExpressionIndexBuilder.ExpressionIndexMapping(this, existing);
	}

	public const int FormatVersion = 2;

	private readonly Dictionary<string, int> stringIndices = new Dictionary<string, int>();

	private readonly Dictionary<string, int> fileIndices = new Dictionary<string, int>();

	private readonly List<string> strings = new List<string>();

	private readonly List<PointStructs.NamedValue> files = new List<PointStructs.NamedValue>();

	private readonly CompactArray<PointStructs.Point3> expressions = new CompactArray<PointStructs.Point3>(1024, 4, 3);

	private class ExpressionIndexMapping : IAdvancer, IDiffer
	{
		/// <summary>
		/// Entries are skipped if the node is null, the id is below 1 or the id is past the current
		/// expression count. A repeated node keeps its last id.
		/// </summary>
		public ExpressionIndexMapping(ExpressionIndexBuilder owner, IEnumerable<KeyValuePair<IDebugNode, ExpressionSnapshotID>> existing)
		{
			this.owner = owner;
			foreach (KeyValuePair<IDebugNode, ExpressionSnapshotID> keyValuePair in existing ?? new KeyValuePair<IDebugNode, ExpressionSnapshotID>[0])
			{
				if (keyValuePair.Key != null)
				{
					if (keyValuePair.Value.IdPlusOne >= 1)
					{
						if (keyValuePair.Value.IdPlusOne <= owner.expressions.Length)
						{
							this.mapping[keyValuePair.Key] = keyValuePair.Value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Stamps every mapped entry, both pre-existing and newly added, with the event number plus
		/// one; a later call overwrites it.
		/// </summary>
		public void SetRangeEnd(int traceEventNumber)
		{
			foreach (KeyValuePair<IDebugNode, ExpressionSnapshotID> keyValuePair in this.mapping)
			{
				int num = keyValuePair.Value.IdPlusOne - 1;
				if (num >= 0 && num < this.owner.expressions.Length)
				{
					this.owner.expressions[num].Z = traceEventNumber + 1;
				}
			}
		}

		public ExpressionSnapshotID Diff(IDebugNode node, IDebugNode parent)
		{
			if (node == null)
			{
				return default(ExpressionSnapshotID);
			}
			ExpressionSnapshotID result;
			if (this.mapping.TryGetValue(node, out result))
			{
				return result;
			}
			// The parent's file is found only if it was registered earlier, for example by diffing
			// the parent first; otherwise the link is -1.
			int parentIndex = this.owner.FindFileIndex(parent);
			int fileIndex = this.owner.GetOrAddFile(node, parentIndex);
			result = this.owner.AddExpression(fileIndex, this.owner.GetOrAddString((node != null) ? node.Type : null));
			this.mapping[node] = result;
			return result;
		}

		private readonly ExpressionIndexBuilder owner;

		private readonly Dictionary<IDebugNode, ExpressionSnapshotID> mapping = new Dictionary<IDebugNode, ExpressionSnapshotID>();
	}
}
