/*
 * Holds the syntax tree for parsed CMake commands and prints it back as text. A CommandNode has a
 * name and the children of its bracket group, which can be arguments, nested bracket groups or
 * stray close tokens. Each node covers a Start..End token range. Write puts the text into a
 * NodeWriter, which gathers output lines. A FormatStyle controls line breaks and padding, and
 * DetectStyle builds one from an existing multi-line command so that rewritten output keeps its
 * layout. CMakeArgument wraps either a source token or, when synthetic, explicit text with no
 * token behind it.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public abstract class CMakeNode
{
	/// <summary>
	/// For a synthetic argument both tokens are default values.
	/// </summary>
	public readonly TokenizedDocumentFactory.TokenOccurrence Start, End;
	protected readonly CMakeParser Parser;
	bool _isSynthetic;

	public SourceRange Span => new SourceRange(Start.StartPosition, End.EndPosition);

	public bool IsSynthetic { get => _isSynthetic; protected set => _isSynthetic = value; }
	/// <summary>
	/// Container nodes override this so it is true when any descendant is synthetic.
	/// </summary>
	public virtual bool HasSynthetic => IsSynthetic;
	/// <summary>
	/// Null for nodes that carry no value; CMakeArgument returns its Value here.
	/// </summary>
	public virtual string ValueText => null;

	protected CMakeNode(TokenizedDocumentFactory.TokenOccurrence start, TokenizedDocumentFactory.TokenOccurrence end, CMakeParser parser)
	{
		Start = start;
		End = end;
		Parser = parser;
	}

	public abstract void Write(NodeWriter writer);

	static string UnescapeText(string text)
	{
		return JsonReader.Unescape(text);
	}

	/// <summary>
	/// Null or empty text gives a literal pair of quotes. Any space, tab, semicolon, angle bracket,
	/// quote, backslash or parenthesis causes quoting. Backslashes are doubled before quotes are
	/// escaped, so the backslashes added for quotes are not doubled again; for example, a"b becomes
	/// "a\"b".
	/// </summary>
	public static string QuoteIfNeeded(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "\"\"";
		if (text.IndexOfAny(new[] { ' ', '\t', ';', '<', '>', '"', '\\', '(', ')' }) != -1)
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		return text;
	}

	/// <summary>
	/// Text builds up in _builder until NewLine or GetLines moves it into _lines as one finished
	/// line.
	/// </summary>
	public class NodeWriter
	{
		public readonly FormatStyle Style;
		List<string> _lines = new List<string>();

		StringBuilder _builder = new StringBuilder();

		public NodeWriter(FormatStyle style)
		{
			Style = style;
		}

		public void Append(string text)
		{
			_builder.Append(text);
		}

		/// <summary>
		/// A non-null Style.ContinuationIndent always wins, so alternateIndent only applies when
		/// the style has no indent set, as in a default FormatStyle.
		/// </summary>
		public void NewLine(string alternateIndent = "")
		{
			_lines.Add(_builder.ToString());
			_builder.Length = 0;
			_builder.Append(Style.ContinuationIndent ?? alternateIndent);
		}

		public void AppendSpace()
		{
			_builder.Append(" ");
		}

		public void AppendTab()
		{
			_builder.Append("\t");
		}

		/// <summary>
		/// A non-empty pending line is flushed first. Because NewLine seeds the builder with the
		/// indent, a line holding only the indent is also returned.
		/// </summary>
		public string[] GetLines()
		{
			if (_builder.Length > 0)
			{
				_lines.Add(_builder.ToString());
				_builder.Length = 0;
			}

			return _lines.ToArray();
		}
	}

	public class FormatStyle
	{
		public string ContinuationIndent;
		public string NameSeparator;
		public string OpenPadding;
		public string ClosePadding;

		/// <summary>
		/// int.MaxValue means no wrapping. Write treats 0 as unset and falls back, first to
		/// ArgsPerLine and then to unlimited.
		/// </summary>
		public int FirstLineArgLimit = int.MaxValue;
		public int ArgsPerLine = int.MaxValue;

		public FormatStyle()
		{
		}
	}

	public class ParseException : System.Exception
	{
		/// <summary>
		/// Token positions are zero-based, so one is added to report a 1-based line and column.
		/// </summary>
		public ParseException(string message, TokenizedDocumentFactory.TokenOccurrence token) : base($"{message}, line {token.LineNumber + 1}, col {token.StartIndex + 1}")
		{
		}
	}

	public class CommandNode : CMakeNode
	{
		public readonly string Name;
		public readonly List<CMakeNode> Children;

		/// <summary>
		/// The node runs from the name token to the bracket group's closing token. Only the group's
		/// children are kept; the bracket tokens themselves are not.
		/// </summary>
		public CommandNode(TokenizedDocumentFactory.TokenOccurrence nameToken, BracketNode args, CMakeParser parser)
			: base(nameToken, args.End, parser)
		{
			Name = nameToken.Text;
			Children = args.Children.ToList();
		}

		public string ArgumentText => string.Join(" ", Children.Select(a => a.ToString()).ToArray());

		public override string ToString() => Name + "(" + ArgumentText + ")";

		public override void Write(NodeWriter writer)
		{
			writer.Append(Name + writer.Style.NameSeparator + "(" + writer.Style.OpenPadding);
			// Example: with FirstLineArgLimit 2 and ArgsPerLine 3, six unquoted arguments print as
			// "a b", then "c d e", then "f".
			int chunkMax = writer.Style.FirstLineArgLimit;
			if (chunkMax == 0)
				chunkMax = writer.Style.ArgsPerLine;
			if (chunkMax == 0)
				chunkMax = int.MaxValue;

			int argsOnLine = 0;
			// When any quoted argument is present, layout is driven by the quoted arguments alone:
			// each quoted one starts a new line and the chunk limits are ignored.
			bool hasQuotedArgs = Children.FirstOrDefault(e => e is CMakeArgument quotedArg && quotedArg.IsQuoted) != null;
			int forceNewLineUntil = 0;

			for (int i = 0; i < Children.Count; i++)
			{
				var arg = Children[i];

				// Empty unquoted arguments are dropped from output, yet i still advances so
				// forceNewLineUntil indices stay aligned with Children.
				if (arg is CMakeArgument emptyArg && !emptyArg.SourceToken.IsQuoted && String.IsNullOrEmpty(arg.ValueText))
					continue;

				// Arguments inside a forced range each go on their own line, with the indent
				// followed by an extra tab.
				if (i < forceNewLineUntil)
				{
					argsOnLine = 0;
					writer.NewLine("\t");
					writer.AppendTab();
				}
				else if (hasQuotedArgs)
				{
					var quoted = arg as CMakeArgument;
					if (quoted != null && quoted.IsQuoted)
					{
						argsOnLine = 0;
						if (quoted.LineGroupCount > 0)
						{
							// The sum covers this quoted argument and the next LineGroupCount-1
							// children, each counted as its length plus one; a null Value counts
							// as 0. Example: at i=3 with LineGroupCount 2 and values of length 30
							// and 40, max is 72. With LineWidth 60, forceNewLineUntil becomes 6,
							// so indices 4 and 5 each get their own line. LineWidth defaults to 0,
							// in which case any group with content is forced.
							var max = 0;
							for (int c = 0; c < quoted.LineGroupCount && i + c < Children.Count; c++)
							{
								if (Children[i + c] is CMakeArgument extraQ)
									max += extraQ.Value?.Length + 1 ?? 0;
							}
							if (max > Parser.LineWidth)
								forceNewLineUntil = i + quoted.LineGroupCount + 1;
						}
						writer.NewLine("\t");
					}
					else if (argsOnLine > 0)
						writer.AppendSpace();
				}
				else if (argsOnLine >= chunkMax)
				{
					// After the first wrap, the limit switches from the first-line limit to
					// ArgsPerLine.
					writer.NewLine();
					chunkMax = writer.Style.ArgsPerLine;

					if (chunkMax == 0)
						chunkMax = int.MaxValue;
					argsOnLine = 0;
				}
				else if (argsOnLine > 0)
					writer.AppendSpace();

				arg.Write(writer);
				argsOnLine++;
			}

			writer.Append(writer.Style.ClosePadding + ")");
		}

		/// <summary>
		/// A command on one line gets a default style with no wrapping. Otherwise FirstLineArgLimit
		/// counts the children that start on the name's line, and the indent is copied from the
		/// next line. ArgsPerLine is the largest number of non-synthetic arguments on any later
		/// line. Example: "foo(a b", "  c d e", "  f)" gives a limit of 2, an indent of two spaces
		/// and ArgsPerLine 3. On an exception the error is reported and null is returned.
		/// </summary>
		public FormatStyle DetectStyle()
		{
			FormatStyle result;
			try
			{
				if (ReferenceEquals(Start.Line, End.Line))
				{
					result = new FormatStyle();
					return result;
				}

				var argsByLines = Children.Where(a => !a.IsSynthetic).GroupBy(a => a.Start.LineNumber);

				FormatStyle settings = new FormatStyle
				{
					FirstLineArgLimit = Children.Count(IsReconstructionStatement),
					ContinuationIndent = StringHelpers.GetLeadingWhitespace(Start.Line.Document.GetLine(Start.LineNumber + 1)?.Text),
				};

				var otherLines = argsByLines.Where(IsNotSameStatement).ToArray();
				if (otherLines.Length > 0)
					settings.ArgsPerLine = otherLines.Max(e => e.Count());

				return settings;
			}
			catch (Exception ex)
			{
				Parser.Diagnostics?.ReportError(ex, "failed to detect CMake statement style", LineFlags.Low);
				return null;
			}
		}

		public override bool HasSynthetic
		{
			get
			{
				if (IsSynthetic)
					return true;
				foreach (var arg in Children)
				{
					if (arg.HasSynthetic)
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Only CMakeArgument children are converted, so nested bracket groups and close tokens do
		/// not appear in the invocation.
		/// </summary>
		public CommandInvocation ToInvocation()
		{
			return new CommandInvocation(Name, Children.OfType<CMakeArgument>().ArraySelect(arg => arg.ToArgument()));
		}

		bool IsReconstructionStatement(CMakeNode a)
		{
			return a.Start.LineNumber == Start.LineNumber;
		}

		bool IsNotSameStatement(IGrouping<int, CMakeNode> a)
		{
			return a.Key != Start.LineNumber;
		}
	}

	public class CMakeArgument : CMakeNode
	{
		public TokenizedDocumentFactory.TokenOccurrence SourceToken;
		/// <summary>
		/// Once this is set, ToString, Write and Value all return it in place of the token text.
		/// </summary>
		string _textWithVariablesUnresolved;
		/// <summary>
		/// This flag is set from outside and drives the line breaks in CommandNode.Write. It is
		/// separate from SourceToken.IsQuoted, which decides whether empty arguments are dropped
		/// and what ToArgument reports.
		/// </summary>
		public bool IsQuoted;
		public int LineGroupCount;

		/// <summary>
		/// With needsQuoting the stored text may contain added quotes and escapes, and Value
		/// returns that quoted form unchanged.
		/// </summary>
		public void SetText(string text, bool needsQuoting)
		{
			if (needsQuoting)
				_textWithVariablesUnresolved = QuoteIfNeeded(text);
			else
				_textWithVariablesUnresolved = text;
		}

		public CMakeArgument(TokenizedDocumentFactory.TokenOccurrence token, CMakeParser parser)
			: base(token, token, parser)
		{
			SourceToken = token;
		}

		/// <summary>
		/// Synthetic arguments have default Start, End and SourceToken values, so their text must
		/// come from SetText.
		/// </summary>
		public CMakeArgument(string text, bool needsQuoting, CMakeParser parser)
			: base(default(TokenizedDocumentFactory.TokenOccurrence), default(TokenizedDocumentFactory.TokenOccurrence), parser)
		{
			IsSynthetic = true;
			SetText(text, needsQuoting);
		}

		public override string ToString()
		{
			return _textWithVariablesUnresolved ?? Start.Text;
		}

		public override string ValueText => Value;

		public override void Write(NodeWriter writer)
		{
			if (_textWithVariablesUnresolved != null)
			{
				writer.Append(_textWithVariablesUnresolved);
				return;
			}

			writer.Append(Start.Text);
		}

		public CommandInvocation.CommandArgument ToArgument()
		{
			// The quoted flag comes from the token's IsQuoted property.
			return new CommandInvocation.CommandArgument(Value, SourceToken.IsQuoted);
		}

		/// <summary>
		/// Override text comes first. Single- or double-quoted tokens are unescaped. EscapedQuote
		/// tokens lose two characters at each end, and shorter ones fall through. Any other token
		/// has each \" turned into a plain quote.
		/// </summary>
		public string Value
		{
			get
			{
				if (_textWithVariablesUnresolved != null)
					return _textWithVariablesUnresolved;
				if (Start.Kind == ArgumentTokenizer.TokenKind.SingleQuoted || Start.Kind == ArgumentTokenizer.TokenKind.DoubleQuoted)
					return UnescapeText(Start.Text);
				if (Start.Kind == ArgumentTokenizer.TokenKind.EscapedQuote)
				{
					string text = Start.Text;
					if (text != null && text.Length >= 4)
						return text.Substring(2, text.Length - 4);
				}
				if (Start.Text?.Contains("\\\"") ?? false)
					return Start.Text.Replace("\\\"", "\"");
				else
					return Start.Text;
			}
		}
	}

	/// <summary>
	/// ParseElement creates this for a closing bracket. ParseBracketGroup uses it as the group's
	/// end marker, but keeps a '&gt;' as an ordinary child when the group did not open with
	/// "$&lt;".
	/// </summary>
	public class CloseTokenNode : CMakeNode
	{
		public CloseTokenNode(TokenizedDocumentFactory.TokenOccurrence token, CMakeParser parser) : base(token, token, parser)
		{
		}

		public override void Write(NodeWriter writer)
		{
			writer.Append(Start.Text);
		}

		public override string ToString()
		{
			return Start.Text;
		}
	}

	public class BracketNode : CMakeNode
	{
		public readonly CMakeNode[] Children;
		public readonly char OpenChar;

		public BracketNode(TokenizedDocumentFactory.TokenOccurrence startToken, TokenizedDocumentFactory.TokenOccurrence endToken, CMakeNode[] children, CMakeParser parser)
			: base(startToken, endToken, parser)
		{
			// OpenChar takes only the first character, so a "$<" group stores '$'.
			OpenChar = startToken.Text[0];
			Children = children;
		}

		public override bool HasSynthetic
		{
			get
			{
				if (IsSynthetic)
					return true;
				foreach (var arg in Children)
				{
					if (arg.HasSynthetic)
						return true;
				}

				return false;
			}
		}

		public override string ToString()
		{
			return Start.Text + string.Join(" ", Children.Select(e => e.ToString()).ToArray()) + End.Text;
		}

		/// <summary>
		/// Children are joined by single spaces, and no FormatStyle applies.
		/// </summary>
		public override void Write(NodeWriter writer)
		{
			writer.Append(Start.Text);
			bool first = true;
			foreach (var arg in Children)
			{
				if (first)
					first = false;
				else
					writer.AppendSpace();

				arg.Write(writer);
			}

			writer.Append(End.Text);
		}
	}
}
