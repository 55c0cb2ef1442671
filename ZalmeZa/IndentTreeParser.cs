/*
 * Builds a tree of nodes from indented text lines, where lines indented deeper than a node's own
 * line become its children. ParseNode reads one node, recursively consumes every following deeper
 * line as a child, and stops at the first line that is not deeper, which the caller then examines.
 * Whitespace-only lines between nodes are skipped. An optional comment character cuts off the rest
 * of a line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class IndentTreeParser
{
    /// <summary>
    /// Line is the zero-based index into the input array, and Children is null rather than empty
    /// for a leaf.
    /// </summary>
    public struct TreeNode
    {
        public string Text;
        public int Line;
        public TreeNode[] Children;
        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Indent is the leading run of spaces and tabs, and text is the rest, trimmed and cut at the
    /// first comment character unless comment is '\0'; "  ab # c" with '#' gives indent "  " and
    /// text "ab".
    /// </summary>
    static void SplitLine(string s, char comment, out string indent, out string text)
    {
        if (s == null)
            s = "";
        int index = 0;
        for (index = 0; index < s.Length; index++)
        {
            if (s[index] != ' ' && s[index]!='\t')
                break;
        }
        indent = s.Substring(0, index);
        text = s.Substring(index).Trim();
        if (comment != '\0')
        {
            var ci = text.IndexOf(comment);
            if (ci != -1)
                text = text.Substring(0, ci).Trim();
        }
    }

    /// <summary>
    /// Always advances at least one line and skips null or whitespace-only lines, returning false
    /// past the end; lines holding only a comment are not skipped and become nodes with empty Text.
    /// </summary>
    static bool MoveToNextNonEmptyLine(string[] lines, ref int index)
    {
        do
            index++;
        while (index < lines.Length && string.IsNullOrEmpty(lines[index]?.Trim()));
        return index < lines.Length;
    }

    /// <summary>
    /// Parses top-level siblings from the first line, including a blank first line, which becomes a
    /// node with empty text; each ParseNode call leaves i at the next line that is not deeper than
    /// the node it parsed.
    /// </summary>
    public static TreeNode[] ParseTree(string[] lines, char comment = '\0')
    {
        var r = new List<TreeNode>();
        if (lines == null)
            lines = new string[0];
        var i = 0;
        while (i < lines.Length)
            r.Add(ParseNode(lines, ref i, comment));
        return r.ToArray();
    }

    static TreeNode ParseNode(string[] lines, ref int index, char comment)
    {
        string indent;
        string text;
        SplitLine(lines[index], comment, out indent, out text);
        // Depth is compared by indent length only, so a tab and a space each count as one.
        var ownIndent = indent;

        var node = new TreeNode() { Text = text, Line = index };
        List<TreeNode> children = null;
        if (MoveToNextNonEmptyLine(lines, ref index))
        {
            do
            {
                SplitLine(lines[index], comment, out indent, out text);
                // Any deeper line becomes a child even if it is shallower than an earlier child;
                // with indents 0, 4 and 2, both later lines are children of the first line.
                if (indent.Length > ownIndent.Length)
                {
                    if (children == null)
                        children = new List<TreeNode>();
                    children.Add(ParseNode(lines, ref index, comment));
                    // The child's ParseNode left index on the first line not deeper than that
                    // child, or past the end; that line is split again and tested against this
                    // node's indent.
                    if (index >= lines.Length)
                        break;
                    SplitLine(lines[index], comment, out indent, out text);
                }
            }
            while (indent.Length > ownIndent.Length);
        }
        node.Children = children?.ToArray();
        return node;
    }
}
