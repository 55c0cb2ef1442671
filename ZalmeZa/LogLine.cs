/*
 * A text-and-kind log entry with value equality over both fields. ToLine turns it into a
 * LineRecord with a default source location, no owner, scope or command, and index -1.
 */
using System;
using System.Collections.Generic;
using System.Text;

public struct LogLine : IEquatable<LogLine>
{
	string _Text;
	LogLineKind _Kind;

	public LogLine(string text, LogLineKind kind)
	{
		_Text = text;
		_Kind = kind;
	}

	public string Text
	{
		get { return _Text; }
		set { _Text = value; }
	}

	public LogLineKind Kind
	{
		get { return _Kind; }
		set { _Kind = value; }
	}

	public LineRecord ToLine()
	{
		return new LineRecord(new MessageSpan(Text, Kind, default(SourceLocation)), null, null, null, null, -1);
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("SimpleLogLine { ");
		// AppendMembers always returns true, so output reads like "SimpleLogLine { Text = ok, Kind
		// = Error }".
		if (AppendMembers(builder))
			builder.Append(' ');
		builder.Append('}');
		return builder.ToString();
	}

	bool AppendMembers(StringBuilder builder)
	{
		builder.Append("Text = ");
		builder.Append(Text);
		builder.Append(", Kind = ");
		builder.Append(Kind.ToString());
		return true;
	}

	public static bool operator !=(LogLine left, LogLine right)
	{
		return !(left == right);
	}

	public static bool operator ==(LogLine left, LogLine right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Mixes the text and kind hashes by multiplying and adding; the default string comparer
		// gives null text a hash of 0.
		return EqualityComparer<string>.Default.GetHashCode(_Text) * -1521134295 + EqualityComparer<LogLineKind>.Default.GetHashCode(_Kind);
	}

	public override bool Equals(object obj)
	{
		return obj is LogLine && Equals((LogLine)obj);
	}

	public bool Equals(LogLine other)
	{
		// Text compares ordinally and case-sensitively, and two null texts are equal.
		return EqualityComparer<string>.Default.Equals(_Text, other._Text) && EqualityComparer<LogLineKind>.Default.Equals(_Kind, other._Kind);
	}

	public void Deconstruct(out string text, out LogLineKind kind)
	{
		text = Text;
		kind = Kind;
	}
}
