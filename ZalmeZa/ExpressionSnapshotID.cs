/*
 * Identifies one expression entry by its index plus one, so the default value 0 means no snapshot.
 * Equality, hashing and the == and != operators compare only that number, and ToString gives text
 * such as ExpressionSnapshotID { IDPlusOne = 3 }.
 */
using Dravidor;

public struct ExpressionSnapshotID : global::System.IEquatable<ExpressionSnapshotID>
{
	/// <summary>
	/// Any int is stored as given, including negatives; the resolvers treat values below 1 as out
	/// of range.
	/// </summary>
	public ExpressionSnapshotID(int idPlusOne)
	{
		this.idPlusOne = idPlusOne;
	}

	/// <summary>
	/// Index of the expression in the global index plus 1
	/// (zero value is reserved for "No expression snapshot")
	/// </summary>
	public int IdPlusOne
	{
		[FlagAttribute]
		get
		{
			return this.idPlusOne;
		}
		set
		{
			this.idPlusOne = value;
		}
	}

	[FlagAttribute]
	public override string ToString()
	{
		global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
		stringBuilder.Append("ExpressionSnapshotID");
		stringBuilder.Append(" { ");
		// PrintMembers returns true, so a space always precedes the closing brace.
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
		builder.Append("IDPlusOne = ");
		builder.Append(this.IdPlusOne.ToString());
		return true;
	}

	public static bool operator !=(ExpressionSnapshotID left, ExpressionSnapshotID right)
	{
		return !(left == right);
	}

	public static bool operator ==(ExpressionSnapshotID left, ExpressionSnapshotID right)
	{
		return left.Equals(right);
	}

	[FlagAttribute]
	public override int GetHashCode()
	{
		return global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.idPlusOne);
	}

	[FlagAttribute]
	public override bool Equals(object obj)
	{
		return obj is ExpressionSnapshotID && this.Equals((ExpressionSnapshotID)obj);
	}

	[FlagAttribute]
	public bool Equals(ExpressionSnapshotID other)
	{
		return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.idPlusOne, other.idPlusOne);
	}

	[FlagAttribute]
	public void Deconstruct(out int idPlusOne)
	{
		idPlusOne = this.IdPlusOne;
	}

	private int idPlusOne;
}
