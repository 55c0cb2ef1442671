/*
 * Rebuilds tag nesting from the flat, document-ordered stream of tags and text runs that
 * XmlTokenizer.BuildOutline feeds in. Tags holds entries not yet claimed by a closing tag, and a
 * tag's Depth is its index in that list when added. LastTagOfName points each name at its latest
 * unclosed plain tag, chaining back through Parent to earlier ones of that name. A matching
 * closing tag adopts every later entry as a child and truncates the list, so BuildNodes, called
 * after the last tag, returns what remains as the top level.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class OutlineBuilder
{
    List<OpenTag> Tags = new List<OpenTag>();
    Dictionary<string, OpenTag> LastTagOfName = new Dictionary<string, OpenTag>();

    public OutlineEntry[] BuildNodes() => Tags.ArraySelect(x => x.ToEntry());

    public void AddTag(XmlTokenizer.TagInfo tag)
    {
        var kind = tag.Kind;
        string name = tag.TerminatorToken.Value;
        OpenTag existing;
        if (kind == XmlTokenizer.TagKind.Closing && LastTagOfName.TryGetValue(name, out existing) && existing != null)
        {
            // Every entry after the matched tag becomes its child, closed or not; with Tags [a(0),
            // b(1), c(2)], closing b gives b the children [c] and leaves [a, b].
            int firstChild = existing.Depth + 1;
            existing.Close(tag, Tags.Slice(firstChild, Tags.Count - firstChild).ToArray());
            // A removed child that is still the latest open tag of its name hands that slot back
            // to the earlier same-name tag, or drops it, so no later closing tag can match an
            // entry no longer in the list.
            for (int i = Tags.Count - 1; i >= firstChild; i--)
            {
                string childName = Tags[i].ToString();
                OpenTag open;
                if (childName != null && LastTagOfName.TryGetValue(childName, out open) && open == Tags[i])
                {
                    if (open.Parent != null)
                        LastTagOfName[childName] = open.Parent;
                    else
                        LastTagOfName.Remove(childName);
                }
            }
            Tags.RemoveRange(firstChild, Tags.Count - firstChild);
            // Parent is the earlier open tag of the same name, so in <a><a></a></a> the first
            // closing tag matches the inner one and the second the outer.
            var parent = existing.Parent;
            if (parent != null)
                LastTagOfName[name] = parent;
            else
                LastTagOfName.Remove(name);
            return;
        }
        // Unmatched closing tags and self-closing tags stay as childless entries; only plain tags
        // are recorded for later matching.
        var desc = new OpenTag(tag, Tags.Count);
        Tags.Add(desc);
        if (kind == XmlTokenizer.TagKind.Plain)
        {
            desc.Parent = LastTagOfName.GetOrDefault(name);
            LastTagOfName[name] = desc;
        }
    }

    public void AddElement(XmlTokenizer.Token firstToken, XmlTokenizer.Token lastToken)
    {
        Tags.Add(new OpenTag(firstToken, lastToken, Tags.Count));
    }

    public struct OutlineEntry
    {
        public readonly XmlTokenizer.TagInfo StartTag;
        public readonly XmlTokenizer.TagInfo EndTag;
        public readonly OutlineEntry[] Children;

        public string Name => StartTag.RawText;

        public OutlineEntry(XmlTokenizer.TagInfo startTag, XmlTokenizer.TagInfo endTag, OutlineEntry[] children)
        {
            StartTag = startTag;
            EndTag = endTag;
            Children = children;
        }

        public override string ToString() => StartTag.ToString();
    }

    class OpenTag
    {
        XmlTokenizer.TagInfo StartTag;
        XmlTokenizer.TagInfo EndTag;

        public OpenTag Parent { get; set; }
        public OpenTag[] Children { get; private set; }
        public int Depth { get; }

        public OpenTag(XmlTokenizer.TagInfo tag, int depth)
        {
            StartTag = tag;
            Depth = depth;
        }

        public OpenTag(XmlTokenizer.Token firstToken, XmlTokenizer.Token lastToken, int depth)
        {
            StartTag = new XmlTokenizer.TagInfo(firstToken, lastToken);
            EndTag = new XmlTokenizer.TagInfo(firstToken, lastToken);
        }

        public override string ToString() => StartTag.TerminatorToken.Value;

        public void Close(XmlTokenizer.TagInfo endTag, OpenTag[] children)
        {
            EndTag = endTag;
            Children = children;
        }

        /// <summary>
        /// Children stays null for a tag that was never closed.
        /// </summary>
        public OutlineEntry ToEntry()
        {
            var children = Children?.Select(x => x.ToEntry()).ToArray();
            return new OutlineEntry(StartTag, EndTag, children);
        }
    }
}
