using MeldeTia.Tools;
using ZalmeZa.Commands;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.BuildLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalmeZa.Building
{
    /// <summary>
    /// Aggregates build log with processing/pending messages.
    /// </summary>
    public class AdvancedBuildLog : IBuildLog, IBuildReporter, IObservableBuildOutput, IMessageSource
    {
        /// <summary>
        /// Aggregate object for the overall build summary.
        /// </summary>
        public MessageFilter Summary
        {
            get
            {
                var result = _Summary;
                // The flag is raised only while no line has been appended yet (_IsEmpty starts at
                // 1 and is cleared by the first AppendLine) and something is subscribed to
                // FirstLineAdded.
                result.IsWarning = _IsEmpty != 0 && FirstLineAdded != null;
                return result;
            }
        }
        /// <summary>
        /// A build log line has been added for the first time.
        /// </summary>
        public event EventHandler FirstLineAdded;

        /// <summary>
        /// Observable object to show abbreviated build summary in its <see cref="ObservableBuildStatus.StatusMessage"/> property.
        /// </summary>
        public ObservableBuildStatus ObservableStatus
        {
            get;
        }

        readonly TaskDispatcher _Invoker;
        readonly ILogger2 _Logger;
        /// <summary>
        /// Arbitrary tag object which can be set by client code.
        /// </summary>
        public object Tag;
        IService _UpdateTimer;
        bool _Completed;
        int _HeavyTimerEventCountdown;
        MessageFilter _Summary;
        int _UpdatesSinceTimerTick;

        public AdvancedBuildLog(TaskDispatcher invoker, ObservableBuildStatus observableStatus, 
            BuildLogCategory category, ILogger2 logger, bool isEmpty = false)
        {
            ObservableStatus = observableStatus;
            ProjectFilters = new ProjectScopeSet(invoker);
            _Invoker = invoker;
            _Logger = logger;
            _Summary = new MessageFilter(category, isEmpty, false, false);
            // The timer ticks every 150 units. Most of the update work is deferred to it, so
            // bursts of appended lines do not flood the dispatcher.
            _UpdateTimer = invoker.CreateTimer(150, _UpdateTimer_Tick, true);
        }

        /// <summary>
        /// RaiseUpdatedEvent dispatches directly only for the first two updates after each timer
        /// reset. Any further updates wait for the timer to deliver them.
        /// </summary>
        const int MaxUpdatesSinceTimerTick = 2;

        public override string ToString()
        {
            return base.ToString();
        }

        void _UpdateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The heavier delivery runs only once the countdown reaches zero, which is about
                // every fifth tick. After Complete it is skipped, because Complete performs the
                // last delivery itself.
                if (!_Completed && Interlocked.Decrement(ref _HeavyTimerEventCountdown) <= 0)
                {
                    // The exchange reads and resets the counter in one step, so updates raised
                    // while the delivery runs are counted toward the next tick.
                    if (Interlocked.Exchange(ref _UpdatesSinceTimerTick, 0) != 0)
                        DoDeliverUpdateEvents();
                    _HeavyTimerEventCountdown = 5;
                }
                // The status message is rebuilt on every tick, even on ticks that deliver no
                // events.
                ObservableStatus.RebuildStatusMessage();
            }
            catch (Exception ex)
            {
                // Exceptions are logged here so that a failure does not escape from the timer
                // callback.
                _Logger.ReportError(ex, "failed to process build log events", LineFlags.None);
            }
        }
        /// <summary>
        /// Marks the build log as completed.
        /// </summary>
        public void Complete(CompletionStatus result, IItemsHolder args)
        {
            // This is set first so that updates raised while errors are imported below are
            // dispatched directly instead of waiting for the timer.
            _Completed = true;
            ObservableStatus.OutputStatisticsToLog(this);
            ObservableStatus.Complete(result);
            // External errors are imported only when the failed build produced no parsed error, so
            // a failure is never shown with zero errors.
            if (result == CompletionStatus.Failure && args != null && _MessageCounts.ErrorCount == 0)
            {
                try
                {
                    var errors = args.Items.ToArray();
                    if (!errors.IsNullOrEmpty())
                    {
                        foreach (var e in errors)
                            CreatePendingMessage(null, null)?.Complete(e, 0);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.ReportError(ex, "failed to import external errors", LineFlags.None);
                }
            }
            // The timer is stopped before the final delivery, so no tick can run after the closing
            // update.
            _UpdateTimer.Stop();
            _Invoker.InvokeOrDispatch(DoDeliverUpdateEvents, ViewMode.Compact);
        }

        /// <summary>
        /// <c>true</c> if the build has been compeleted.
        /// </summary>
        public bool Completed
        {
            get
            {
                return _Completed;
            }
        }
        /// <summary>
        /// Notifies the log that an individual message has been completed and populates metadata.
        /// </summary>
        void OnMessageCompleted(BuildMessage message, int linesToRollback)
        {
            // The lock on _CompletedMessages also guards _MessageCounts, keeping the list and the
            // counters consistent.
            lock (_CompletedMessages)
            {
                _CompletedMessages.Add(message);
                _MessageCounts.Tally(message.Record.MessageType);
            }

            if (linesToRollback > 0)
                DetachRecentLinesFromMessage(message, linesToRollback);

            // Lines of this message that are no longer pending move into the permanent list here.
            FlushLinesAndMessages();
        }
        /// <summary>
        /// Notifies the buid log that all projects were skipped due to none of them having been modified since the last build.
        /// </summary>
        public void OnAllProjectsSkipped()
        {
            _Summary.IsNote = true;
        }

        /// <summary>
        /// This walks from the newest line to the oldest and unlinks at most linesToRollback lines
        /// owned by the message. The lines themselves stay in the uncommitted list. Passing
        /// int.MaxValue unlinks every line of the message.
        /// </summary>
        void DetachRecentLinesFromMessage(BuildMessage message, int linesToRollback)
        {
            lock (_LineSync)
            {
                for (var line = _UncommittedLines.Last; line != null; line = line.Previous)
                {
                    if (line.Value.Pending == message)
                    {
                        // The node value is read out, changed and stored back as a whole.
                        var item = line.Value; item.Pending = null; line.Value = item;
                        linesToRollback--;
                        if (linesToRollback <= 0)
                            break;
                    }
                }
            }
        }



        /// <summary>
        /// Adds the build action line. Records won't exist when the user selects a build action in the project tree.
        /// </summary>
        public void AppendLine(MessageSpan line, IProjectScope projectScope, IPendingMessage parentMessage, IBuildScope activeScope, CommandLineAction action = null)
        {
            // The exchange makes FirstLineAdded fire only once, even when lines arrive from
            // several threads.
            if (Interlocked.Exchange(ref _IsEmpty, 0) != 0)
                FirstLineAdded?.Invoke(this, EventArgs.Empty);
            ProjectFilters.RegisterProject(projectScope);

            lock (_LineSync)
            {
                // The sequence number grows each time a different parent message starts.
                // Consecutive lines of the same message share one number.
                if (_LastMessage != parentMessage && parentMessage != null)
                {
                    _LastMessage = parentMessage;
                    _MessageSequenceNumber++;
                }
                // Lines tied to a message or a scope wait in the uncommitted list until both are
                // completed. Other lines become permanent at once.
                if (parentMessage != null || activeScope != null)
                    _UncommittedLines.AddLast(new LineRecord(line, projectScope, parentMessage as BuildMessage, activeScope as BuildScope, action, _MessageSequenceNumber));
                else
                    _PermanentLines.Add(new LineRecord(line, projectScope, parentMessage as BuildMessage, activeScope as BuildScope, action, _MessageSequenceNumber));
            }

            RaiseUpdatedEvent();
        }
        /// <summary>
        /// Creates a new pending message, which can be assigned to subsequently output build log lines.
        /// </summary>
        public IPendingMessage CreatePendingMessage(IBuildScope projectScope, IProjectScope ownerProjectScope)
        {
            var msg = new BuildMessage(projectScope as BuildScope, ownerProjectScope);
            msg.Completed += (BuildMessage sender, BuildMessage.MessageCompletedEventArgs args) =>
            {
                // A canceled message keeps its lines, but they are unlinked from it before the
                // flush, so they are committed without a message.
                if (args.IsCanceled)
                {
                    DetachRecentLinesFromMessage(sender, args.LinesToRollback);
                    FlushLinesAndMessages();
                }
                else
                    OnMessageCompleted(sender, args.LinesToRollback);
            };
            return msg;
        }
        /// <summary>
        /// Creates a build scope object that flushes the pending lines once it is completed.
        /// </summary>
        public IBuildScope CreateBuildScope(CompilerDiagnostic parentProject)
        {
            // Disposing the scope marks it completed, and only then is this flush run, so the
            // lines it held back can commit.
            return new BuildScope(parentProject, activeBuildScope =>
            {
                FlushLinesAndMessages();
            });
        }

        /// <summary>
        /// Available project scope filters.
        /// </summary>
        public ProjectScopeSet ProjectFilters
        {
            get;
        }

        /// <summary>
        /// Allows viewer objects to get notifications about new lines appended or the log.
        /// </summary>
        public event EventHandler Updated;
        /// <summary>
        /// Processes the timed update events.
        /// </summary>
        void DoDeliverUpdateEvents()
        {
            _Invoker.OnUpdate();
            Updated?.Invoke(this, EventArgs.Empty);
            OutlineEventArgs args = null;
            lock (_CompletedMessages)
            {
                // When messages were only added, just the tail is reported. For example, 3 known
                // and 5 completed gives position 3 with two new items. A shrink falls back to a
                // full reset.
                if (AllMessages.Length < _CompletedMessages.Count)
                {
                    int newItemsPosition = AllMessages.Length;
                    var newItems = _CompletedMessages.Slice(AllMessages.Length, _CompletedMessages.Count - AllMessages.Length);
                    args = new OutlineEventArgs.SymbolsChangedArgs(newItemsPosition, newItems);
                    AllMessages = _CompletedMessages.ToArray();
                }
                else if (AllMessages.Length > _CompletedMessages.Count)
                {
                    args = new OutlineEventArgs.ParseStartedArgs();
                    AllMessages = _CompletedMessages.ToArray();
                }
            }
            if (args != null)
                MessagesChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Processes the build messages that had been completed since the previous call and complete this call.
        /// </summary>
        public void FlushLinesAndMessages()
        {
            lock (_LineSync)
            {
                if (_UncommittedLines.Count != 0)
                {
                    LinkedList<LineRecord> lastCompletedLines = new LinkedList<LineRecord>();
                    // The next node is taken before the current one may be removed from the list.
                    for(var node = _UncommittedLines.First; node != null;)
                    {
                        var next = node.Next;
                        // A line commits only when both its message and its scope are completed or
                        // absent. Lines that stay behind keep their relative order.
                        if (node.Value.Pending?.IsCompleted ?? true)
                        {
                            if (node.Value.Scope?.IsCompleted ?? true)
                            {
                                _UncommittedLines.Remove(node);
                                lastCompletedLines.AddLast(node);
                            }
                        }
                        node = next;
                    }
                    // The committed lines are grouped by their message and scope pair. Groups
                    // follow the order of their first line, and each group keeps its line order.
                    _PermanentLines.AddRange(from node in lastCompletedLines
                                             group node by new MessageAndScope { Message = node.Pending, Scope = node.Scope } into grp
                                             from node in grp
                                             select node);
                }
            }
            RaiseUpdatedEvent();
        }
        void RaiseUpdatedEvent()
        {
            // While the build runs, the third and later updates since the last tick are left to
            // the timer. After completion every update is dispatched.
            if (!_Completed && Interlocked.Increment(ref _UpdatesSinceTimerTick) > MaxUpdatesSinceTimerTick)
                return;

            _Invoker.InvokeOrDispatch(DoDeliverUpdateEvents, ViewMode.Compact);
        }
        int _IsEmpty = 1;

        int _MessageSequenceNumber;
        IPendingMessage _LastMessage;
        /// <summary>
        /// Synchronizes the log viewer to the current output.
        /// </summary>
        public GeneratedLogLines SynchronizeToDocument(ref DocumentSyncContext context, IFilterable projectNameFilter = null)
        {
            lock (_LineSync)
            {
                // A different filter object resets the count, so the next snapshot is rebuilt from
                // the first permanent line.
                if (!ReferenceEquals(context.ScopeFilter, projectNameFilter))
                {
                    context.LastPermanentLineCount = 0;
                    context.ScopeFilter = projectNameFilter;
                }
                // Lines before this index are reported as unchanged since the previous call with
                // this context.
                int firstChangedLine = context.LastPermanentLineCount;
                List<LineRecord> log = new List<LineRecord>();
                if (projectNameFilter?.IsEnabled ?? false)
                {
                    if (context.FilteredLines == null || context.LastPermanentLineCount == 0)
                        context.FilteredLines = new List<LineRecord>
                        {
                            Capacity = _PermanentLines.Count
                        };
                    // LastPermanentLineCount counts the source lines scanned, not the lines the
                    // filter accepted.
                    while (context.LastPermanentLineCount < _PermanentLines.Count)
                    {
                        if (projectNameFilter.Accepts(_PermanentLines[context.LastPermanentLineCount].Owner))
                        {
                            context.FilteredLines.Add(_PermanentLines[context.LastPermanentLineCount]);
                            log.Add(_PermanentLines[context.LastPermanentLineCount]);
                        }
                        context.LastPermanentLineCount++;
                    }
                }
                else
                {
                    context.FilteredLines = null;
                    while (context.LastPermanentLineCount < _PermanentLines.Count)
                    {
                        log.Add(_PermanentLines[context.LastPermanentLineCount]);
                        context.LastPermanentLineCount++;
                    }
                }

                // Temporary lines are recomputed on every call because they may still be removed
                // or reattached.
                if (_UncommittedLines.Count == 0)
                    context.TemporaryLines = null;
                else if (projectNameFilter?.IsEnabled ?? false)
                    context.TemporaryLines = _UncommittedLines.ArrayWhere(d => projectNameFilter.Accepts(d.Owner));
                else
                    context.TemporaryLines = _UncommittedLines.ToArray();
                if (context.TemporaryLines != null)
                    log.AddRange(context.TemporaryLines);
                return new GeneratedLogLines(log, firstChangedLine);
            }
        }
        /// <summary>
        /// [Thread-safe] Returns the current output line at the specified index.
        /// </summary>
        public LineRecord GetLineRecord(int lineIndex, DocumentSyncContext context)
        {
            if (lineIndex < 0)
                return default(LineRecord);

            lock (_LineSync)
            {
                // Indexes below the permanent count resolve into the permanent or filtered list.
                // Indexes above it are offset into the temporary lines. For example, a count of 10
                // and index 12 gives TemporaryLines[2].
                int permanentCount = context.FilteredLines?.Count ?? context.LastPermanentLineCount;
                if (lineIndex < permanentCount)
                {
                    var effectiveLines = context.FilteredLines ?? _PermanentLines;
                    if(lineIndex < effectiveLines.Count)
                        return effectiveLines[lineIndex];
                    else
                        return default(LineRecord);
                }
                else
                {
                    var index = lineIndex - permanentCount;
                    if (context.TemporaryLines != null && index < context.TemporaryLines.Length)
                        return context.TemporaryLines[index];
                    else
                        return default(LineRecord);
                }
            }
        }
        /// <summary>
        /// Locates the next build message in the specified direction.
        /// </summary>
        public int LocateNextMessage(NavigationDirection direction, int lineIndex)
        {
            // Up and Left step toward lower indexes. Up and Down stop only on error messages.
            bool backwards = direction == NavigationDirection.Up || direction == NavigationDirection.Left;
            bool errorsOnly = direction == NavigationDirection.Down || direction == NavigationDirection.Up;

            lock (_LineSync)
            {
                // The start is clamped into the permanent range. An empty list ends at the second
                // check and returns -1.
                if (lineIndex < 0)
                    lineIndex = 0;
                if (lineIndex >= _PermanentLines.Count)
                    lineIndex = _PermanentLines.Count - 1;
                if (lineIndex < 0)
                    return -1;
                // The message under the start line is skipped, so navigation always leaves the
                // current message.
                var ogMsg = _PermanentLines[lineIndex].Pending;
                int step = backwards ? -1 : 1;
                for (; lineIndex >= 0 && lineIndex < _PermanentLines.Count; lineIndex += step)
                {
                    var line = _PermanentLines[lineIndex];

                    if (line.Pending != ogMsg && line.Pending != null)
                    {
                        if (errorsOnly && line.Pending.Type != ParsedBuildMessageType.Error)
                            continue;

                        // After a match, the search moves on to the last line of that message in
                        // the travel direction, stopping before either end of the list.
                        while (lineIndex > 0 && lineIndex < _PermanentLines.Count - 1)
                        {
                            if (_PermanentLines[lineIndex + step].Pending != line.Pending)
                                break;
                            lineIndex += step;
                        }
                        return lineIndex;
                    }
                }
            }

            return -1;
        }
        /// <summary>
        /// Locates the specific build message.
        /// </summary>
        public int LocateSpecificMessage(IAttachableMessage message)
        {
            if (message == null)
                return -1;
            lock (_LineSync)
            {
                for (int i = 0; i < _PermanentLines.Count; i++)
                {
                    // Only permanent lines are searched, so a message whose lines are still
                    // uncommitted returns -1.
                    if (_PermanentLines[i].Pending == message)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns aggregated message type counters.
        /// </summary>
        public BuildCounters MessageCounts
        {
            get
            {
                return _MessageCounts;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the log contains at least one error.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _MessageCounts.ErrorCount > 0;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if this log has any messages (errors / warnings / other messages), 
        /// including the ones that were filtered out.
        /// </summary>
        public bool HasAnyMessages
        {
            get
            {
                return
                    _MessageCounts.ErrorCount > 0 ||
                    _MessageCounts.WarningCount > 0 ||
                    _MessageCounts.MessageCount > 0;
            }
        }

        /// <summary>
        /// Raised when <see cref="AllMessages"/> was changed.
        /// </summary>
        public event TypedEventHandler<IMessageSource, OutlineEventArgs> MessagesChanged;
        /// <summary>
        /// Returns all messages that were recorded by the log.
        /// </summary>
        public IMessageRecord[] AllMessages { get; private set; } = new IMessageRecord[0];

        List<BuildMessage> _CompletedMessages = new List<BuildMessage>();

        /// <summary>
        /// The Unix form also sources the environment setup files. The batch form uses "cd /d" so
        /// the drive changes as well. Values and arguments are written without added quoting, and
        /// only the command itself is quoted.
        /// </summary>
        static public void DumpCommandLineToBatchFile(CommandLineAction action, bool isUnix, string fileName)
        {
            if (isUnix)
            {
                using (var sw = File.CreateText(fileName))
                {
                    sw.WriteLine("# " + action.ToString());
                    if (!string.IsNullOrEmpty(action.WorkingDirectory))
                        sw.WriteLine("cd " + action.WorkingDirectory);
                    foreach (var env in action.Environment?.Records ?? new List<ModifiedEnvirionment.Record>())
                        sw.WriteLine("export " + env.VariableName + "=" + env.ValueWithLinuxSyntax);
                    foreach (var file in action.Environment?.EnvironmentSetupFiles ?? new List<string>())
                        sw.WriteLine(". " + file);

                    sw.WriteLine("\"" + action.Command + "\" " + action.Arguments);
                }
            }
            else
            {
                using (var sw = File.CreateText(fileName))
                {
                    sw.WriteLine("REM " + action.ToString());
                    if (!string.IsNullOrEmpty(action.WorkingDirectory))
                        sw.WriteLine("cd /d " + action.WorkingDirectory);
                    foreach (var env in action.Environment?.Records ?? new List<ModifiedEnvirionment.Record>())
                        sw.WriteLine("set " + env.VariableName + "=" + env.Value);
                    sw.WriteLine("\"" + action.Command + "\" " + action.Arguments);
                }
            }
        }

        /// <summary>
        /// Each error or warning line produces its own one-line range. Lines without a message are
        /// skipped.
        /// </summary>
        internal IEnumerable<EnumRange<ScrollBarTagType>> ComputeMessageHighlightBlocks()
        {
            lock (_LineSync)
            {
                List<EnumRange<ScrollBarTagType>> ranges = new List<EnumRange<ScrollBarTagType>>();
                for (int i = 0; i < _PermanentLines.Count; i++)
                {
                    switch (_PermanentLines[i].Pending?.Type)
                    {
                        case ParsedBuildMessageType.Error:
                            ranges.Add(new EnumRange<ScrollBarTagType>(ScrollBarTagType.Error, i, 1));
                            break;
                        case ParsedBuildMessageType.Warning:
                            ranges.Add(new EnumRange<ScrollBarTagType>(ScrollBarTagType.Warning, i, 1));
                            break;
                    }
                }
                return ranges;
            }
        }
        /// <summary>
        /// Provides information about a snapshot of the build log.
        /// </summary>
        [Flag]
        public struct GeneratedLogLines
        {
            /// <summary>
            /// Snapshot content.
            /// </summary>
            public readonly List<LineRecord> Lines;
            /// <summary>
            /// Index of the first changed line.
            /// </summary>
            public readonly int TrimLimit;

            /// <summary>
            /// Creates a new instance of the <see cref="GeneratedLogLines"/> object.
            /// </summary>
            public GeneratedLogLines(List<LineRecord> lines, int trimLimit)
            {
                Lines = lines;
                TrimLimit = trimLimit;
            }
        }
        /// <summary>
        /// Holds the incremental update state.
        /// </summary>
        public struct DocumentSyncContext
        {
            /// <summary>
            /// Number of persistent lines stored in this object. 
            /// Persistent lines can be reused between snapshots.
            /// Temporary lines are the ones that can disappear.
            /// </summary>
            public int LastPermanentLineCount;
            /// <summary>
            /// List of persistent lines if any project filter is selected.
            /// </summary>
            public List<LineRecord> FilteredLines;
            /// <summary>
            /// List of temporary lines, that can disappear.
            /// </summary>
            public LineRecord[] TemporaryLines;
            /// <summary>
            /// Project scope used to create the snapshot.
            /// </summary>
            public IFilterable ScopeFilter;
        }


        /// <summary>
        /// Controller for a pending <see cref="AdvancedBuildLog"/> build message.
        /// </summary>
        class BuildMessage : IPendingMessage, IAttachableMessage, IMessageRecord
        {
            /// <summary>
            /// Event source for the <see cref="Completed"/> event.
            /// </summary>
            public event TypedEventHandler<BuildMessage, MessageCompletedEventArgs> Completed;

            /// <summary>
            /// Build log record for the build message (filled in by the <see cref="Complete(BuildMessage2, int)"/> method).
            /// </summary>
            public BuildMessage2 Record
            {
                get;
                private set;
            }

            public string TranslationUnitHint
            {
                get
                {
                    var scope = this.Scope?.Target.File;
                    if (scope != null)
                    {
                        var _ = Record;
                        if (StringComparer.InvariantCultureIgnoreCase.Compare(PathHelper.GetFileName(scope), Record.Location.Path.FileName) != 0)
                            return "(" + PathHelper.GetFileName(scope) + ")";
                    }
                    
                    return null;
                }
            }
            public override string ToString()
            {
                return Record.ToString();
            }

            public string TargetName
            {
                get
                {
                    return this.Scope?.Target.Detail;
                }
            }


            public BuildScope Scope
            {
                get;
            }
            public IProjectScope ProjectScope
            {
                get;
            }
            public ParsedBuildMessageType Type
            {
                get
                {
                    return Record.MessageType;
                }
            }

            public IAttachableMessage AttachableMessage => this;
            /// <summary>
            /// Creates a new instance of the <see cref="BuildMessage"/> class.
            /// </summary>
            public BuildMessage(BuildScope scope, IProjectScope projectScope)
            {
                Scope = scope;
                ProjectScope = projectScope;
            }
            /// <summary>
            /// <c>true</c> if the message has beeen completed.
            /// </summary>
            public bool IsCompleted
            {
                get;
                private set;
            }
            /// <summary>
            /// Closes the message in an inconclusive manner.
            /// </summary>
            public void Cancel()
            {
                if (IsCompleted)
                    return;
                // The flag is set before the event is raised, so the flush run by the handler
                // already treats this message as completed.
                IsCompleted = true;
                // int.MaxValue makes the rollback unlink every line still tied to this message.
                var args = new MessageCompletedEventArgs(true, int.MaxValue);
                Completed?.Invoke(this, args);
            }
            /// <summary>
            /// Closes the message with its definitive contents.
            /// </summary>
            public void Complete(BuildMessage2 result, int linesToRollback)
            {
                // Record is replaced even if the message was already completed, but Completed is
                // raised at most once.
                Record = result;
                if (IsCompleted)
                    return;
                IsCompleted = true;
                Completed?.Invoke(this, new MessageCompletedEventArgs(false, linesToRollback));
            }
            /// <summary>
            /// Provides information about the message being completed.
            /// </summary>
            public class MessageCompletedEventArgs : EventArgs
            {
                /// <summary>
                /// <c>true</c> if the build was canceled.
                /// </summary>
                public readonly bool IsCanceled;
                /// <summary>
                /// Number of lines that need to be rolled back (i.e. removed from the build log without making it to the permanent log).
                /// </summary>
                public readonly int LinesToRollback;
                /// <summary>
                /// Creates a new instance of the <see cref="MessageCompletedEventArgs"/> class.
                /// </summary>
                public MessageCompletedEventArgs(bool isCanceled, int linesToRollback)
                {
                    IsCanceled = isCanceled;
                    LinesToRollback = linesToRollback;
                }
            }
        }
        readonly object _LineSync = new object();
        List<LineRecord> _PermanentLines = new List<LineRecord>();
        LinkedList<LineRecord> _UncommittedLines = new LinkedList<LineRecord>();
        BuildCounters _MessageCounts;
        struct MessageAndScope
        {
            internal BuildScope Scope;
            internal IAttachableMessage Message;
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                if(obj is MessageAndScope)
                {
                    var ob2 = (MessageAndScope)obj;
                    if (Scope == null && ob2.Scope == null)
                        return false;
                    if (Message == null && ob2.Message == null)
                        return false;
                }
                return base.Equals(obj);
            }
        }
    }
}
