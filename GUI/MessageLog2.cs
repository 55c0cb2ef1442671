using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Dialogs;

/// <summary>
/// Stores the logged output messages in an appendable collection and generates events with every logged message.
/// </summary>
public class MessageLog2
{
    /// <summary>
    /// One logged line. Append fills either Color or Brush and leaves the other at its default, so
    /// a reader must check both.
    /// </summary>
    public struct LogEntry
    {
        public string Text;
        public Color Color;
        public SolidColorBrush Brush;
    }

    private List<LogEntry> _LogEntries = new List<LogEntry>();
    private int _Clears;

    public int Count => _LogEntries.Count;

    public void Append(string msg, Color color = default(Color))
    {
        // The list is shared with readers on other threads, so every access locks it. Changed is
        // raised after the lock is released, so handlers may call back into the log without
        // holding it.
        lock (_LogEntries)
            _LogEntries.Add(new LogEntry { Text = msg, Color = color });

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns a string with all log messages concatenated
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        lock (_LogEntries)
        {
            foreach (LogEntry l in _LogEntries)
                sb.AppendLine(l.Text);
        }
        return sb.ToString();
    }

    public void CopyTextsTo(List<string> texts)
    {
        lock (_LogEntries)
        {
            foreach (LogEntry l in _LogEntries)
                texts.Add(l.Text);
        }
    }

    public event EventHandler Changed;

    public void Append(string msg, SolidColorBrush brush)
    {
        lock (_LogEntries)
            _LogEntries.Add(new LogEntry { Text = msg, Brush = brush });

        Changed?.Invoke(this, EventArgs.Empty);

    }

    /// <summary>
    /// Clears all log messages
    /// </summary>
    public void Clear()
    {
        lock (_LogEntries)
        {
            _LogEntries.Clear();
            _Clears++;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public NewEntriesReader CreateReader()
    {
        return new NewEntriesReader(this);
    }

    public bool IsEmpty()
    {
        lock (_LogEntries)
            return _LogEntries.Count == 0;
    }

    /// <summary>
    /// Out-of-range parts are skipped rather than thrown. For example, start = 8 and count = 5 on a
    /// 10-entry log return entries 8 and 9. A negative start returns an empty list, because the
    /// loop stops at the first index.
    /// </summary>
    public List<LogEntry> GetRange(int start, int count)
    {
        List<LogEntry> result = new List<LogEntry>();
        lock (_LogEntries)
        {
            for (int i = start; i < start + count && i >= 0 && i < _LogEntries.Count; i++)
                result.Add(_LogEntries[i]);
        }
        return result;
    }

    /// <summary>
    /// Hands out only the entries added since its previous ReadNew call, so each caller keeps its
    /// own position.
    /// </summary>
    public class NewEntriesReader
    {
        private MessageLog2 _Log;
        private int _FirstUnreadIndex;
        private int _SeenClears;

        public NewEntriesReader(MessageLog2 log)
        {
            _Log = log;
        }

        public LogEntry[] ReadNew()
        {
            lock (_Log._LogEntries)
            {
                // Taking the entries and moving the position under one lock means an entry
                // appended at the same moment is either returned now or on the next call, never
                // lost or returned twice. After Clear the reader starts again from the first entry.
                if (_SeenClears != _Log._Clears)
                {
                    _SeenClears = _Log._Clears;
                    _FirstUnreadIndex = 0;
                }
                var result = _Log._LogEntries.Skip(_FirstUnreadIndex).ToArray();
                _FirstUnreadIndex = _Log._LogEntries.Count;
                return result;
            }
        }
    };


    /// <summary>
    /// Copies the whole log as text through the element's clipboard helper. If the element has
    /// none, nothing happens. If the copy fails, the error is reported against the element instead
    /// of being thrown.
    /// </summary>
    public void ExportTextTo(FrameworkElement control)
    {
        string text = ToString();
        var vm = ClipboardText.FromElement(control);
        if (vm != null)
        {
            try
            {
                vm.Text = text;
            }
            catch (Exception ex)
            {
                AppHost.ReportError(control, ex);
            }
        }
    }
}
