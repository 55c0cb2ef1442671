/*
 * Provides the outline-side HTML highlighter and the XAML language driver. The HTML highlighter
 * turns lines into positioned tokens with the embedded-block tokenizer. It builds outlines of
 * script or style blocks through CSS or JavaScript highlighters obtained from the connector. The
 * XAML driver uses an XML highlighter whose lexer splits out no embedded blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Parsing.SemanticOutline;

internal class HtmlEmbeddedHighlighter : XmlTokenizer, IEmbeddedHighlighter
{
	private ITokenizer myHighlighter;
	private readonly IConnector myHTMLFactory;
	private IEmbeddedHighlighter myCssParser;
	private IEmbeddedHighlighter myJSParser;
	public HtmlEmbeddedHighlighter(IConnector myHTMLFactory) : base(myHTMLFactory)
	{
		this.myHTMLFactory = myHTMLFactory;
		IsActive = false;
	}

	public ITokenizer Highlighter
	{
		get
		{
			// Created on first use and reused after that.
			return myHighlighter ?? (myHighlighter = new EmbeddedHtmlTokenizer(myHTMLFactory));
		}
	}

	ITokenizer IEmbeddedHighlighter.Tokenizer => Highlighter;

	public IReconstructedSemanticOutline BuildOutline(SourceAnchor extent, ICancellationFlag options)
	{
		return BuildOutline(extent.Anchor, extent.Offset, options, false);
	}

	protected override XmlLineTokenizer CreateLexer(IConnector factory)
	{
		return new EmbeddedHtmlTokenizer(factory);
	}

	public override IEnumerable<XmlTokenizer.Token> TokenizeLines(string[] textByLine, int firstLine)
	{
		// One state runs through all lines in order, so a script or style tag opened on one line
		// makes the next line's text a raw body.
		var state = default(EmbeddedHtmlTokenizer.EmbeddedLineState);
		var tokenizer = new EmbeddedHtmlTokenizer(myHTMLFactory);
		for (int line = 0; line < textByLine.Length; line++)
		{
			var result = tokenizer.ScanSegments(textByLine[line], ref state);
			var coords = new OutlineParserBase.LineInfo(line + firstLine, textByLine[line]);
			foreach (var item in result)
			{
				if (item.Tokens != null)
				{
					foreach (var token in item.Tokens)
						yield return new XmlTokenizer.Token(token, coords, null);
					state.EmbeddedState = null;
				}
				else if (item.End > item.Start)
				{
					// A raw body becomes a single Default token labeled with its language
					// ("script" or "style"), and its contents are left to ParseEmbedded.
					yield return new XmlTokenizer.Token(new XmlLineTokenizer.LexToken(textByLine[line], item.Start, item.End, TokenCategory.Default), coords, item.Language);
				}
			}
		}
	}

	internal override IReconstructedSemanticOutline ParseEmbedded(EmbeddedObjectNode si, string[] lines, int firstLine)
	{
		IEmbeddedHighlighter man = null;
		// Only "style" picks CSS. A failed connect is not cached, so it is retried on the next
		// call, and this call returns null.
		if (si.ObjectValue == "style")
			man = myCssParser ?? (myCssParser = myHTMLFactory?.Connect("css", new LookupRequestWrapper(myHTMLFactory)));
		else
			man = myJSParser ?? (myJSParser = myHTMLFactory?.Connect("javascript", new LookupRequestWrapper(myHTMLFactory)));
		if (man == null)
			return null;
		// The block's lines are rejoined with '\n' and anchored at firstLine.
		return man.BuildOutline(new SourceAnchor(string.Join("\n", lines), firstLine), null);
	}
}

[LanguageIDMapping("xaml", "XAML", "XAML", false)]
[ExtensionProbing(".xaml;.axaml", 1000)]
public class XamlLanguageDriver : LanguageDriverBase
{
	protected override OutlineParserBase Parser => myParser;
	XamlHighlighter myParser = new XamlHighlighter(null);
	public XamlLanguageDriver(DriverInitArgs exports) : base(exports)
	{
	}

	public override ILanguageService2 CreateSession(SessionContext context, ScopeInfo scope)
	{
		return new DriverEditorSession(context, myParser);
	}

	public override string DisplayName => "xaml";

	private static class XamlConstants
	{
		public const string DisplayName = "XAML";
		public const string LanguageKey = "xaml";
		public const string FileExtensions = ".xaml;.axaml";
	}
}

internal class XmlPassthroughTokenizer : XmlLineTokenizer
{
	public override Type TokenKindType => base.TokenKindType;
}

internal class XamlHighlighter : XmlTokenizer
{
	public XamlHighlighter(IConnector factory) : base(factory)
	{
	}

	protected override XmlLineTokenizer CreateLexer(IConnector factory)
	{
		// A plain XML lexer with ScanEmbeddedBlocks left on: CDATA sections are recognized, and no
		// script or style bodies are split out.
		return new XmlPassthroughTokenizer();
	}
}
