using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing.Annotations;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.FileFormats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class AnnotatedDocument
{
	/// <summary>
	/// One entry per '\n'-separated piece of the input; a '\r' before the '\n' stays in that line's
	/// text.
	/// </summary>
	public readonly AnnotatedLine[] Lines;

	public bool HasReferences
	{
		get
		{
			if (Lines == null)
				return false;
			// Lines whose Chunks list is null are skipped rather than throwing.
			return Lines.Any(l => l.Chunks != null && l.Chunks.Any(c => c.Reference != null));
		}
	}

	private AnnotatedDocument(AnnotatedLine[] lines)
	{
		Lines = lines;
	}

	/// <summary>
	/// The AnnotatedLine objects of the input documents are added as the same instances, in order,
	/// so padding or editing one document's lines is visible through the combined one.
	/// </summary>
	public static AnnotatedDocument Combine(IEnumerable<AnnotatedDocument> documents, AIToolCallSummary[] toolCalls = null)
	{
		List<AnnotatedLine> lines = new List<AnnotatedLine>();
		foreach (var doc in documents)
			lines.AddRange(doc.Lines);

		// The tool-call block is added only when toolCalls has entries, after one blank line and a
		// header line.
		if (!toolCalls.IsNullOrEmpty())
		{
			lines.Add(new AnnotatedLine(""));
			lines.Add(new AnnotatedLine("Tool calls:"));
			foreach (var call in toolCalls)
			{
				string text;
				// An empty Result leaves out the arrow, e.g. Summary "read file" with Result "ok"
				// gives "* read file => ok", and with no Result gives "* read file".
				if (string.IsNullOrEmpty(call.Result))
					text = "* " + call.Summary;
				else
					text = "* " + call.Summary + " => " + call.Result;
				lines.Add(new AnnotatedLine(text));
			}
		}

		return new AnnotatedDocument(lines.ToArray());
	}

	public static AnnotatedDocument FromText(string text)
	{
		// Each line becomes a single plain chunk, so brackets stay literal and tables are not
		// padded.
		return new AnnotatedDocument(text.Split('\n').Select(l => new AnnotatedLine(l)).ToArray());
	}

	public AnnotatedDocument(string text)
	{
		List<AnnotatedLine> lines = new List<AnnotatedLine>();
		foreach (var line in text.Split('\n'))
			lines.Add(ParseLine(line));

		Lines = lines.ToArray();
		// FormatTables rewrites the Chunks of Lines in place; if it throws, lines keep whatever
		// state they had reached, parsed or partly padded.
		try
		{
			TableFormatter.FormatTables(Lines);
		}
		catch
		{
		}
	}

	public abstract class SourceReference
	{
		public class EventReference : SourceReference
		{
			public readonly int EventId;
			public EventReference(int eventID)
			{
				EventId = eventID;
			}

			public override string ToString()
			{
				return $"Event: {EventId}";
			}
		}

		/// <summary>
		/// Deriving from EventReference means a test for EventReference also matches expression and
		/// element-range references.
		/// </summary>
		public class ExpressionReference : EventReference
		{
			public readonly int ExpressionId;
			public ExpressionReference(int eventID, int expressionID) : base(eventID)
			{
				ExpressionId = expressionID;
			}

			public override string ToString()
			{
				return $"Expression: {ExpressionId} (@{EventId})";
			}
		}

		public class SourceLocationReference : SourceReference
		{
			public readonly string FilePath;
			public readonly int LineNumber;

			public SourceLocationReference(string filePath, int line)
			{
				FilePath = filePath;
				LineNumber = line;
			}

			public override string ToString()
			{
				return $"Source: {FilePath}:{LineNumber}";
			}
		}

		public record struct ElementReference(int RecordedMemoryChunk, int ElementIndex)
		{
			/// <summary>
			/// Fails only when json is null or has no integer recordedMemoryChunk; a missing
			/// elementIndex becomes 0.
			/// </summary>
			public static bool TryParse(JSONObject.Dictionary json, out ElementReference el)
			{
				el = default(ElementReference);
				if (json == null)
					return false;
				var chunk = json.TryGetInt32("recordedMemoryChunk");
				if (!chunk.HasValue)
					return false;
				el = new ElementReference(chunk.Value, json.TryGetInt32("elementIndex") ?? 0);
				return true;
			}
		}

		public class ElementRangeReference : EventReference
		{
			public readonly ElementReference FirstElement;
			public readonly ElementReference SecondElement;
			public ElementRangeReference(int eventID, ElementReference firstElement, ElementReference secondElement)
				: base(eventID)
			{
				FirstElement = firstElement;
				SecondElement = secondElement;
			}
		}
	}

	private static class ReferenceRegexes
	{
		public static readonly Regex CodeLocationPattern = new Regex(@"^code://(?<file>.*?)/(?<line>\d+)$", RegexOptions.Compiled);
		public static readonly Regex EventPattern = new Regex(@"^recording://events/(?<event>\d+)$", RegexOptions.Compiled);
		public static readonly Regex ExpressionPattern = new Regex(@"^recording://events/(?<event>\d+)/expressions/(?<expr>\d+)$", RegexOptions.Compiled);
	}

	public record struct LineChunk(string Text, SourceReference Reference);

	private record struct ReferenceMatch(int FullLength, string Id, string Text);

	private ReferenceMatch TryParsePossibleReference(string content, int offset)
	{
		if (offset >= content.Length || content[offset] != '[')
			return default(ReferenceMatch);

		int nextPar = content.IndexOf("](", offset);
		if (nextPar == -1)
			return default(ReferenceMatch);

		// In "[a] and [b](x)" the scan from offset 0 hits the ']' of "[a]" and fails, so ParseLine
		// retries at the later '['.
		for (int i = offset + 1; i < nextPar; i++)
		{
			if (content[i] == ']')
				return default(ReferenceMatch);
		}

		int endPar = content.IndexOf(')', nextPar + 2);
		if (endPar == -1)
			return default(ReferenceMatch);

		string text = content.Substring(offset + 1, nextPar - (offset + 1));
		string id = content.Substring(nextPar + 2, endPar - (nextPar + 2));
		return new ReferenceMatch(endPar + 1 - offset, id, text);
	}

	/// <summary>
	/// Ids that match no pattern return null, so the link text stays as a plain chunk without its
	/// brackets. A digit run too large for int makes int.Parse throw, and the string constructor
	/// does not catch that.
	/// </summary>
	public static SourceReference ParseReference(string id)
	{
		if (string.IsNullOrEmpty(id))
			return null;

		var m = ReferenceRegexes.CodeLocationPattern.Match(id);
		if (m.Success)
			return new SourceReference.SourceLocationReference(m.Groups["file"].Value, int.Parse(m.Groups["line"].Value));

		m = ReferenceRegexes.ExpressionPattern.Match(id);
		if (m.Success)
			return new SourceReference.ExpressionReference(int.Parse(m.Groups["event"].Value), int.Parse(m.Groups["expr"].Value));

		m = ReferenceRegexes.EventPattern.Match(id);
		if (m.Success)
			return new SourceReference.EventReference(int.Parse(m.Groups["event"].Value));

		if (id.StartsWith("code://"))
			return new SourceReference.SourceLocationReference(id.Substring("code://".Length), 0);

		return null;
	}

	public class AnnotatedLine
	{
		public List<LineChunk> Chunks;
		/// <summary>
		/// This is the text the editor shows: link syntax is gone and table padding is included,
		/// which is why tokenizer offsets are summed from chunk lengths.
		/// </summary>
		public string Text
		{
			get
			{
				return string.Concat(Chunks.ArraySelect(c => c.Text));
			}
		}
		public AnnotatedLine(List<LineChunk> chunks)
		{
			Chunks = chunks ?? new List<LineChunk>();
		}
		public AnnotatedLine(string singleLineWithoutLinks)
		{
			Chunks = new List<LineChunk>(1) { new LineChunk(singleLineWithoutLinks, null) };
		}
		public override string ToString()
		{
			return Text;
		}
	}

	AnnotatedLine ParseLine(string line)
	{
		List<LineChunk> chunks = new List<LineChunk>();

		int offset = 0;
		while (offset < line.Length)
		{
			int nextRef = line.IndexOf("[", offset);
			if (nextRef == -1)
			{
				chunks.Add(new LineChunk(line.Substring(offset), null));
				break;
			}
			else if (nextRef > offset)
				chunks.Add(new LineChunk(line.Substring(offset, nextRef - offset), null));

			var refMatch = TryParsePossibleReference(line, nextRef);
			if (refMatch.FullLength > 0)
			{
				chunks.Add(new LineChunk(refMatch.Text, ParseReference(refMatch.Id)));
				offset = nextRef + refMatch.FullLength;
			}
			else
			{
				// An unmatched '[' becomes its own chunk, and scanning resumes just after it.
				chunks.Add(new LineChunk("[", null));
				offset = nextRef + 1;
			}
		}
		return new AnnotatedLine(chunks);
	}

	private static class TableFormatter
	{
		/// <summary>
		/// A table line's first chunk starts with '|' and its last chunk ends with '|'. A row made
		/// only of '|', '-', ' ' and ':' is a separator. A run of table lines is handed to
		/// PadColumns when the first non-table line arrives.
		/// </summary>
		public static void FormatTables(AnnotatedLine[] lines)
		{
			int firstTableLine = -1;
			int lastTableLine = -1;
			// The extra pass at i == lines.Length counts as a non-table line, so a table ending on
			// the last line is still flushed.
			for (int i = 0; i <= lines.Length; i++)
			{
				bool isTableLine = false;
				bool isTableSeparatorLine = false;
				if (i < lines.Length)
				{
					var pl = lines[i];
					if (pl.Chunks != null && pl.Chunks.Count > 0)
					{
						string firstChunk = pl.Chunks[0].Text ?? "";
						string lastChunk = pl.Chunks[pl.Chunks.Count - 1].Text ?? "";
						isTableLine = firstChunk.StartsWith("|") && lastChunk.EndsWith("|");
						if (isTableLine)
							isTableSeparatorLine = pl.Text.All(c => c == '|' || c == '-' || c == ' ' || c == ':');
					}
				}

				if (isTableLine)
				{
					if (firstTableLine == -1)
						firstTableLine = i;
					if (isTableSeparatorLine)
					{
						// Only the first separator in a run is redrawn; without one, separatorLine
						// is -1 and every row is padded as content.
						if (lastTableLine == -1)
							lastTableLine = i;
					}
				}
				else
				{
					if (firstTableLine != -1)
					{
						int tableRowCountWithSeparator = i - firstTableLine;
						PadColumns(lines, firstTableLine, tableRowCountWithSeparator, lastTableLine);
					}
					firstTableLine = -1;
					lastTableLine = -1;
				}
			}
		}

		private record struct ColumnBoundary(int FirstChunkIndex, int LastChunkIndex);

		/// <summary>
		/// Gives the chunk index range between each pair of plain "|" chunks, e.g.
		/// "|","a","|","b","|" gives (1,1) and (3,3). Adjacent bars give a range with Last below
		/// First, which counts as width 0. Bars must already be separate chunks, as Split makes
		/// them.
		/// </summary>
		private static List<ColumnBoundary> GetBoundaries(AnnotatedLine line)
		{
			var boundaries = new List<ColumnBoundary>();
			int firstChunkIndex = -1;
			for (int i = 0; i < line.Chunks.Count; i++)
			{
				var chunk = line.Chunks[i];
				if (chunk.Reference == null && chunk.Text == "|")
				{
					if (firstChunkIndex != -1)
						boundaries.Add(new ColumnBoundary { FirstChunkIndex = firstChunkIndex, LastChunkIndex = i - 1 });
					firstChunkIndex = i + 1;
				}
			}

			return boundaries;
		}

		/// <summary>
		/// Works in three passes over the run: split plain chunks at bars and count columns,
		/// measure each column's widest cell, then rebuild each row.
		/// </summary>
		public static void PadColumns(AnnotatedLine[] lines, int firstTableLine, int tableRowCountWithSeparator, int separatorLine)
		{
			int columns = 0;
			for (int i = firstTableLine; i < firstTableLine + tableRowCountWithSeparator; i++)
			{
				var line = lines[i];
				List<LineChunk> adjustedChunks = new List<LineChunk>();

				foreach (var chunk in line.Chunks)
				{
					// Link chunks are kept whole, so a '|' inside link text does not start a
					// column.
					if (chunk.Reference != null)
						adjustedChunks.Add(chunk);
					else
						Split(chunk.Text, adjustedChunks);
				}

				line.Chunks = adjustedChunks;

				int li = line.Chunks.Count(c => c.Reference == null && c.Text == "|");
				// Columns are bars minus one, e.g. "|a|b|" has 3 bars and so 2 columns; the widest
				// row decides.
				int delta = li > 1 ? li - 1 : 0;
				if (delta > columns)
					columns = delta;
			}

			// The chunks were already split above even when no row has two bars.
			if (columns == 0)
				return;

			int[] maxColumnWidth = new int[columns];

			for (int line = firstTableLine; line < firstTableLine + tableRowCountWithSeparator; line++)
			{
				var boundaries = GetBoundaries(lines[line]);
				for (int i = 0; i < Math.Min(boundaries.Count, columns); i++)
				{
					int width = 0;
					for (int cell = boundaries[i].FirstChunkIndex; cell <= boundaries[i].LastChunkIndex; cell++)
						width += (lines[line].Chunks[cell].Text ?? "").Length;
					if (width > maxColumnWidth[i])
						maxColumnWidth[i] = width;
				}
			}

			for (int line = firstTableLine; line < firstTableLine + tableRowCountWithSeparator; line++)
			{
				var parsed = lines[line];
				List<LineChunk> newChunks = new List<LineChunk>();
				var boundaries = GetBoundaries(parsed);

				// Widths 3 and 5 give "|---+-----|"; alignment colons in the source row are lost.
				if (line == separatorLine)
				{
					for (int i = 0; i < columns; i++)
					{
						newChunks.Add(new LineChunk(i == 0 ? "|" : "+", null));
						newChunks.Add(new LineChunk(new string('-', maxColumnWidth[i]), null));
					}
					newChunks.Add(new LineChunk("|", null));
				}
				else
				{
					// For each column: copy chunks up to the next bar, copy the bar, copy the
					// cell's chunks, then pad with spaces. A row with fewer bars than columns
					// leaves the missing columns out.
					int chunk = 0;
					for (int i = 0; i < columns; i++)
					{
						while (chunk < parsed.Chunks.Count)
						{
							var current = parsed.Chunks[chunk];
							if (current.Reference != null || current.Text != "|")
							{
								newChunks.Add(current);
								chunk++;
							}
							else
								break;
						}

						if (chunk < parsed.Chunks.Count)
						{
							newChunks.Add(parsed.Chunks[chunk]);  //Vertical separator
							chunk++;

							int actualWidth = 0;

							if (i < boundaries.Count)
							{
								for (int cell = boundaries[i].FirstChunkIndex; cell <= boundaries[i].LastChunkIndex; cell++)
								{
									newChunks.Add(parsed.Chunks[cell]);
									actualWidth += (parsed.Chunks[cell].Text ?? "").Length;
									// Moving chunk past the cell leaves it on the next bar, so the
									// next column's copy loop adds nothing.
									chunk++;
								}
							}

							// With a column maximum of 5, the cell "ab" gets 3 trailing spaces.
							int additionalWidth = maxColumnWidth[i] - actualWidth;
							if (additionalWidth > 0)
								newChunks.Add(new LineChunk(new string(' ', additionalWidth), null));
						}
					}

					// Anything after the last counted bar, such as a closing "|", is copied
					// unchanged.
					while (chunk < parsed.Chunks.Count)
					{
						newChunks.Add(parsed.Chunks[chunk]);
						chunk++;
					}
				}

				parsed.Chunks = newChunks;
			}
		}

		/// <summary>
		/// "a|b" gives "a","|","b", and "|a|" gives "","|","a","|","" because leading and trailing
		/// bars leave empty pieces. Null or empty text is kept as one chunk.
		/// </summary>
		private static void Split(string text, List<LineChunk> chunks)
		{
			if (string.IsNullOrEmpty(text))
			{
				chunks.Add(new LineChunk(text, null));
				return;
			}

			int offset = 0;
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '|')
				{
					chunks.Add(new LineChunk(text.Substring(offset, i - offset), null));
					chunks.Add(new LineChunk("|", null));
					offset = i + 1;
				}
			}
			chunks.Add(new LineChunk(text.Substring(offset), null));
		}
	}

	public class ReferenceLinkSpan : IAnchorOwner, IEditorTag, IDocumentGroup
	{
		public SourceReference Reference { get; }
		public string Text { get; }
		public ITextAnchor StartToken { get; }
		public ITextAnchor EndToken { get; }
		public IPresentable Style { get; }

		public ReferenceLinkSpan(SourceReference reference, string text, SequenceHandlerBase handler, int start, int end, IPresentable style)
		{
			Reference = reference;
			Text = text;
			Style = style;
			// Both anchors are resolved through the handler with this span as their owner.
			StartToken = handler.Resolve(start, SelectionMode.Single, this);
			EndToken = handler.Resolve(end, SelectionMode.Multiple, this);
		}
	}

	private class ReferenceTagStyle : IPresentable
	{
		public readonly AIReportTagType TagType;

		public ReferenceTagStyle(AIReportTagType tagType)
		{
			TagType = tagType;
		}

		public ViewOptions Flags => ViewOptions.None;

		/// <summary>
		/// The tag type is the key the presenter uses for colour mapping.
		/// </summary>
		public object RawValueForColorMapping => TagType;

		public object PresenterCache { get; set; }
	}

	public class AnnotatedLineTokenizer : GenericEditorTextCustomizer, ILanguageService2, ITokenizer
	{
		AnnotatedDocument Annotation;
		readonly IPresentable LinkTokenDefinition = new ReferenceTagStyle(AIReportTagType.GenericLink);

		/// <summary>
		/// args.Capacity is used as the document line index; offsets follow the displayed Text, so
		/// they include table padding.
		/// </summary>
		public void OnLineTokenized(SequenceHandlerBase args)
		{
			var line = Annotation?.Lines?.TryGet(args.Capacity);
			if (line != null)
			{
				int offset = 0;
				foreach (var chunk in line.Chunks ?? new List<LineChunk>())
				{
					if (chunk.Reference != null)
						new ReferenceLinkSpan(chunk.Reference, chunk.Text, args, offset, offset + chunk.Text.Length, LinkTokenDefinition);
					offset += chunk.Text.Length;
				}
			}
		}

		public void SetDocument(AnnotatedDocument ann)
		{
			Annotation = ann;
		}

		public ITokenizer Tokenizer => this;

		public void HandleClickWithModifiers(KeyCommandEventArgs data)
		{
		}

		public DocumentReference CreateTokenizationRequestTemplate()
		{
			return null;
		}

		public SourceRange GetWordExtents(SourceCoordinates point, CustomKind nonNullLine)
		{
			return SourceRange.Invalid;
		}

		public StringOrValue<EditingHandler> HandleSmartIndentation(SourceCoordinates position, string newText, EditingParameters editingParameters)
		{
			return default(StringOrValue<EditingHandler>);
		}

		/// <summary>
		/// Returns null when there is no document, no such line or no chunks. Otherwise it gives
		/// one token per link chunk, e.g. chunks "see " and link "x" give a token from 4 to 5;
		/// plain text gets no token.
		/// </summary>
		public IEnumerable<LexToken> TokenizeLine(DocumentReference template, ref IMatchableNode state)
		{
			var line = Annotation?.Lines?.TryGet(template.Position);
			if (line != null)
			{
				if (line.Chunks.IsNullOrEmpty())
					return null;

				var res = new List<LexToken>();
				int offset = 0;
				foreach (var chunk in line.Chunks)
				{
					if (chunk.Reference != null)
						res.Add(new LexToken(LinkTokenDefinition, offset, offset + chunk.Text.Length, template.Name));
					offset += chunk.Text.Length;
				}

				return res;
			}
			return null;
		}
	}
}
