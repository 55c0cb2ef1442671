/*
 * Represents text as a sequence of segments, each carrying integer type and style codes, grouped
 * in a collection that records which enum types give those codes meaning. The static factories
 * split a string around one position and length, or around every match of a substring, giving the
 * matched parts a modifier code and leaving the rest at code 0. The constructors that take blocks
 * drop any block whose text is null or empty, so callers can pass null prefixes and suffixes
 * freely. ToString on either type joins only the text and discards the codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;
using MeldeTia.Tools;

namespace MeldeTia.Text
{
    public struct ColoredTextBlock
    {
        public readonly string Text;
        public readonly int Type;
        public readonly int Style;

        public ColoredTextBlock(string text, int type = 0, int style = 0)
        {
            Text = text;
            Type = type;
            Style = style;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class ColoredTextBlockCollection
    {
        public readonly ColoredTextBlock[] Blocks;
        public readonly Type TypeEnum, StyleEnum;

        public ColoredTextBlockCollection(Type typeEnum, IEnumerable<ColoredTextBlock> blocks)
        {
            TypeEnum = typeEnum;
            // Filtering here means a zero-length gap, such as a null prefix or an empty tail after
            // a match, never becomes a block.
            Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray();
        }

        public ColoredTextBlockCollection(Type typeEnum, params ColoredTextBlock[] blocks)
        {
            TypeEnum = typeEnum;
            Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray();
        }

        public ColoredTextBlockCollection(Type typeEnum, Type styleEnum, params ColoredTextBlock[] blocks)
        {
            TypeEnum = typeEnum;
            StyleEnum = styleEnum;
            Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray();
        }

        public ColoredTextBlockCollection(Type typeEnum, params string[] blocks)
        {
            TypeEnum = typeEnum;
            Blocks = blocks.Where(b => b != null).Select(s => new ColoredTextBlock(s)).ToArray();
        }

        /// <summary>
        /// Zero is also the default for ColoredTextBlock's type and style, so unmarked blocks read
        /// as unhighlighted and unstyled.
        /// </summary>
        public const int NoHighlight = 0;
        public const int NoStyle = 0;

        /// <summary>
        /// Example: text "abcdef", pos 2, len 3 gives "ab", then "cde" with the modifier, then "f".
        /// When pos + len equals text.Length, the trailing Substring is empty and gets dropped. Any
        /// out-of-range request falls back to one plain block of prefix + text + suffix, where
        /// nulls concatenate as empty.
        /// </summary>
        public static ColoredTextBlockCollection HighlightOne(string text, int pos, int len, Type typeEnum, int modifier, string prefix = null, string suffix = null)
        {
            if(text == null || pos < 0 || len <= 0 || pos + len > text.Length)
                return MakeSimple(prefix + text + suffix);

            return new ColoredTextBlockCollection(typeEnum,
                new ColoredTextBlock(prefix),
                new ColoredTextBlock(text.Substring(0, pos)),
                new ColoredTextBlock(text.Substring(pos, len), modifier),
                new ColoredTextBlock(text.Substring(pos + len)),
                new ColoredTextBlock(suffix));
        }


        /// <summary>
        /// Matches never overlap because the search resumes after the whole match. "abcab" with
        /// "ab" gives "ab" marked, "c", then "ab" marked. "aaa" with "aa" gives "aa" marked, then
        /// "a".
        /// </summary>
        public static ColoredTextBlockCollection HighlightAll(string text, string substring, StringComparison comparison, Type typeEnum, int modifier, string prefix = null, string suffix = null)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(substring))
                return MakeSimple(prefix + text + suffix);

            List<ColoredTextBlock> result = new List<ColoredTextBlock>();
            if (!string.IsNullOrEmpty(prefix))
                result.Add(new ColoredTextBlock(prefix));

            int start = 0;
            for (; ;)
            {
                int pos = text.IndexOf(substring, start, comparison);
                if (pos == -1)
                    break;

                // When two matches touch, pos equals start and no empty gap block is added.
                if (pos > start)
                    result.Add(new ColoredTextBlock(text.Substring(start, pos - start)));
              
                result.Add(new ColoredTextBlock(text.Substring(pos, substring.Length), modifier));
                start = pos + substring.Length;
            }

            if(start < text.Length)
                result.Add(new ColoredTextBlock(text.Substring(start)));

            if (!string.IsNullOrEmpty(suffix))
                result.Add(new ColoredTextBlock(suffix));
            return new ColoredTextBlockCollection(typeEnum, result);
        }

        public static ColoredTextBlockCollection HighlightAll<TEnum>(string text, string substring, StringComparison comparison, TEnum modifier, string prefix = null, string suffix = null) where TEnum: Enum
        {
            // The enum value becomes its integer code, and typeof(TEnum) becomes the collection's
            // TypeEnum.
            return HighlightAll(text, substring, comparison, typeof(TEnum), Convert.ToInt32(modifier), prefix, suffix);
        }

        public static ColoredTextBlockCollection MakeSimple(string text)
        {
            // TypeEnum is null here; if text is null or empty, the result has no blocks at all.
            return new ColoredTextBlockCollection(null, new ColoredTextBlock(text));
        }

        public override string ToString()
        {
            return string.Join("", Blocks.EnsureNotNull().ArraySelect(a => a.Text ?? ""));
        }

        /// <summary>
        /// Returns a new collection instead of changing Blocks; the added blocks pass through the
        /// empty-text filter again.
        /// </summary>
        public ColoredTextBlockCollection WithExtraBlocks(params ColoredTextBlock[] blocks)
        {
            return new ColoredTextBlockCollection(TypeEnum, Blocks.Concat(blocks).ToArray());
        }

        public ColoredTextBlockCollection WithPrefixBlocks(params ColoredTextBlock[] blocks)
        {
            return new ColoredTextBlockCollection(TypeEnum, blocks.Concat(Blocks).ToArray());
        }
    }
}
