/*
 * Serves as the base for language drivers whose outline parser, token type and language name all
 * come from the Parser that a subclass supplies. Subclasses also supply the display name and the
 * session factory, while scope lookups return null.
 */
using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;

public abstract class LanguageDriverBase : DriverHostBase, IDriverInfo, IScopeProvider, IDisposable
{
	protected abstract OutlineParserBase Parser { get; }

	public abstract string DisplayName { get; }

	public abstract ILanguageService2 CreateSession(SessionContext context, ScopeInfo scope);

	internal LanguageDriverBase(DriverInitArgs args)
		: base(args.Host)
	{
	}

	public ISemanticOutlineParser OutlineParser => Parser;

	public ScopeInfo EditorScope => null;

	public Type TokenType => Parser.Tokenizer.TokenKindType;

	/// <summary>
	/// Comes from the parser's display name, which is separate from this class's abstract
	/// DisplayName.
	/// </summary>
	public string LanguageName => Parser.displayName;

	public virtual ScopeInfo FindScope(SourceCoordinates position, EditingParameters options) => null;
}
