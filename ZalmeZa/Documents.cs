/*
 * Event argument classes: one carries the old and new path of a document whose path changed, and
 * the other carries the editor document that was just opened.
 */
using System;
using System.Runtime.CompilerServices;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public class DocumentPathChangedEventArgs : EventArgs
{
	public readonly DocumentPath OldPath;
	public readonly DocumentPath NewPath;

	public DocumentPathChangedEventArgs(DocumentPath oldPath, DocumentPath newPath)
	{
		OldPath = oldPath;
		NewPath = newPath;
	}
}

public class DocumentOpenedEventArgs : EventArgs
{
	public readonly IEditorDocument Document;

	public DocumentOpenedEventArgs(IEditorDocument document)
	{
		Document = document;
	}
}
