/*
 * Turns diff-style patches into coarse line-range edits and applies them. ApplyPatches matches
 * patches to files, converts each PatchDocument with ConvertDiffToEdits and passes every edit to
 * the patcher, recording a rejection when conversion or application throws. ConvertDiffToEdits
 * walks the diff once, tracking the current original line and checking '-' and ' ' lines against
 * the file. It groups adjacent changes into a PendingEdit, which is flushed at each context line,
 * at each hunk header and at the end.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;


public class PatchException : Exception
{
	public PatchException(string message) : base(message)
	{
	}
}

public class DiffApplier2
{
	public Snippet[] Files;
	public IEditingParamsProvider Options;

	public DiffApplier2(Snippet[] files, IEditingParamsProvider options)
	{
		Files = files;
		Options = options;
	}

	public void ApplyPatches(int failureMode, Snippet[] patches, ISemanticPatcher manager, out ZalmeZa.Parsing.SemanticOutline.Patcher.RejectedEdit[] rejectedEdits)
	{
		var pairs = PatchFileMatcher.MatchPatchesToFiles(patches, manager, Files);
		var rejected = new List<ZalmeZa.Parsing.SemanticOutline.Patcher.RejectedEdit>();
		// A failure rejects only that document, and later documents are still tried.
		foreach (var pair in pairs)
		{
			try
			{
				foreach (var e in ConvertDiffToEdits(pair))
					manager.Apply(e);
			}
			catch (Exception ex)
			{
				rejected.Add(new ZalmeZa.Parsing.SemanticOutline.Patcher.RejectedEdit(pair.EditId, ex.Message));
			}
		}
		rejectedEdits = rejected.ToArray();
	}

	public static List<CoarseTextEdit> ConvertDiffToEdits(PatchDocument patch)
	{
		List<CoarseTextEdit> result = new List<CoarseTextEdit>();

		var oldLines = patch.Lines;
		var lines = patch.DiffLines;

		// oldLine is a 0-based index into patch.Lines that advances through GetNextLine;
		// oldBlockLine and oldOffset only feed error messages.
		int oldLine = -1, oldBlockLine = -1, oldOffset = 0;
		int oldAdded = 0, oldRemoved = 0;

		PendingEdit current = null;

        int hunkIndex = -1;
        string failureMessage = null;

        // Set when a context or removed line matches the file only after its leading whitespace is
        // changed; it is then applied to later added lines until the next header, so inserted text
        // follows the file's indentation.
        IndentationChange heuristic = default;

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
		{
			string line = lines[lineIndex];

			if (line.StartsWith("@@"))
			{
				//Start of a new hunk
				FlushFinalizedEditPart();
				var close = line.TrimStart('@').TrimStart().TrimEnd();
				var num = ParseAtAtSigns(close);
				if (!num.HasValue)
					throw new PatchException($"Invalid hunk header {line}. Must be @@<original line number>");
				oldLine = (oldBlockLine = num.Value) - 1;
				oldOffset = 0;
				heuristic = default;
				failureMessage = null;
				oldAdded = oldRemoved = 0;
				hunkIndex++;
				continue;
			}

			if (line == "")
				line = " ";

            var settings = new SimpleIndentationSettings(4, false);
			var prefix = line[0];
			var text = line.Substring(1);

			// When there is no header yet, the first change line anchors the hunk by finding where
			// the lines above it occur in the file.
			if (prefix is '+' or '-' && hunkIndex < 0)
            {
                var diffLength = FindHunkStart(lineIndex);
				if(diffLength != -1)
				{
					oldLine = oldBlockLine = diffLength;
					oldOffset = 0;
					hunkIndex = 0;
					failureMessage = null;
				}
			}

			// A mismatched context line does not fail at once: its message is stored and thrown
			// only when a line other than a context or removed line follows in the same hunk.
			switch (prefix)
			{
				case ' ':
                    break;
				case '-': break;
				default:
					if (failureMessage != null)
						throw new PatchException(failureMessage);
					break;
			}

			if(prefix is '-' or '+' or '$' && hunkIndex < 0)
				throw new PatchException("Found a diff line without a hunk header: " + line);

            switch (prefix)
			{
				case '-':
				{
					var oldActualLine = oldLines != null && oldLine >= 0 && oldLine < oldLines.Length ? oldLines[oldLine] : null;
					var actualOriginal = oldActualLine?.TrimEnd();
					var patchOriginal = text.TrimEnd();

					// A removed line must equal the file line, ignoring trailing whitespace, or
					// equal it after re-indenting; otherwise the whole document is rejected.
					if (actualOriginal != patchOriginal)
					{
						var t = new IndentationChange(LineTokenizer.GetLeadingWhitespace(patchOriginal), LineTokenizer.GetLeadingWhitespace(actualOriginal));
						if (t.ChangeLine(patchOriginal, settings) != actualOriginal)
							throw new PatchException($"Mismatching line. Original line #{oldLine+1}: '{oldActualLine}', removed line: '{text}', position: @@{oldBlockLine} + {oldOffset}");
						else
							heuristic = t;
					}

				    // Consecutive removals extend one edit whose EndLine is exclusive.
				    if (current == null)
				        current = new PendingEdit{StartLine = oldLine, EndLine = oldLine + 1};
				    else
                        current.EndLine = oldLine + 1;

					oldLine = patch.GetNextLine(oldLine);
					oldOffset++;
					oldRemoved++;
					break;
				}

				case ' ':
				{
					var oldActualLine = oldLines != null && oldLine >= 0 && oldLine < oldLines.Length ? oldLines[oldLine] : null;
					var actualOriginal = oldActualLine?.TrimEnd();
					var patchOriginal = text.TrimEnd();

					if (actualOriginal != patchOriginal)
					{
						var t = new IndentationChange(LineTokenizer.GetLeadingWhitespace(patchOriginal), LineTokenizer.GetLeadingWhitespace(actualOriginal));
						if (t.ChangeLine(patchOriginal, settings) != actualOriginal)
							failureMessage ??= $"Mismatching unchanged line. Original line #{oldLine+1}: '{oldActualLine}', expected: '{text}', position: @@{oldBlockLine} + {oldOffset}";
						else
							heuristic = t;
					}

					FlushFinalizedEditPart();
					oldLine = patch.GetNextLine(oldLine);
					oldOffset++;
					break;
				}

				case '+':
				case '$':
				{
					// '$' lines become Assertion lines and '+' lines become Plain lines; an
					// insertion with no removal gets the empty range StartLine == EndLine.
					var kind = prefix == '$' ? TaggedLineKind.Assertion : TaggedLineKind.Plain;
					if (current == null)
						current = new PendingEdit{ StartLine = oldLine, EndLine = oldLine };
					var adaptedText = heuristic.IsChange ? heuristic.ChangeLine(text, settings) : text;
					current.Lines.Add(new TaggedLine{Text = adaptedText, Kind = kind});
					oldOffset++;
					oldAdded++;
					break;
				}

				default:
					failureMessage ??= $"Invalid diff line at @@{oldBlockLine} + {oldOffset}: '{line}'";
					break;
			}
		}

		FlushFinalizedEditPart();
		return result;

		// Returns the source line just after the single window of the file that equals the first
		// patchFirstLine diff lines (with the prefix stripped and trailing whitespace ignored), or
		// -1 when there is no such window or more than one.
		int FindHunkStart(int patchFirstLine)
		{
			if (lines == null || patchFirstLine < 0)
				return -1;

			int len = patchFirstLine;
			int match = -1;
			for (int count = patch.LogicalLength, i = 0; i <= count - len; i++)
			{
				bool ok = true;
				for (int j = 0; j < len; j++)
				{
					string p = lines[j].Length > 0 ? lines[j].Substring(1).TrimEnd() : "";
					string o = patch.GetLine(new SourceLineMap.LineIndex(i + j))?.TrimEnd();
					if (o != p)
					{
						ok = false;
						break;
					}
				}
				if (ok)
				{
					if (match != -1)
						return -1; //Ambiguous
					match = i;
				}
			}
			if (match == -1)
				return -1;

			return patch.ToSourceLine(new SourceLineMap.LineIndex(match + patchFirstLine - 1), true) + 1;
		}

		// Emits the pending edit, if any, as a CoarseTextEdit that replaces lines [StartLine,
		// EndLine) of the file with the collected lines.
		void FlushFinalizedEditPart()
		{
			if (current != null)
			{
				result.Add(new CoarseTextEdit(patch.FilePath, current.StartLine, current.EndLine, current.Lines.ToArray()));
				current = null;
			}
		}
	}

    /// <summary>
    /// The sign is dropped, so "-12" and "12" both give 12; a header with more text after the
    /// number gives null.
    /// </summary>
    private static int? ParseAtAtSigns(string close)
    {
		if (int.TryParse(close, out var t))
			return Math.Abs(t);
		if (int.TryParse(close.Trim(), out t))
			return Math.Abs(t);
		return null;
    }

    private class PendingEdit
	{
		public int StartLine;
		public int EndLine;
		public List<TaggedLine> Lines = new List<TaggedLine>();
	}
}
