/*
 * Pairs two arrays of command specs and reports their lengths, treating a null array as empty.
 * CollectIdentifiers tokenizes the text of the leading specs on each side and gathers identifier
 * tokens that do not start with a digit and are not nested inside angle brackets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public struct TokenPair
{
	public readonly ICommandSpec[] LeftTokens;
	public readonly ICommandSpec[] RightTokens;

	public TokenPair(ICommandSpec[] leftTokens, ICommandSpec[] rightTokens)
	{
		LeftTokens = leftTokens;
		RightTokens = rightTokens;
	}

	public int MaxLength
	{
		get { return Math.Max(LeftTokens?.Length ?? 0, RightTokens?.Length ?? 0); }
	}

	public int TotalLength
	{
		get { return (LeftTokens?.Length ?? 0) + (RightTokens?.Length ?? 0); }
	}

	public HashSet<string> CollectIdentifiers(int count)
	{
		CStyleTokenizer tokenizer = new CStyleTokenizer(null, null, false);
		HashSet<string> result = new HashSet<string>();
		// count limits each side separately, so up to twice count specs are read.
		IEnumerable<ICommandSpec> left = (LeftTokens ?? new ICommandSpec[0]).Take(count);
		IEnumerable<ICommandSpec> right = (RightTokens ?? new ICommandSpec[0]).Take(count);
		foreach (ICommandSpec spec in left.Concat(right))
		{
			if (string.IsNullOrEmpty(spec.Text))
				continue;

			CStyleTokenizer.TokenType state = CStyleTokenizer.TokenType.Whitespace;
			CStyleTokenizer.Token[] tokens = tokenizer.Tokenize(spec.Text, ref state, 0);
			// Depth is reset for each spec and follows the '<' and '>' tokens, so "List<Foo> x"
			// yields "List" and "x" but not "Foo".
			int templateDepth = 0;
			foreach (CStyleTokenizer.Token token in tokens)
			{
				string text = token.GetText(spec.Text);
				if (token.Type == CStyleTokenizer.TokenType.Identifier)
				{
					if (!string.IsNullOrEmpty(text) && !char.IsDigit(text[0]) && templateDepth == 0)
						result.Add(text);
				}
				else if (text == "<")
					templateDepth++;
				else if (text == ">")
					templateDepth--;
			}
		}
		return result;
	}
}
