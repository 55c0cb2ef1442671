/*
 * Describes a change to one file as a half-open range of lines [Start, Limit) replaced by
 * NewLines, optionally with a tag and a kind for each new line. TaggedLine carries these per-line
 * extras, and the TaggedLine constructor splits them into parallel Tags and LineKinds arrays only
 * when some line has a value. DiffApplier builds these edits and EditSet.ApplyTo consumes them,
 * treating 0..int.MaxValue as a whole-file replacement.
 */
using ZalmeZa.Documents;

namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
    /// <summary>
    /// Converting from a string leaves Tag null and Kind at its default value.
    /// </summary>
    public struct TaggedLine
    {
        public string Text;
        public string Tag;
        public TaggedLineKind Kind;

        public static implicit operator TaggedLine(string text)
        {
            return new TaggedLine()
            {
                Text = text
            };
        }

        public override string ToString()
        {
            return this.Text;
        }
    }

    public struct CoarseTextEdit
    {
        public DocumentPath File;

        public int Start;

        public int Limit;

        public string[] NewLines;

        public string[] Tags;

        public TaggedLineKind[] LineKinds;

        /// <summary>
        /// The number of original lines replaced; a Start equal to Limit means a pure insertion.
        /// </summary>
        public int DeletedA
        {
            get => this.Limit - this.Start;
        }

        public int InsertedB
        {
            // Reading this throws NullReferenceException when NewLines is null.
            get => this.NewLines.Length;
        }

        /// <summary>
        /// Every field is assigned before the range check, as a struct constructor must set all
        /// fields. A limit below start throws.
        /// </summary>
        public CoarseTextEdit(DocumentPath file, int start, int limit, string[] newLines)
        {
            Tags = null;
            LineKinds = null;
            File = file;
            Start = start;
            Limit = limit;
            NewLines = newLines;
            if (limit < start)
                throw new System.Exception($"Invalid line range: {start}..{limit}");
        }

        /// <summary>
        /// Tags stays null unless at least one line has a tag, and LineKinds stays null unless at
        /// least one kind differs from the default, so consumers see null when there is nothing
        /// per-line to carry.
        /// </summary>
        public CoarseTextEdit(DocumentPath file, int start, int limit, TaggedLine[] lines) : this(file, start, limit, lines == null ? null : MeldeTia.Tools.DataExtensions.ArraySelect<TaggedLine, string>(lines, new System.Func<TaggedLine, string>((TaggedLine line) =>
        {
            return line.Text;
        })))
        {
            if (lines != null)
            {
                if (System.Linq.Enumerable.Any<TaggedLine>(lines, new System.Func<TaggedLine, bool>((TaggedLine line) =>
                {
                    return line.Tag != null;
                })))
                    this.Tags = MeldeTia.Tools.DataExtensions.ArraySelect<TaggedLine, string>(lines, new System.Func<TaggedLine, string>((TaggedLine line) =>
                {
                    return line.Tag;
                }));
            }

            if (lines != null)
            {
                if (System.Linq.Enumerable.Any<TaggedLine>(lines, new System.Func<TaggedLine, bool>((TaggedLine line) =>
                {
                    return line.Kind != default(TaggedLineKind);
                })))
                    LineKinds = MeldeTia.Tools.DataExtensions.ArraySelect<TaggedLine, TaggedLineKind>(lines, new System.Func<TaggedLine, TaggedLineKind>((TaggedLine line) =>
                {
                    return line.Kind;
                }));
            }
        }

        public override string ToString()
        {
            if (this.Start == this.Limit)
                return $"Insert {this.NewLines?.Length} lines @{this.Start}";
            return $"{this.Start}..{this.Limit} => {this.NewLines?.Length} lines";
        }

        /// <summary>
        /// Returns the edit unchanged so the check can be chained, and throws when NewLines is
        /// null.
        /// </summary>
        public CoarseTextEdit ThrowIfInvalid()
        {
            if (this.NewLines == null)
                throw new System.Exception("Invalid edit request");
            return this;
        }

        /// <summary>
        /// An int.MaxValue Limit marks the whole file, which EditSet.ApplyTo recognizes when this
        /// is the only edit.
        /// </summary>
        public static CoarseTextEdit ReplaceEntireFile(
          DocumentPath file,
          string[] newLines)
        {
            return new CoarseTextEdit(file, 0, int.MaxValue, newLines);
        }
    }
}
