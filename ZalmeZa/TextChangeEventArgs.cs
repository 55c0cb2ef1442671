/*
 * Event data for one edit: its source, translated edit, removed and inserted lines, and merge
 * flag.
 */
using System;
class TextChangeEventArgs : EventArgs
{
	public readonly IEditRequestor Source;
	public readonly TranslatedEdit Document;
	/// <summary>
	/// Reports the edit's StartLine as the version.
	/// </summary>
	public int Version {get{return Document.StartLine;}}
	public readonly PageCache.SourceLine[] RemovedLines;
	public readonly PageCache.SourceLine[] InsertedLines;
	public readonly bool IsMerge;
	public int RemovedCount {get{return RemovedLines.Length;}}
	/// <summary>
	/// False whenever either array is empty, such as a pure insertion; otherwise the first entries
	/// are compared with ==.
	/// </summary>
	public bool FirstLineUnchanged {get {return (RemovedLines.Length>0 && InsertedLines.Length>0 && RemovedLines[0]==InsertedLines[0]);}}
	public TextChangeEventArgs(IEditRequestor source,TranslatedEdit document,PageCache.SourceLine[] removed,PageCache.SourceLine[] inserted,bool merge)
	{
		Source=source;
		Document=document;
		RemovedLines=removed;
		InsertedLines=inserted;
		IsMerge=merge;
	}
}
