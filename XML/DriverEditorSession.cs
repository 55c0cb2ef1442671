/*
 * Implements an editor session whose tokenizer and owning driver both come from the parser given
 * to the constructor. Scope, symbol lookup, word extents, smart indentation and the tokenization
 * request template return null, default or invalid values. The typing, paste, edit, click and
 * dispose handlers do nothing. Nothing else in the class depends on the stored session context.
 */
using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;

class DriverEditorSession : ILanguageService2, IDisposable
{
	private SessionContext _Context;
	private OutlineParserBase _Parser;

	public DriverEditorSession(SessionContext context, OutlineParserBase parser)
	{
		_Context = context;
		_Parser = parser;
	}

	/// <summary>
	/// Read through the parser on each access, so it always reflects the tokenizer the parser
	/// currently exposes.
	/// </summary>
	public ITokenizer Tokenizer => _Parser.Tokenizer;

	public ScopeInfo Scope => null;

	public ISemanticOutlineParser OwningDriver => _Parser;

	public void Dispose()
	{
	}

	public virtual LookupResult<SymbolDefinition> ResolveSymbol(IEditorView view, SourceCoordinates position, string text, EditingParameters parameters)
	{
		return default(LookupResult<SymbolDefinition>);
	}

	public virtual void OnCharacterTyped(IEditorView view, char ch)
	{
	}

	public virtual void OnPaste(IEditorView view, ClipboardData data, PasteContext context)
	{
	}

	public virtual void OnEditApplied(IEditorView view, TextEdit edit)
	{
	}

	public SourceRange GetWordExtents(SourceCoordinates position, CustomKind filter)
	{
		return SourceRange.Invalid;
	}

	public StringOrValue<EditingHandler> HandleSmartIndentation(SourceCoordinates position, string text, EditingParameters parameters)
	{
		return default(StringOrValue<EditingHandler>);
	}

	public DocumentReference CreateTokenizationRequestTemplate()
	{
		return null;
	}

	public void HandleClickWithModifiers(KeyCommandEventArgs args)
	{
	}
}
