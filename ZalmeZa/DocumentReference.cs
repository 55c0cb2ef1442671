/*
 * Records a named reference at a position in a document, with its kind, scope and load flags; name
 * and position stay writable while the rest is fixed at construction.
 */
using System;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class DocumentReference
{
	public string Name;
	public int Position;
	public readonly IHasPosition Kind;
	public readonly SymbolScope Scope;
	public readonly LoadOptions2 Flags;
	private readonly DocumentPath document;
	
	public DocumentReference(string name, int position, IHasPosition kind, SymbolScope scope, LoadOptions2 flags, DocumentPath document)
	{
		Name = name;
		Position = position;
		Kind = kind;
		Scope = scope;
		Flags = flags;
		this.document = document;
	}
	
	public virtual DocumentPath Document => document;
	
	/// <summary>
	/// True when any bit of the given flag is set, so a combined flag passes if even one bit is
	/// present.
	/// </summary>
	public bool HasFlag(LoadOptions2 flag)
	{
		return (Flags & flag) != 0;
	}
}
