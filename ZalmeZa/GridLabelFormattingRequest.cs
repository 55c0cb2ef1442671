/*
 * Bundles a value, a suggested number of decimal places, an axis flag and an estimated step into a
 * mutable value type. It has member-wise equality, hashing, deconstruction and a ToString of the
 * form GridLabelFormattingRequest { Value = ..., ... }.
 */
using System;
using System.Collections.Generic;
using System.Text;

public struct GridLabelFormattingRequest : IEquatable<GridLabelFormattingRequest>
{
	/// <summary>
	/// Each argument goes to the property of the same name unchecked, so negative decimal places or
	/// a NaN step pass through.
	/// </summary>
	public GridLabelFormattingRequest(double value, int suggestedDecimalPlaces, bool isY, double estimatedStep)
	{
		Value = value;
		SuggestedDecimalPlaces = suggestedDecimalPlaces;
		IsY = isY;
		EstimatedStep = estimatedStep;
	}

	public double Value { get; set; }
	public int SuggestedDecimalPlaces { get; set; }
	public bool IsY { get; set; }
	public double EstimatedStep { get; set; }

	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("GridLabelFormattingRequest");
		sb.Append(" { ");
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	bool PrintMembers(StringBuilder sb)
	{
		sb.Append("Value = ");
		// Doubles print in the current culture's default format, so the decimal separator can vary
		// between machines.
		sb.Append(this.Value.ToString());
		sb.Append(", SuggestedDecimalPlaces = ");
		sb.Append(this.SuggestedDecimalPlaces.ToString());
		sb.Append(", IsY = ");
		sb.Append(this.IsY.ToString());
		sb.Append(", EstimatedStep = ");
		sb.Append(this.EstimatedStep.ToString());
		return true;
	}

	public static bool operator !=(GridLabelFormattingRequest left, GridLabelFormattingRequest right)
		=> !(left == right);
	public static bool operator ==(GridLabelFormattingRequest left, GridLabelFormattingRequest right)
		=> left.Equals(right);

    /// <summary>
    /// Folds the four member hashes in declaration order, multiplying the running value by
    /// -1521134295 before each addition, so equal requests hash alike.
    /// </summary>
    public override int GetHashCode()
		=> ((System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.Value)
			* -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default
			.GetHashCode(this.SuggestedDecimalPlaces)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>
			.Default.GetHashCode(this.IsY)) * -1521134295 + System.Collections.Generic.EqualityComparer<double>
			.Default.GetHashCode(this.EstimatedStep);
    public override bool Equals(object? obj)
		=> obj is GridLabelFormattingRequest && this.Equals((GridLabelFormattingRequest)obj);


    /// <summary>
    /// EqualityComparer&lt;double&gt;.Default uses double.Equals, so two requests whose Value or
    /// EstimatedStep is NaN still compare equal, unlike the == operator on doubles.
    /// </summary>
    public bool Equals(GridLabelFormattingRequest other)
		=> EqualityComparer<double>.Default.Equals(this.Value, other.Value) && EqualityComparer<int>.Default
			.Equals(this.SuggestedDecimalPlaces, other.SuggestedDecimalPlaces) && EqualityComparer<bool>.Default
			.Equals(this.IsY, other.IsY) && EqualityComparer<double>.Default.Equals(this.EstimatedStep, other.EstimatedStep);

    public void Deconstruct(out double Value, out int SuggestedDecimalPlaces, out bool IsY, out double EstimatedStep)
    {
        Value = this.Value;
        SuggestedDecimalPlaces = this.SuggestedDecimalPlaces;
        IsY = this.IsY;
        EstimatedStep = this.EstimatedStep;
    }
}
