/*
 * Holds a fixed set of line-range edits for one text and turns them into a new text plus a line
 * diff against the old one. ApplyIndentation, when called, rewrites tabs or spaces in the
 * replacement lines in place to match the editor setting. ApplyTo then sorts the edits, splices
 * them into the split lines of the original text and records a hunk for each change. Edits are
 * given in positions of the original text, and ApplyTo keeps a running offset to map them into the
 * list it is editing.
 */
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

public class EditSet
{
    private readonly CoarseTextEdit[] edits;

    /// <summary>
    /// The sequence is copied into a private array once. A null argument throws
    /// ArgumentNullException.
    /// </summary>
    public EditSet(System.Collections.Generic.IEnumerable<CoarseTextEdit> edits)
    {
        CoarseTextEdit[] array = edits != null ? System.Linq.Enumerable.ToArray<CoarseTextEdit>(edits) : null;
        if (array == null)
            throw new System.ArgumentNullException(nameof (edits));
        this.edits = array;
    }

    /// <summary>
    /// Changes the NewLines arrays of the stored edits in place. Because arrays are references,
    /// writing through the struct copy in the loop still alters the stored edit. The conversions
    /// list is reused and cleared after each line that produced any conversions.
    /// </summary>
    public void ApplyIndentation(EditingParameters parameters)
    {
        System.Collections.Generic.List<TextEdit> conversions = new System.Collections.Generic.List<TextEdit>();
        foreach (CoarseTextEdit edit in this.edits)
        {
            if (edit.NewLines != null)
            {
                for (int i = 0; i < edit.NewLines.Length; ++i)
                {
                    if (parameters.Indentation.InsertTabs)
                        parameters.ComputeSpacesToTabsConversion(i, edit.NewLines[i], conversions);
                    else
                        parameters.ComputeTabsToSpacesConversion(i, edit.NewLines[i], conversions);
                    if (conversions.Count > 0)
                    {
                        string line = edit.NewLines[i];
                        foreach (TextEdit conversion in conversions)
                            line = line.Substring(0, conversion.Range.InclusiveStart.CharOffset) + conversion.Text + line.Substring(conversion.Range.ExclusiveEnd.CharOffset);
                        edit.NewLines[i] = line;
                        conversions.Clear();
                    }
                }
            }
        }
    }

    public TextDiffer ApplyTo(string text, string fileName)
    {
        CoarseTextEdit[] sortedEdits = System.Linq.Enumerable.ToArray<CoarseTextEdit>(System.Linq.Enumerable.ThenBy<CoarseTextEdit, int>(System.Linq.Enumerable.OrderBy<CoarseTextEdit, int>(this.edits, EditSet.EditDelegates.StartSelector ?? (EditSet.EditDelegates.StartSelector = new System.Func<CoarseTextEdit, int>(EditSet.EditDelegates.Instance.GetStart))), EditSet.EditDelegates.LimitSelector ?? (EditSet.EditDelegates.LimitSelector = new System.Func<CoarseTextEdit, int>(EditSet.EditDelegates.Instance.GetLimit))));
        ReadFlags flags = ReadFlags.Shared;
        // A single edit covering 0..int.MaxValue is the whole-file replacement built by
        // ReplaceEntireFile. It is handled by diffing the two texts directly, because its Limit is
        // not a real line position.
        if (sortedEdits.Length == 1 && sortedEdits[0].Start == 0 && sortedEdits[0].Limit == int.MaxValue)
        {
            return new TextDiffer(text, string.Join("\n", sortedEdits[0].NewLines), flags);
        }
        int lastLimit = -1;
        System.Collections.Generic.List<TextLine2> lines = System.Linq.Enumerable.ToList<TextLine2>(TextLine2.Split(text));
        System.Collections.Generic.List<LineMap.DiffHunk> hunks = new System.Collections.Generic.List<LineMap.DiffHunk>();
        int offset = 0;
        foreach (CoarseTextEdit edit in sortedEdits)
        {
            if (edit.Start < lastLimit)
                throw new System.Exception(string.Format("Found overlapping edits to {0}: lines {1}..{2} after {3}", fileName, edit.Start + 1, edit.Limit, lastLimit + 1));
            lastLimit = edit.Limit;
            TextLine2[] newLines = MeldeTia.Tools.DataExtensions.ArraySelect<string, TextLine2>(edit.NewLines, EditSet.EditDelegates.LineParser ?? (EditSet.EditDelegates.LineParser = new System.Func<string, TextLine2>(EditSet.EditDelegates.Instance.ParseLine)));
            // Pure deletion: a single hunk with only LengthA. The later InsertRange has no lines
            // to add and does nothing.
            if (newLines.Length == 0)
            {
                hunks.Add(new LineMap.DiffHunk()
                {
                    StartA = edit.Start,
                    StartB = edit.Start + offset,
                    LengthA = edit.DeletedA
                });
                lines.RemoveRange(edit.Start + offset, edit.DeletedA);
            }
            else if (edit.Start != edit.Limit)
            {
                // Replacement: the old and new blocks are diffed against each other so that only
                // the lines that really differ become hunks. Those hunks are shifted from
                // block-relative positions to file positions, with A in original lines and B in
                // edited lines.
                string oldText = TextLine2.Join(MeldeTia.Tools.DataExtensions.Slice<TextLine2>(lines, edit.Start + offset, edit.DeletedA));
                string newText = string.Join("\n", edit.NewLines);
                lines.RemoveRange(edit.Start + offset, edit.DeletedA);
                TextDiffer.DiffInput diff = new TextDiffer.DiffInput(oldText, newText);
                // The block diff must see exactly as many lines as the edit claims, or the shifted
                // hunk positions would not line up.
                if (diff.OriginalText.LineCount != edit.DeletedA)
                    throw new System.Exception("Inconsistent line counts");
                if (diff.ModifiedText.LineCount != edit.InsertedB)
                    throw new System.Exception("Inconsistent line counts");
                foreach (LineMap.DiffHunk hunk in diff.Hunks)
                    hunks.Add(new LineMap.DiffHunk()
                    {
                        StartA = edit.Start + hunk.StartA,
                        StartB = edit.Start + offset + hunk.StartB,
                        LengthA = hunk.LengthA,
                        LengthB = hunk.LengthB
                    });
            }
            else
                hunks.Add(new LineMap.DiffHunk()
                {
                    StartA = edit.Start,
                    StartB = edit.Start + offset,
                    LengthB = edit.InsertedB
                });
            lines.InsertRange(edit.Start + offset, newLines);
            offset += edit.InsertedB - edit.DeletedA;
        }
        // Adjacent hunks from neighbouring edits are merged before the result is built.
        return new TextDiffer(TextDiffer.FromText(text), TextDiffer.FromText(TextLine2.Join(lines)), DiffEngine.MergeAdjacentHunks(hunks), flags);
    }

    [System.Serializable]
    private sealed class EditDelegates
    {
        public static System.Func<CoarseTextEdit, int> StartSelector;
        public static System.Func<CoarseTextEdit, int> LimitSelector;
        public static System.Func<string, TextLine2> LineParser;
        public static readonly EditSet.EditDelegates Instance;

        static EditDelegates() => EditSet.EditDelegates.Instance = new EditSet.EditDelegates();

        public EditDelegates()
        {
        }

        internal int GetStart(CoarseTextEdit edit) => edit.Start;

        internal int GetLimit(CoarseTextEdit edit) => edit.Limit;

        internal TextLine2 ParseLine(string line) => TextLine2.Create(line, false);
    }
}
