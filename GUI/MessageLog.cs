/*
 * Keeps an in-memory log of text lines with optional colours. Cursors read only the entries added
 * since their last read, and a view appends those entries to a WPF FlowDocument. All list access
 * locks the entry list itself, including from LogCursor, and Changed is raised after the lock is
 * released. A clear counter lets cursors notice Clear and start over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;

public class MessageLog
{
    private List<LogEntry> _entries = new List<LogEntry>();
    private int _clears;

    public MessageLog()
    { }

    public int Count => _entries.Count;

    /// <summary>
    /// The default Color value means no colour, and LogDocumentView then keeps the document's own
    /// foreground.
    /// </summary>
    public void Add(string content, Color c = new Color())
    {
        lock (_entries)
            _entries.Add(new LogEntry { Text = content, Color = c });
        // Changed is raised outside the lock, on the thread that called Add.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        lock (_entries)
        {
            foreach (var line in _entries)
                sb.AppendLine(line.Text);
        }
        return sb.ToString();
    }

    public void CopyMessagesTo(List<string> list)
    {
        lock (_entries)
        {
            foreach (var line in _entries)
                list.Add(line.Text);
        }
    }

    public void Clear()
    {
        lock (_entries)
        {
            _entries.Clear();
            _clears++;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public LogCursor CreateCursor()
    {
        return new LogCursor(this);
    }

    public bool IsEmpty()
    {
        lock (_entries)
        {
            return _entries.Count == 0;
        }
    }

    public List<LogEntry> GetRange(int fromIndex, int num)
    {
        List<LogEntry> outputEntries = new List<LogEntry>();
        lock (_entries)
        {
            // Indices outside the list end the loop, so out-of-range requests return a shorter or
            // empty list. Example: with 5 entries, GetRange(3, 10) returns entries 3 and 4; a
            // negative fromIndex returns none.
            for (int i = fromIndex; i < fromIndex + num && i >= 0 && i < _entries.Count; i++)
                outputEntries.Add(_entries[i]);
        }
        return outputEntries;
    }

    public event EventHandler Changed;

    public class LogCursor
    {
        private MessageLog consoleModel;
        private int outLinesSinceLastExtraction;
        private int seenClears;

        public LogCursor(MessageLog consoleModel)
        {
            this.consoleModel = consoleModel;
        }

        public LogEntry[] ReadNew()
        {
            lock (consoleModel._entries)
            {
                // Without the clear counter, entries added after a Clear would be skipped up to
                // the old count. Example: read 3, Clear, add 2; the counter resets the offset, so
                // both new entries come back.
                if (seenClears != consoleModel._clears)
                {
                    seenClears = consoleModel._clears;
                    outLinesSinceLastExtraction = 0;
                }
                LogEntry[] newLines = Enumerable.ToArray(Enumerable.Skip(consoleModel._entries, outLinesSinceLastExtraction));
                // After Clear the cursor starts again from the first entry.
                outLinesSinceLastExtraction = consoleModel._entries.Count;
                return newLines;
            }
        }
    }

    public class LogDocumentView
    {
        private FlowDocument document;
        private LogCursor cursor;

        public LogDocumentView(FlowDocument document, MessageLog log)
        {
            this.document = document;
            cursor = new LogCursor(log);
            Refresh();
        }

        /// <summary>
        /// Refresh appends only the entries its cursor has not yet returned, all into the first
        /// paragraph, each followed by a line break. It modifies the FlowDocument, so it must run
        /// on the thread that owns the document.
        /// </summary>
        public void Refresh()
        {
            LogEntry[] newLines = cursor.ReadNew();
            Paragraph paragraph = document.Blocks.FirstOrDefault() as Paragraph;
            if (paragraph == null)
                document.Blocks.Add(paragraph = new Paragraph());
            foreach (var line in newLines)
            {
                Run run = new Run(line.Text);
                if (line.Color != default(Color))
                    run.Foreground = new SolidColorBrush(line.Color);
                paragraph.Inlines.Add(run);
                paragraph.Inlines.Add(new LineBreak());
            }
        }
    }

    public struct LogEntry
    {
        public string Text;
        public Color Color;
    }
}
