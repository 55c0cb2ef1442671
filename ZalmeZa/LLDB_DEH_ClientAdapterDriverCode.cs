/*
 * Holds shared building blocks for document lookups. These are a lock-guarded map from document
 * path to a boolean flag, a holder that raises an event when its stored reference changes under an
 * export-format state, event argument types, and value structs pairing parsed snapshots with
 * snippets. DocumentFlagStore takes DocumentFlag pairs in and hands copies back out as
 * DocumentFlag arrays. The context structs compare member by member through the default equality
 * comparers, and MultipleSymbolLookupContext nests SymbolLookupDocumentContext values by document
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Documents;

public class LabelAttribute : Attribute
{
	public readonly string Label;
	public LabelAttribute(string label)
	{
		Label = label;
	}
}

public class DocumentFlagStore : IDocumentCollection3
{
	/// <summary>
	/// Every read and write locks on this dictionary instance, so callers on different threads see
	/// whole updates. The constructor fills it without locking because no other thread can reach
	/// the object yet.
	/// </summary>
	private Dictionary<DocumentPath, bool> rescinded = new Dictionary<DocumentPath, bool>();
	public DocumentFlagStore()
	{
	}
	/// <summary>
	/// A path listed more than once keeps the flag of its last entry.
	/// </summary>
	public DocumentFlagStore(IEnumerable<DocumentFlag> entries)
	{
		foreach (var v in entries)
			rescinded[v.Document] = v.Flag;
	}
	/// <summary>
	/// The array is built inside the lock, so the result is a snapshot that later SetFlag or
	/// RemoveFlag calls do not change.
	/// </summary>
	public DocumentFlag[] GetItems()
	{
		var d = rescinded;
		lock (d)
		{
			return rescinded.Select(_ => new DocumentFlag(_.Key, _.Value)).ToArray();
		}
	}
	public int Count { get { var d = rescinded; lock (d) return rescinded.Count; } }
	/// <summary>
	/// A missing path returns false with status false, while a stored false flag returns true.
	/// </summary>
	public bool TryOpen(DocumentPath path, out bool status)
	{
		var d = rescinded;
		lock (d)
		{
			return rescinded.TryGetValue(path, out status);
		}
	}
	public void SetFlag(DocumentPath path, bool flag) { var d = rescinded; lock (d) rescinded[path] = flag; }
	public void RemoveFlag(DocumentPath path) { var d = rescinded; lock (d) rescinded.Remove(path); }
}

public class ObservableValue<T1> where T1 : class
{
	T1 value_;

	public T1 Value
	{
		get
		{
			return value_;
		}
		private set
		{
			value_ = value;
		}
	}

	public event Action<T1> ValueChanged;
	/// <summary>
	/// Value and val are compared by reference. With a different val and state equal to
	/// default(ExportFormat2), Value is replaced. With state Rtf and the same reference, val
	/// becomes null, so UpdateValue(Rtf, A) on a stored A sets Value to null and raises
	/// ValueChanged(null). A non-default Json state stores val only while Value is null, and every
	/// other combination returns with no change.
	/// </summary>
	public void UpdateValue(ExportFormat2 state, T1 val)
	{
		if (Value == val && state == ExportFormat2.Rtf)
		{
			val = null;
		}
		else if (Value == val || state != default(ExportFormat2))
		{
			if (state != ExportFormat2.Json || Value != null)
				return;
		}
		if (val != Value)
		{
			Value = val;
			// ValueChanged fires only when the stored reference really changes. The handler is
			// copied first so an unsubscribe between the check and the call cannot leave a null
			// delegate to invoke.
			var handler = ValueChanged;
			if (handler != null)
				handler(val);
		}
	}

}

public class ModeChangedEventArgs : EventArgs
{
	public ExportFormat2 Mode;

	public ModeChangedEventArgs(ExportFormat2 mode)
	{
		Mode = mode;
	}
}

public class OutcomeEventArgs : EventArgs
{
	bool cancel;
	public bool Cancel
	{
		get { return cancel; }
		set { cancel = value; }
	}
}

public struct DocumentFlag
{
	public DocumentPath Document;
	public bool Flag;
	public DocumentFlag(DocumentPath document, bool flag)
	{
		Document = document;
		Flag = flag;
	}
}

public struct SymbolLookupDocumentContext : IEquatable<SymbolLookupDocumentContext>
{
	IParsedDocument currentSnapshot;

	Snippet outlineBuild;

	public SymbolLookupDocumentContext(IParsedDocument snapshot, Snippet build)
	{
		currentSnapshot = snapshot;
		outlineBuild = build;
	}

	public IParsedDocument Snapshot
	{
		[Flag] get { return currentSnapshot; }
		set { currentSnapshot = value; }
	}
	public Snippet Snippet
	{
		[Flag] get { return outlineBuild; }
		set { outlineBuild = value; }
	}
	[Flag]
	public override string ToString()
	{
		var _res_sb = new System.Text.StringBuilder("SymbolLookupDocumentContext");
		_res_sb.Append(" { ");
		if (__ToStringShallowMembers(_res_sb))
			_res_sb.Append(' ');
		_res_sb.Append('}');
		return _res_sb.ToString();
	}

	[Flag]
	private bool __ToStringShallowMembers(System.Text.StringBuilder sb)
	{
		sb.Append("Snapshot = ");
		sb.Append(Snapshot);
		sb.Append(", Snippet = ");
		sb.Append(Snippet.ToString());
		return true;
	}

	public static bool operator !=(SymbolLookupDocumentContext lhs, SymbolLookupDocumentContext rhs)
	{
		return !(lhs == rhs);
	}
	public static bool operator ==(SymbolLookupDocumentContext lhs, SymbolLookupDocumentContext rhs)
	{
		return lhs.Equals(rhs);
	}

	[Flag]
	public override int GetHashCode()
	{
		unchecked
		{
			// Mixes both member hashes with a fixed multiplier inside unchecked, so overflow wraps
			// instead of throwing. Null members hash as 0 through the default comparer.
			return EqualityComparer<IParsedDocument>.Default.GetHashCode(currentSnapshot) * -1521134295 + EqualityComparer<Snippet>.Default.GetHashCode(outlineBuild);
		}
	}
	[Flag]
	public override bool Equals(object obj)
	{
		return obj is SymbolLookupDocumentContext && Equals((SymbolLookupDocumentContext)obj);
	}

	[Flag]
	public bool Equals(SymbolLookupDocumentContext obj)
	{
		if (!EqualityComparer<IParsedDocument>.Default.Equals(currentSnapshot, obj.currentSnapshot)) return false;
		if (!EqualityComparer<Snippet>.Default.Equals(outlineBuild, obj.outlineBuild)) return false;

		return true;
	}
	[Flag]
	public void Deconstruct(
		out IParsedDocument snapshot,
		out Snippet snippet
	)
	{
		snapshot = this.Snapshot;
		snippet = this.Snippet;
	}
}

public struct MultipleSymbolLookupContext : IEquatable<MultipleSymbolLookupContext>
{
	/// <summary>
	/// Copies of this struct share this dictionary, so an entry added through one copy's
	/// FileSnapshots is visible through all of them.
	/// </summary>
	Dictionary<DocumentPath, SymbolLookupDocumentContext> fileSnaphotsForRelevantFiles;

	public MultipleSymbolLookupContext(Dictionary<DocumentPath, SymbolLookupDocumentContext> persistentDocumentSnapshots)
	{
		fileSnaphotsForRelevantFiles = persistentDocumentSnapshots;
	}

	public Dictionary<DocumentPath, SymbolLookupDocumentContext> FileSnapshots
	{
		[Flag] get { return fileSnaphotsForRelevantFiles; }
		set { fileSnaphotsForRelevantFiles = value; }
	}
	[Flag]
	public override string ToString()
	{
		var _res_sb = new System.Text.StringBuilder("MultipleSymbolLookupContext");
		_res_sb.Append(" { ");
		if (__ToStringShallowMembers(_res_sb))
			_res_sb.Append(' ');
		_res_sb.Append('}');
		return _res_sb.ToString();
	}

	[Flag]
	private bool __ToStringShallowMembers(System.Text.StringBuilder sb)
	{
		sb.Append("FileSnaphotsForRelevantFiles = ");
		sb.Append(FileSnapshots);
		return true;
	}

	public static bool operator !=(MultipleSymbolLookupContext lhs, MultipleSymbolLookupContext rhs)
	{
		return !(lhs == rhs);
	}
	public static bool operator ==(MultipleSymbolLookupContext lhs, MultipleSymbolLookupContext rhs)
	{
		return lhs.Equals(rhs);
	}

	[Flag]
	public override int GetHashCode()
	{
		unchecked
		{
			return EqualityComparer<Dictionary<DocumentPath, SymbolLookupDocumentContext>>.Default.GetHashCode(fileSnaphotsForRelevantFiles);
		}
	}
	[Flag]
	public override bool Equals(object obj)
	{
		return obj is MultipleSymbolLookupContext && Equals((MultipleSymbolLookupContext)obj);
	}

	[Flag]
	public bool Equals(MultipleSymbolLookupContext obj)
	{
		// Dictionary does not override equality, so two contexts are equal only when they hold the
		// same dictionary instance. The entries themselves are never compared.
		if (!EqualityComparer<Dictionary<DocumentPath, SymbolLookupDocumentContext>>.Default.Equals(fileSnaphotsForRelevantFiles, obj.fileSnaphotsForRelevantFiles)) return false;

		return true;
	}
	[Flag]
	public void Deconstruct(
		out Dictionary<DocumentPath, SymbolLookupDocumentContext> persistentDocumentSnapshots
	)
	{
		persistentDocumentSnapshots = this.FileSnapshots;
	}
}

public static class SymbolKindExtensions
{
	public static bool IsHighPriority(this TokenKind kind)
	{
		// Compares the underlying integer value, so a kind with value 4 is high priority and one
		// with value 3 is not.
		return (int)kind > 3;
	}
	public static bool IsSpecial(this TokenKind kind)
	{
		return kind == TokenKind.Operator || kind == TokenKind.Comment;
	}
}
