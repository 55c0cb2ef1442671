using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

/// <summary>
/// Session with no symbol lookup or edit handling; only tokenizing comes from the parser.
/// </summary>
class DriverEditorSession : IEditorSession, IDisposable
{
	private SessionContext _Context;
	private OutlineParserBase _Parser;

	public DriverEditorSession(SessionContext context, OutlineParserBase parser)
	{
		_Context = context;
		_Parser = parser;
	}

	public TokenizerBase Tokenizer => _Parser.Tokenizer;

	public ScopeRef Scope => null;

	public IParserHost OwningDriver => _Parser;

	public void Dispose()
	{
	}

	public virtual LookupResult<SymbolDefinition> ResolveSymbol(EditorView view, SourceCoordinates position, string text, EditingParameters parameters)
	{
		// Returns an empty result, so no symbol is ever resolved.
		return default(LookupResult<SymbolDefinition>);
	}

	public virtual void OnCharacterTyped(EditorView view, char ch)
	{
	}

	public virtual void OnPaste(EditorView view, ClipboardData data, PasteContext context)
	{
	}

	public virtual void OnEditApplied(EditorView view, TextEdit edit)
	{
	}
}
