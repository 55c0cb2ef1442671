/*
 * Defines the base for tokenizers that lex one line at a time, passing lexer state forward through
 * a ref argument.
 */
using System;
using System.Collections.Generic;

public abstract class LineTokenizerBase : ITokenizer
{
	public abstract Type TokenKindType { get; }

	public abstract IEnumerable<LexToken> TokenizeLine(DocumentReference line, ref IMatchableNode state);
}
