/*
 * Pairs a document path with a caret position as a value type. Equality compares both fields
 * through their default equality comparers, and the hash code mixes both hashes so equal values
 * hash alike. ToString renders a record-like summary, and Deconstruct lets callers split it in
 * tuple form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct InitialEditPosition : IEquatable<InitialEditPosition>
{
	private DocumentPath primaryFile;
	private SourceCoordinates caretPosition;
	
	public InitialEditPosition(DocumentPath primaryFile, SourceCoordinates caretPosition)
	{
		this.primaryFile = primaryFile;
		this.caretPosition = caretPosition;
	}
	
	public DocumentPath PrimaryFile
	{
		[Flag]
		get
		{
			return primaryFile;
		}
		set
		{
			primaryFile = value;
		}
	}
	
	public SourceCoordinates CaretPosition
	{
		[Flag]
		get
		{
			return caretPosition;
		}
		set
		{
			caretPosition = value;
		}
	}
	
	[Flag]
	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("InitialEditPositionSummary");
		builder.Append(" { ");
		// PrintMembers always writes both members and returns true, so a space always precedes the
		// closing brace.
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		
		builder.Append('}');
		return builder.ToString();
	}
	
	[Flag]
	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append("PrimaryFile = ");
		builder.Append(PrimaryFile.ToString());
		builder.Append(", CaretPosition = ");
		builder.Append(CaretPosition.ToString());
		return true;
	}
	
	/// <summary>
	/// Static wrappers over the instance Equals, for callers without operator syntax.
	/// </summary>
	public static bool NotEquals(InitialEditPosition first, InitialEditPosition second)
	{
		return !AreEqual(first, second);
	}
	
	public static bool AreEqual(InitialEditPosition first, InitialEditPosition second)
	{
		return first.Equals(second);
	}
	
	/// <summary>
	/// Hashes both fields with the same default comparers Equals uses, keeping hash and equality
	/// consistent.
	/// </summary>
	[Flag]
	public override int GetHashCode()
	{
		return EqualityComparer<DocumentPath>.Default.GetHashCode(primaryFile) * -1521134295 + EqualityComparer<ZalmeZa.Editor.Coordinates.SourceCoordinates>.Default.GetHashCode(caretPosition);
	}
	
	[Flag]
	public override bool Equals(object obj)
	{
		return obj is InitialEditPosition && Equals((InitialEditPosition) obj);
	}
	
	[Flag]
	public bool Equals(InitialEditPosition other)
	{
		return EqualityComparer<DocumentPath>.Default.Equals(primaryFile, other.primaryFile) && EqualityComparer<ZalmeZa.Editor.Coordinates.SourceCoordinates>.Default.Equals(caretPosition, other.caretPosition);
	}
	
	/// <summary>
	/// Enables tuple-style deconstruction into path and caret position.
	/// </summary>
	[Flag]
	public void Deconstruct(out DocumentPath primaryFile, out SourceCoordinates caretPosition)
	{
		primaryFile = PrimaryFile;
		caretPosition = CaretPosition;
	}
}
