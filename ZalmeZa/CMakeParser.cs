/*
 * Parses CMake text by recursive descent over a shared token enumerator. EnumerateFileCommands
 * tokenizes a file and calls ParseCommand repeatedly. A command is an unquoted name followed by a
 * bracket group. ParseBracketGroup calls ParseElement until it reaches a close token, and
 * ParseElement recurses into nested groups. Each method expects Current to be the first unconsumed
 * token and leaves the enumerator past what it consumed. A token with a null Line marks the end of
 * input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public class CMakeParser
{
	public readonly ILogger2 Diagnostics;
	/// <summary>
	/// CommandNode.Write compares quoted argument groups against this width; the default is 0.
	/// </summary>
	public readonly int LineWidth;

	public CMakeParser(ILogger2 diagnostics, int lineWidth = 0)
	{
		Diagnostics = diagnostics;
		LineWidth = lineWidth;
	}

	/// <summary>
	/// This is an iterator, so reading the file, tokenizing and any ParseException happen only as
	/// the caller enumerates.
	/// </summary>
	public IEnumerable<CMakeNode.CommandNode> EnumerateFileCommands(string fileName, string[] lines = null)
	{
		if (lines == null)
			lines = File.ReadAllLines(fileName);

		var document = TokenizedDocumentFactory.CreateDocument(fileName, lines, 0);
		using (var tokens = document.EnumerateTokens(0, true).GetEnumerator())
		{
			// This first MoveNext primes Current, which ParseCommand expects.
			if (!tokens.MoveNext())
				yield break;

			while (true)
			{
				var command = ParseCommand(tokens);
				if (command == null)
					yield break;
				yield return command;
			}
		}
	}

	public CommandInvocation[] ReadInvocations(string fileName, string[] lines = null)
	{
		return EnumerateFileCommands(fileName, lines).ArraySelect(cmd => cmd.ToInvocation());
	}

	public CMakeNode.CommandNode ParseCommandAt(TokenizedDocumentFactory.TokenizedDocument document, int line)
	{
		using (var tokens = document.EnumerateTokens(line, true).GetEnumerator())
		{
			if (!tokens.MoveNext())
				throw new Exception($"No tokens at {document.Source}, line {line + 1}");
			return ParseCommand(tokens);
		}
	}

	public CMakeNode.CommandNode ParseCommand(IEnumerator<TokenizedDocumentFactory.TokenOccurrence> tokens)
	{
		if (tokens.Current.Line == null)
			return null;

		if (tokens.Current.Kind != ArgumentTokenizer.TokenKind.Unquoted)
			throw new CMakeNode.ParseException("Unexpected " + tokens.Current.Text, tokens.Current);

		var nameToken = tokens.Current;
		// The name must be followed by a bracket group, which ParseBracketGroup checks.
		if (!tokens.MoveNext())
			throw new CMakeNode.ParseException("Unexpected end of file after token", nameToken);

		var args = ParseBracketGroup(tokens);
		return new CMakeNode.CommandNode(nameToken, args, this);
	}

	public CMakeNode ParseElement(IEnumerator<TokenizedDocumentFactory.TokenOccurrence> tokens)
	{
		if (tokens.Current.Line == null)
			return null;

		if (tokens.Current.Kind == ArgumentTokenizer.TokenKind.Bracket)
		{
			// A close bracket is consumed and returned as a marker for the enclosing group. Any
			// other bracket token starts a nested group.
			char firstChar = tokens.Current.Text.FirstOrDefault();
			if (firstChar == ')' || firstChar == ']' || firstChar == '>')
			{
				var closeToken = tokens.Current;
				tokens.MoveNext();
				return new CMakeNode.CloseTokenNode(closeToken, this);
			}

			return ParseBracketGroup(tokens);
		}

		var token = tokens.Current;
		tokens.MoveNext();
		return new CMakeNode.CMakeArgument(token, this);
	}

	public CMakeNode.BracketNode ParseBracketGroup(IEnumerator<TokenizedDocumentFactory.TokenOccurrence> tokens)
	{
		if (tokens.Current.Kind != ArgumentTokenizer.TokenKind.Bracket)
			throw new CMakeNode.ParseException("Unexpected " + tokens.Current.Text, tokens.Current);

		string openText = tokens.Current.Text;
		char closeChar;
		if (openText == "(")
			closeChar = ')';
		else if (openText == "[")
			closeChar = ']';
		else if (openText == "$<")
			closeChar = '>';
		else
			throw new CMakeNode.ParseException("Unexpected " + tokens.Current.Text, tokens.Current);

		var openToken = tokens.Current;
		if (!tokens.MoveNext())
			throw new CMakeNode.ParseException("Unexpected end of file after token", openToken);

		var children = new List<CMakeNode>();
		CMakeNode.CloseTokenNode closeNode = null;
		while (true)
		{
			var element = ParseElement(tokens);
			if (element == null)
				break;

			// A '>' ends the group only when the group opened with "$<"; inside "(" or "[" it
			// stays as a child. Other close tokens always end the group and are then checked
			// against closeChar. Example: "$<X)" stops at ')' and fails the check below.
			if (element is CMakeNode.CloseTokenNode close && (close.End.Text != ">" || closeChar == '>'))
			{
				closeNode = close;
				break;
			}

			children.Add(element);
		}

		// Input ran out before any close token was found.
		if (closeNode == null)
			throw new CMakeNode.ParseException("Could not find a closing bracket corresponding to '" + openText + "'", openToken);

		if (closeNode.End.Text.FirstOrDefault() != closeChar)
			throw new CMakeNode.ParseException($"Unexpected '{closeNode.End.Text}' (expected '{closeChar}')", closeNode.End);

		return new CMakeNode.BracketNode(openToken, closeNode.End, children.ToArray(), this);
	}
}
