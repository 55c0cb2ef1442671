/*
 * Couples a source index with a range resolver, so edits found by symbol name, by expression path,
 * or all at once are handed to the resolver. It also defines a result pair of edits and ranges to
 * format, plus a string-backed symbol ID. BoundTracepointModel allows a single application: the
 * first Apply, whether direct or through a lookup that finds edits, uses up the model.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public class BoundTracepointModel
{
	public readonly ISourceIndex Binding;
	public readonly IRangeResolver Applier;
	/// <summary>
	/// Set by the first Apply and never cleared, which makes every later Apply throw.
	/// </summary>
	private bool wasEdited;

	public BoundTracepointModel(ISourceIndex binding, IRangeResolver applier)
	{
		Binding = binding;
		Applier = applier;
	}

	public void Apply(TextEdit[] edits)
	{
		if (wasEdited)
		{
			throw new InvalidOperationException("BoundTracepointModel has already been edited");
		}
		// The flag is set before ResolveRange runs, so the model counts as edited even if the
		// resolver throws.
		wasEdited = true;
		Applier.ResolveRange(null, edits);
	}

	public string DisplayName { get { return Binding.IndexName; } }

	public void ApplyForSymbol(string name)
	{
		// An empty lookup skips Apply and leaves the model free for a later call. The same holds
		// for ApplyAll and ApplyForExpression.
		TextEdit[] r = Binding.FindByName(name);
		if (r.Length > 0)
			Apply(r);
	}
	public void ApplyAll()
	{
		TextEdit[] r = Binding.GetAll();
		if (r.Length > 0)
			Apply(r);
	}
	public void ApplyForExpression(string path)
	{
		TextEdit[] r = Binding.FindByPath(path);
		if (r.Length > 0)
			Apply(r);
	}
}

public struct AddExpressionsResult : IEquatable<AddExpressionsResult>
{
	TextEdit[] changes;
	SourceRange[] rangesToFormat;

	public AddExpressionsResult(TextEdit[] actualChanges, SourceRange[] actualRangesToFormat) { changes = actualChanges; rangesToFormat = actualRangesToFormat; }

	public TextEdit[] Changes {
		[Flag] get { return changes; }
		set { changes = value; }
	}
	public SourceRange[] FormatRanges {
		[Flag] get { return rangesToFormat; }
		set { rangesToFormat = value; }
	}
	[Flag]
	public override string ToString()
	{
		var _res_sb = new System.Text.StringBuilder("AddExpressionsResult");
		_res_sb.Append(" { ");
		if (__ToStringShallowMembers(_res_sb))
			_res_sb.Append(' ');
		_res_sb.Append('}');
		return _res_sb.ToString();
	}

	[Flag]
	private bool __ToStringShallowMembers(System.Text.StringBuilder sb)
	{
		sb.Append("Changes = ");
		sb.Append(Changes);
		sb.Append(", FormatRanges = ");
		sb.Append(FormatRanges);
		return true;
	}

	public static bool operator !=(AddExpressionsResult lhs, AddExpressionsResult rhs)
	{
		return !(lhs == rhs);
	}
	public static bool operator ==(AddExpressionsResult lhs, AddExpressionsResult rhs)
	{
		return lhs.Equals(rhs);
	}

	[Flag]
	public override int GetHashCode()
	{
		unchecked
		{
			return EqualityComparer<TextEdit[]>.Default.GetHashCode(changes) * -1521134295 + EqualityComparer<SourceRange[]>.Default.GetHashCode(rangesToFormat);
		}
	}
	[Flag]
	public override bool Equals(object obj)
	{
		return obj is AddExpressionsResult && Equals((AddExpressionsResult)obj);
	}

	[Flag]
	public bool Equals(AddExpressionsResult obj)
	{
		// Arrays compare by reference here, so two results holding identical edits in different
		// arrays are not equal.
		if (!EqualityComparer<TextEdit[]>.Default.Equals(changes, obj.changes)) return false;
		if (!EqualityComparer<SourceRange[]>.Default.Equals(rangesToFormat, obj.rangesToFormat)) return false;

		return true;
	}
	[Flag]
	public void Deconstruct(
		out TextEdit[] changes,
		out SourceRange[] rangesToFormat
	)
	{
		changes = this.Changes;
		rangesToFormat = this.FormatRanges;
	}
}

namespace ZalmeZa.Parsing
{
	public struct CanonicalSymbolID
	{
		public string Value;
		/// <summary>
		/// Both null and the empty string count as invalid.
		/// </summary>
		public bool IsValid { get { return !string.IsNullOrEmpty(Value); } }
		public DriverSpecificSymbolID ToDriverSpecificID()
		{
			// Copies Value as is without checking IsValid, so an invalid ID yields a driver ID
			// with a null or empty RawName.
			return new DriverSpecificSymbolID() { RawName = Value };
		}
	}
}
