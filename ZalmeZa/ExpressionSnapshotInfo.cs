/*
 * Carries what a resolver reports for one expression snapshot: an event number, a type string, an
 * integer id and file information. Both resolvers build it in CreateBinding and pass the file
 * index as expressionId. For an id that is out of range, both return
 * default(ExpressionSnapshotInfo). Equality and hashing cover all four fields, with the type
 * compared as an ordinal string, and ToString lists them in braces.
 */
using Dravidor;

public struct ExpressionSnapshotInfo : global::System.IEquatable<ExpressionSnapshotInfo>
{
	/// <summary>
	/// CreateBinding passes the stored value minus one, so a traceEventNumber of -1 means the entry
	/// was never stamped.
	/// </summary>
	public ExpressionSnapshotInfo(int traceEventNumber, string type, int expressionId, LoadedExpressionInfo expression)
	{
		this.traceEventNumber = traceEventNumber;
		this.type = type;
		this.expressionId = expressionId;
		this.expression = expression;
	}

	public int TraceEventNumber
	{
		[FlagAttribute]
		get
		{
			return this.traceEventNumber;
		}
		set
		{
			this.traceEventNumber = value;
		}
	}

	public string Type
	{
		[FlagAttribute]
		get
		{
			return this.type;
		}
		set
		{
			this.type = value;
		}
	}

	public int ExpressionId
	{
		[FlagAttribute]
		get
		{
			return this.expressionId;
		}
		set
		{
			this.expressionId = value;
		}
	}

	public LoadedExpressionInfo Expression
	{
		[FlagAttribute]
		get
		{
			return this.expression;
		}
		set
		{
			this.expression = value;
		}
	}

	[FlagAttribute]
	public override string ToString()
	{
		global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
		stringBuilder.Append("ExpressionSnapshotInfo");
		stringBuilder.Append(" { ");
		if (this.PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	[FlagAttribute]
	private bool PrintMembers(global::System.Text.StringBuilder builder)
	{
		builder.Append("TraceEventNumber = ");
		builder.Append(this.TraceEventNumber.ToString());
		builder.Append(", Type = ");
		// A null Type appends nothing, so "Type = " is followed directly by the next field.
		builder.Append(this.Type);
		builder.Append(", ExpressionID = ");
		builder.Append(this.ExpressionId.ToString());
		builder.Append(", Expression = ");
		builder.Append(this.Expression.ToString());
		return true;
	}

	public static bool operator !=(ExpressionSnapshotInfo left, ExpressionSnapshotInfo right)
	{
		return !(left == right);
	}

	public static bool operator ==(ExpressionSnapshotInfo left, ExpressionSnapshotInfo right)
	{
		return left.Equals(right);
	}

	[FlagAttribute]
	public override int GetHashCode()
	{
		// Folds the four field hashes in order by multiplying by -1521134295 and adding the next;
		// a null type contributes 0.
		return ((global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.traceEventNumber) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.type)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.expressionId)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<LoadedExpressionInfo>.Default.GetHashCode(this.expression);
	}

	[FlagAttribute]
	public override bool Equals(object obj)
	{
		return obj is ExpressionSnapshotInfo && this.Equals((ExpressionSnapshotInfo)obj);
	}

	[FlagAttribute]
	public bool Equals(ExpressionSnapshotInfo other)
	{
		// Checks fields in order and stops at the first difference; two values whose types are
		// both null count as equal.
		return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.traceEventNumber, other.traceEventNumber) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.type, other.type) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.expressionId, other.expressionId) && global::System.Collections.Generic.EqualityComparer<LoadedExpressionInfo>.Default.Equals(this.expression, other.expression);
	}

	[FlagAttribute]
	public void Deconstruct(out int traceEventNumber, out string type, out int expressionId, out LoadedExpressionInfo expression)
	{
		traceEventNumber = this.TraceEventNumber;
		type = this.Type;
		expressionId = this.ExpressionId;
		expression = this.Expression;
	}

	private int traceEventNumber;

	private string type;

	private int expressionId;

	private LoadedExpressionInfo expression;
}
