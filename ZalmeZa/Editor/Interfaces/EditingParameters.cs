/*
 * Holds indentation settings and a line-ending choice, and does tab-aware arithmetic on single
 * lines of text. Column math counts one column per non-tab character and, for each tab, adds
 * LineTokenizer.DistanceToNextTabStop at the current column with IndentSize. The indent helpers,
 * the offset mapping and the tab/space conversions all build on that walk, so they agree on where
 * each tab ends. The conversions add TextEdits for one line in an order that ConvertTabsToSpaces
 * relies on when it applies them to a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Editor.Interfaces
{
	public struct EditingParameters
	{
		[Expanded]
		public MeldeTia.Text.SimpleIndentationSettings Indentation;
		public LineEndingMode DefaultLineEnding;

		public static readonly EditingParameters Default = new EditingParameters(4, true);
		public EditingParameters(int indentSize, bool insertTabs)
		{
			Indentation = new MeldeTia.Text.SimpleIndentationSettings(indentSize, insertTabs);
			DefaultLineEnding = LineEndingMode.PlatformDefault;
		}

		public int GetExpandedTabSize(int column) => LineTokenizer.DistanceToNextTabStop(column, Indentation.IndentSize);

		public int CharOffsetToColumn(string line, int offset)
		{
			int column = 0;
			// Offsets past the line end are clamped to its length, and a negative offset gives
			// column 0.
			for (int i = 0; i < Math.Min(line.Length, offset); i++)
			{
				if (line[i] == '\t')
					column += LineTokenizer.DistanceToNextTabStop(column, Indentation.IndentSize);
				else
					column++;
			}

			return column;
		}

		public int ColumnToCharOffset(string line, int column)
		{
			int col = 0;
			for (int i = 0; i < line.Length; i++)
			{
				// Returns the first index whose starting column reaches the target, so a column
				// inside a tab maps to the offset after that tab. In "abcd", column 2 gives offset
				// 2, and columns past the end give line.Length.
				if (col >= column)
					return i;

				if (line[i] == '\t')
					col += LineTokenizer.DistanceToNextTabStop(col, Indentation.IndentSize);
				else
					col++;
			}

			return line.Length;
		}

		public string DoUpdateIndent(string indent, bool isOutdent)
		{
			if (isOutdent)
			{
				// A trailing tab is removed whole, without column math.
				if (indent.EndsWith("\t"))
					return indent.Substring(0, indent.Length - 1);

				// Otherwise the indent snaps back to the previous multiple of IndentSize, or a
				// full step when already aligned. Six spaces with IndentSize 4 reach column 6, and
				// 6 % 4 = 2, so the target is column 4.
				int column = CharOffsetToColumn(indent, indent.Length);
				if ((column % Indentation.IndentSize) != 0)
					column -= column % Indentation.IndentSize;
				else
					column -= Indentation.IndentSize;

				// Only a zero-width indent gives a negative target, and it is returned unchanged.
				if (column >= 0)
					indent = CropIndentToColumn(indent, column);
				return indent;
			}
			else
			{
				if (!Indentation.InsertTabs)
				{
					// With tabs off, this appends as many spaces as a tab would span at the
					// indent's end column.
					var spaces = new string(' ', GetExpandedTabSizeAtOffset(indent, indent.Length));
					return indent + spaces;
				}
				return indent + "\t";
			}
		}

		/// <summary>
		/// Keeps characters while they fit within requestedColumn. A tab that would cross it is
		/// dropped and the gap is padded with spaces, so the result ends exactly there, and a
		/// narrower indent comes back unchanged.
		/// </summary>
		private string CropIndentToColumn(string indent, int requestedColumn)
		{
			int col = 0;
			for (int i = 0; i < indent.Length; i++)
			{
				int expandedSize;
				if (indent[i] == '\t')
					expandedSize = LineTokenizer.DistanceToNextTabStop(col, Indentation.IndentSize);
				else
					expandedSize = 1;

				if ((col + expandedSize) > requestedColumn)
				{
					indent = indent.Substring(0, i);
					if (col < requestedColumn)
						indent += new string(' ', requestedColumn - col);

					return indent;
				}

				col += expandedSize;
			}

			return indent;
		}

		public int GetExpandedTabSizeAtOffset(string line, int offset) => GetExpandedTabSize(CharOffsetToColumn(line, offset));

		public void ComputeTabsToSpacesConversion(int line, string lineText, List<TextEdit> replacements)
		{
			int? groupStart = null;
			// Scans right to left, so edits are listed from the line end backwards and applying
			// them in list order keeps the earlier offsets valid.
			for (int i = lineText.Length - 1; i >= 0; i--)
			{
				if (lineText[i] == '\t')
				{
					if (!groupStart.HasValue)
						groupStart = i;
				}
				else if (groupStart.HasValue)
				{
					// A tab run ends here, spanning i+1 through groupStart. The first tab keeps
					// its width at its real column, and each further tab counts as a full
					// IndentSize.
					int numberOfTabsToConvert = groupStart.Value - i;
					int previousIndentEndInSpaces = GetExpandedTabSizeAtOffset(lineText, i + 1);
					replacements.Add(new TextEdit(SourceRange.MakeSingleLine(line,
						i + 1, i + 1 + numberOfTabsToConvert),
						new string(' ', previousIndentEndInSpaces + (numberOfTabsToConvert - 1) * Indentation.IndentSize),
						LineBreakHandling.MatchStartLine));

					groupStart = null;
				}
			}
			// A run still open has reached index 0, so it covers the first spacesStart characters,
			// starting at column 0.
			if (groupStart.HasValue)
			{
				int spacesStart = groupStart.Value + 1;
				int expandedLength;
				expandedLength = GetExpandedTabSizeAtOffset(lineText, 0);

				replacements.Add(new TextEdit(
					SourceRange.MakeSingleLine(line, 0, spacesStart),
					new string(' ', expandedLength + (spacesStart - 1) * Indentation.IndentSize),
					LineBreakHandling.MatchStartLine));

			}
		}

		public string ConvertTabsToSpaces(string lineText)
		{
			var replacements = new List<TextEdit>();
			ComputeTabsToSpacesConversion(0, lineText, replacements);
			// Each edit's offsets refer to the original text, which holds because the edits arrive
			// right to left.
			foreach (var r in replacements)
				lineText = lineText.Substring(0, r.Range.InclusiveStart.CharOffset) + r.Text + lineText.Substring(r.Range.ExclusiveEnd.CharOffset);
			return lineText;

		}

		public void ComputeSpacesToTabsConversion(int line, string lineText, List<TextEdit> replacements)
		{
			// This guards the division below.
			if (Indentation.IndentSize <= 0)
				return;
			int length = 0;
			while (length < lineText.Length && lineText[length] == ' ')
				length++;

			// Only the largest multiple of IndentSize among the leading spaces becomes tabs. Ten
			// spaces with size 4 turn the first 8 into two tabs and keep 2 spaces, and fewer than
			// one indent adds no edit.
			if (length >= Indentation.IndentSize)
			{
				int tabs = length / Indentation.IndentSize;
				replacements.Add(new TextEdit(SourceRange.MakeSingleLine(line, 0, tabs * Indentation.IndentSize), new string('\t', tabs), LineBreakHandling.MatchStartLine));
			}
		}
	}
}
