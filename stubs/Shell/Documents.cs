// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its open documents, text buffers and editor views, with only the members that 001 calls, and
// the language session of a document's editor. A text document holds its file's lines and writes
// them back on Save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Text;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public interface IOpenDocument
{
	DocumentPath FullPath { get; }
	bool IsUnsaved { get; }
	ITextEditor GetTextEditor();
	IAttachedSourceContext AttachedSourceContext { get; }
}

/// <summary>
/// Any document of the workspace.
/// </summary>
public interface IDocument
{
}

public interface IAttachedSourceContext
{
	void Refresh(ReconstructSourceFileWrapping mode);
}

public enum ReconstructSourceFileWrapping
{
	RefreshColoredPreview,
}

/// <summary>
/// The project a document was opened for.
/// </summary>
public interface IDocumentOwner
{
}

public enum DocumentOpenMode
{
	Normal,
}

[Flags]
public enum DocumentOpenFlags
{
	None = 0,
}

public interface IBufferLine
{
	int GetLength();
}

public interface IEditorTextBuffer
{
	int GetLineCount();
	IBufferLine GetLine(int line);
	string[] GetAllLines(bool withLineEndings);
	void ApplyEdits(object source, TextEdit[] edits);
}

public interface ITextDocumentObject
{
	ShellTextDocument DocumentObject { get; }
	ShellTextDocument.Editor GetEditor();
}

public static class TextBufferHelpers
{
	public static string GetText(IEditorTextBuffer buffer, SourceRange range) => ((ShellTextDocument.Buffer)buffer).GetText(range);
}

/// <summary>
/// A text file opened in the shell.
/// </summary>
public class ShellTextDocument : DocumentBase, ITextDocumentObject
{
	readonly Buffer _Buffer;
	readonly Editor _Editor;

	public ShellTextDocument(DocumentPath path)
	{
		FullPath = path;
		_Buffer = new Buffer(this, File.Exists(path.FullPath) ? File.ReadAllText(path.FullPath) : "");
		_Editor = new Editor(this);
	}

	public ShellTextDocument DocumentObject => this;

	public Editor GetEditor() => _Editor;

	public override ITextEditor GetTextEditor() => _Editor;

	public string Text => _Buffer.GetText(SourceRange.EntireDocument);

	/// <summary>
	/// Counts the edits made to the text since the document was opened.
	/// </summary>
	public int Version { get; private set; }

	/// <summary>
	/// The language session of the editor that the document is open in.
	/// </summary>
	public ILanguageService2 Session;

	public override void Save(DocumentPath path)
	{
		if (!path.IsValid)
			path = FullPath;
		File.WriteAllText(path.FullPath, Text);
		FullPath = path;
		IsUnsaved = false;
	}

	/// <summary>
	/// The document as its language session reads it: its path and text.
	/// </summary>
	public class ParseRequest : SessionContext, IParseRequest
	{
		readonly ShellTextDocument _Document;

		public ParseRequest(ShellTextDocument document)
		{
			_Document = document;
		}

		public IEditorDocument Options => null;
		public IHasPosition Scope => null;
		public DocumentPath Path => _Document.FullPath;
		public void Prepare(PermissionSet permissions = PermissionSet.None) { }
		public SearchOptions Settings { get; set; }
		public SimpleIndentationSettings Indentation => default(SimpleIndentationSettings);
		public string GetText() => _Document.Text;
	}

	public class Editor : ITextEditor
	{
		readonly ShellTextDocument _Document;

		public Editor(ShellTextDocument document)
		{
			_Document = document;
		}

		public IEditorTextBuffer GetBuffer() => _Document._Buffer;

		public SourceCoordinates CaretPosition { get; set; }

		public void ReplaceText(SourceRange range, string text) => _Document._Buffer.ApplyEdits(this, new[] { new TextEdit(range, text) });

		public string ExtractText(SourceRange range, bool trim = true)
		{
			string text = _Document._Buffer.GetText(range);
			return trim ? text.Trim() : text;
		}
	}

	/// <summary>
	/// The document's lines; an edit replaces a range, and a range's end past a line's length or
	/// past the last line stands for the end of it.
	/// </summary>
	public class Buffer : IEditorTextBuffer
	{
		readonly ShellTextDocument _Document;
		readonly List<string> _Lines;

		public Buffer(ShellTextDocument document, string text)
		{
			_Document = document;
			_Lines = text.Replace("\r\n", "\n").Split('\n').ToList();
		}

		public int GetLineCount() => _Lines.Count;

		public IBufferLine GetLine(int line) => new Line(_Lines[line]);

		public string[] GetAllLines(bool withLineEndings) => withLineEndings ? _Lines.Select(l => l + Environment.NewLine).ToArray() : _Lines.ToArray();

		string Clamp(SourceCoordinates position, out int line, out int column)
		{
			line = Math.Min(position.Line, _Lines.Count - 1);
			column = position.Line >= _Lines.Count ? _Lines[line].Length : Math.Min(position.CharOffset, _Lines[line].Length);
			return _Lines[line];
		}

		public string GetText(SourceRange range)
		{
			Clamp(range.InclusiveStart, out int startLine, out int startColumn);
			Clamp(range.ExclusiveEnd, out int endLine, out int endColumn);
			string all = string.Join("\n", _Lines);
			int start = Offset(startLine, startColumn), end = Offset(endLine, endColumn);
			return all.Substring(start, end - start).Replace("\n", Environment.NewLine);
		}

		int Offset(int line, int column)
		{
			int offset = 0;
			for (int i = 0; i < line; i++)
				offset += _Lines[i].Length + 1;
			return offset + column;
		}

		/// <summary>
		/// Edits are applied from the last to the first, so earlier positions stay valid.
		/// </summary>
		public void ApplyEdits(object source, TextEdit[] edits)
		{
			foreach (var edit in edits.OrderByDescending(e => e.Range.InclusiveStart.Line).ThenByDescending(e => e.Range.InclusiveStart.CharOffset))
			{
				Clamp(edit.Range.InclusiveStart, out int startLine, out int startColumn);
				Clamp(edit.Range.ExclusiveEnd, out int endLine, out int endColumn);
				string merged = _Lines[startLine].Substring(0, startColumn) + (edit.Text ?? "").Replace("\r\n", "\n") + _Lines[endLine].Substring(endColumn);
				_Lines.RemoveRange(startLine, endLine - startLine + 1);
				_Lines.InsertRange(startLine, merged.Split('\n'));
			}
			_Document.IsUnsaved = true;
			_Document.Version++;
		}

		class Line : IBufferLine
		{
			readonly string _Text;

			public Line(string text)
			{
				_Text = text;
			}

			public int GetLength() => _Text.Length;
		}
	}
}
