using System;
using MeldeTia.Tools;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

/// <summary>
/// Provides a read-only message source for messages parsed from terminal output.
/// </summary>
public class TerminalBuildLog : IMessageSource
{
    Action<LineRange> _Action;
    public TerminalBuildLog(IReportSummary log, Action<LineRange> action)
    {
        // The messages are wrapped once at construction. This log is never updated afterwards.
        var messages = log.Messages.ArraySelect(msg => new TerminalMessage(msg));
        AllMessages = messages;
        _Action = action;
    }

    /// <summary>
    /// Returns a <see cref="PresentableBuildMessagesSource"/> object corresponding to this log object.
    /// </summary>
    public PresentableBuildMessagesSource CreateMessagesSource()
    {
        return new TerminalMessagesSource(this);
    }
    class TerminalMessagesSource : PresentableBuildMessagesSource
    {
        readonly TerminalBuildLog _Parent;
        public TerminalMessagesSource(TerminalBuildLog parent)
            : base(new SourceLabel("Terminal"), null, ErrorSourceIcon.Terminal)
        {
            _Parent = parent;
        }

        public override IProjectInfo BuildMenu()
        {
            return null;
        }

        public override void Activate(IAttachableMessage target)
        {
            if (target is TerminalMessage msg)
            {
                // Only messages created by this log can be activated. Any other target is ignored.
                _Parent._Action?.Invoke(msg.entry.Range);
            }
        }

        public override IMessageSource GetMessages()
        {
            return _Parent;
        }
    }
    /// <summary>
    /// Always returns <c>null</c>.
    /// </summary>
    public ProjectScopeSet ProjectFilters => null;
    /// <summary>
    /// Raised when <see cref="AllMessages"/> was changed.
    /// </summary>
    public event TypedEventHandler<IMessageSource, OutlineEventArgs> MessagesChanged;

    /// <summary>
    /// All available messages.
    /// </summary>
    public IMessageRecord[] AllMessages { get; }

    /// <summary>
    /// Facade that implements <see cref="IAttachableMessage"/> needed to focus the messages in the log viewer.
    /// </summary>
    class TerminalMessage : IMessageRecord, IAttachableMessage
    {
        public readonly RangedBuildMessage entry;

        /// <summary>
        /// Creates a new instance of the <see cref="TerminalMessage"/> class.
        /// </summary>
        public TerminalMessage(RangedBuildMessage entry)
        {
            this.entry = entry;
        }

        public BuildMessage2 Record => entry.Record;

        public string TargetName => null;

        public string TranslationUnitHint => null;

        public IProjectScope ProjectScope => null;

        public IAttachableMessage AttachableMessage => this;

        /// <summary>
        /// Terminal messages are parsed from finished output, so they are always reported as
        /// completed.
        /// </summary>
        public bool IsCompleted => true;

        public ParsedBuildMessageType Type => entry.Record.MessageType;
    }
}

/// <summary>
/// Inclusive range of line numbers.
/// </summary>
public struct LineRange
{
    public readonly int Start;
    public readonly int End;

    public LineRange(int start, int end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// Returns <c>true</c> if the line lies within the range.
    /// </summary>
    public bool Contains(int line)
    {
        // Both ends are inclusive. For example, 3..5 contains 3, 4 and 5.
        return line >= Start && line <= End;
    }
}

/// <summary>
/// A build message together with the range of output lines it was parsed from.
/// </summary>
public struct RangedBuildMessage
{
    public readonly BuildMessage2 Record;
    public readonly LineRange Range;

    public RangedBuildMessage(BuildMessage2 record, LineRange range)
    {
        Record = record;
        Range = range;
    }

    public override string ToString()
    {
        return Record.ToString();
    }
}
