/*
 * Tracks one build, rebuild, clean or configure operation across projects and exposes a status
 * message that raises property-change notifications. OnProjectBuildStarting creates or reuses a
 * per-project monitor. Each monitor adds itself to or removes itself from a shared set of projects
 * in progress and then calls UpdateStatus. Until Complete is called, the summary describes the
 * projects in progress. After Complete it counts failed, skipped and successful projects and
 * selects which registered post-build links apply. OutputStatisticsToLog writes a per-project
 * table and totals to a build reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using Dravidor;
using MeldeTia.Tools;

namespace ZalmeZa.Building
{
    public class ObservableBuildStatus : NotifyPropertyChangedImpl
    {
        public readonly SimpleBuildOperationType OperationType;
        public bool IsImplicit { get; }
        readonly string _ProductName;
        /// <summary>
        /// Set at construction; every elapsed time in messages and summaries is measured from here.
        /// </summary>
        public readonly DateTime StartTime = DateTime.Now;
        /// <summary>
        /// Keyed by the project name with its extension trimmed, so names differing only in
        /// extension share one monitor. Access is guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<string, ProjectBuildMonitor> _MonitorsByShortName = new Dictionary<string,ProjectBuildMonitor>();
        private AdvancedBuildStatus _Status;
        private bool _Completed;

        /// <summary>
        /// Holds projects that have started and not yet finished; its count drives the in-progress
        /// summary. Both this class and the monitors lock on the set itself.
        /// </summary>
        private HashSet<ProjectBuildMonitor> _CurrentlyBuiltProjects = new HashSet<ProjectBuildMonitor>();

        static string FormatOperationName(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Build:
                    return "Build";
                case SimpleBuildOperationType.Rebuild:
                    return "Rebuild";
                case SimpleBuildOperationType.Clean:
                    return "Clean";
                case SimpleBuildOperationType.Configure:
                    return "Configuration";
                default:
                    return "Build";
            }
        }
        static string FormatOngoingOperation(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Build:
                    return "Building";
                case SimpleBuildOperationType.Rebuild:
                    return "Rebuilding";
                case SimpleBuildOperationType.Clean:
                    return "Cleaning";
                case SimpleBuildOperationType.Configure:
                    return "Configuring";
                default:
                    return "Building";
            }
        }
        /// <summary>
        /// Hours appear only after a whole hour has passed: 1h 5m 3s gives 01:05:03, while 75
        /// seconds gives 01:15 (TotalMinutes 1.25 truncated to 1, Seconds 15).
        /// </summary>
        static string FormatTimeSpan(TimeSpan span)
        {
            if((int)span.TotalHours > 0)
                return string.Format("{0:d2}:{1:d2}:{2:d2}", (int)span.TotalHours, span.Minutes, span.Seconds);
            else
                return string.Format("{0:d2}:{1:d2}", (int)span.TotalMinutes, span.Seconds);
        }
        /// <summary>
        /// Past-tense verbs for completed summaries and per-project lines; unknown types fall back
        /// to the Build wording.
        /// </summary>
        static string FormatOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuilt";
                case SimpleBuildOperationType.Clean:
                    return "cleant";
                case SimpleBuildOperationType.Configure:
                    return "configured";
                default:
                    return "built";
            }
        }
        static string FormatSkippedOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuilding";
                case SimpleBuildOperationType.Clean:
                    return "cleaning";
                case SimpleBuildOperationType.Configure:
                    return "configuring";
                default:
                    return "building";
            }
        }
        static string FormatNegativeOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuild";
                case SimpleBuildOperationType.Clean:
                    return "clean";
                case SimpleBuildOperationType.Configure:
                    return "configure";
                default:
                    return "build";
            }
        }

        /// <summary>
        /// _Status defaults to Building, the first enum member, so the first message is the
        /// preparing line with the elapsed time appended.
        /// </summary>
        public ObservableBuildStatus(SimpleBuildOperationType op, bool isImplicit, string productName)
        {
            OperationType = op;
            IsImplicit = isImplicit;
            _ProductName = productName;
            RebuildStatusMessage();
        }

        public IBuildListener OnProjectBuildStarting(SimpleBuildOperationType op, string projectName)
        {
            // A null name gets no listener, so that project's events are not tracked or counted.
            if (projectName == null)
                return null;
            lock (_MonitorsByShortName)
            {
                // The dictionary key is the trimmed name, but the monitor keeps the full name. A
                // later start with the same key reuses the monitor, which then adds the new run to
                // its build time.
                var mon = _MonitorsByShortName.GetOrInsert(PathHelper.TrimExtension(projectName), (d) => new ProjectBuildMonitor(this, projectName));
                mon.OnBuildStarting(op);
                return mon;
            }
        }


        /// <summary>
        /// Shown until the first UpdateStatus replaces it.
        /// </summary>
        string _SummaryLine = "Preparing for build...";

        /// <summary>
        /// Specifies that the build has completed and finalizes all counters
        /// </summary>
        public void Complete(CompletionStatus result)
        {
            // Must be set before UpdateStatus below, which otherwise keeps reporting the
            // in-progress line.
            _Completed = true;
            // Both the Success and Warning results count as success when choosing which
            // post-build links to show.
            bool succeeded = result == CompletionStatus.Success || result == CompletionStatus.Warning;
            lock (_RegisteredPostBuildLinks)
            {
                // Filtering runs under the same lock that AddPostBuildLink uses. Links flagged
                // Modified are also copied to ActiveLogPostBuildLinks.
                ActivePostBuildLinks = _RegisteredPostBuildLinks.Where(d => d.ShouldRun(succeeded)).ToArray();
                ActiveLogPostBuildLinks = ActivePostBuildLinks.ArrayWhere(h => (h.Flags & ChangeKind.Modified) != 0);

            }
            // The setters are private and raise nothing, so Complete announces both arrays here.
            OnPropertyChanged("ActivePostBuildLinks");
            OnPropertyChanged("ActiveLogPostBuildLinks");
            UpdateStatus();
        }

        /// <summary>
        /// Null until Complete runs.
        /// </summary>
        public PostBuildLink[] ActivePostBuildLinks { get; private set; }
        public PostBuildLink[] ActiveLogPostBuildLinks { get; private set; }

        List<PostBuildLink> _RegisteredPostBuildLinks = new List<PostBuildLink>();
        public void AddPostBuildLink(PostBuildLink link)
        {
            lock (_RegisteredPostBuildLinks)
            {
                // Only the first link with a given Id is kept; later links with that Id are
                // dropped even if their text, action or flags differ.
                if (_RegisteredPostBuildLinks.Any(d => d.Id == link.Id)) //Avoid duplicates to allow multiple project items to register same link
                    return;
                _RegisteredPostBuildLinks.Add(link);
            }
        }

        /// <summary>
        /// True from construction, because Building is the default state, and until Complete sets
        /// Succeeded or Failed.
        /// </summary>
        public bool IsInProgress { get { return _Status == AdvancedBuildStatus.Building; } }
        public event EventHandler IsInprogressChanged;

        public AdvancedBuildStatus State
        {
            get { return _Status; }
            private set
            {
                // An unchanged value raises nothing. A real change raises the State notification
                // and IsInprogressChanged.
                if (_Status == value)
                    return;
                _Status = value;
                OnPropertyChanged("State");
                if (IsInprogressChanged != null)
                    IsInprogressChanged(this, EventArgs.Empty);
            }
        }

        void SetSummaryLine(string line)
        {
            _SummaryLine = line;
            RebuildStatusMessage();
        }

        StatusMessage _StatusMessage;
        public StatusMessage StatusMessage
        {
            get { return _StatusMessage; }
            private set
            {
                // Messages with equal text and type count as unchanged, so replacing a message
                // with an identical one raises no notification.
                if (value?.Text == _StatusMessage?.Text && value?.MessageType == _StatusMessage?.MessageType)
                    return;
                _StatusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        /// <summary>
        /// While building, the summary gets the elapsed time and is created with -1 as its second
        /// argument. Afterwards Succeeded shows a checkmark and any other state shows an error.
        /// Because the method is public, calling it again refreshes the elapsed time.
        /// </summary>
        public void RebuildStatusMessage()
        {
            if (State == AdvancedBuildStatus.Building)
            {
                string timePart = " (" + FormatTimeSpan(DateTime.Now - StartTime) + ")";
                StatusMessage = new StatusMessage(_SummaryLine + timePart, -1);
            }
            else if (State == AdvancedBuildStatus.Succeeded)
                StatusMessage = new StatusMessage(StatusReportType.Checkmark, _SummaryLine, null);
            else
                StatusMessage = new StatusMessage(StatusReportType.Error, _SummaryLine, null);
        }

        private void UpdateStatus()
        {
            // Before Complete, the line names the project when exactly one is in progress.
            // Otherwise it uses a pluralized count, including zero, prefixed with the ongoing
            // verb, such as "Building".
            if (!_Completed)
            {
                State = AdvancedBuildStatus.Building;
                string line;
                lock (_CurrentlyBuiltProjects)
                {
                    int count = _CurrentlyBuiltProjects.Count;

                    if (count == 1)
                        line = _CurrentlyBuiltProjects.First().ShortName;
                    else
                        line = StringHelpers.PluralizeCount(count, "project", StringHelpers.CountFormatOptions.None);
                }
                SetSummaryLine(FormatOngoingOperation(OperationType) + " " + line + "...");
                return;
            }

            // Only monitors with a result are counted, and a success without received lines counts
            // as a skip. lastFailedProject takes the name of every counted monitor, whatever its
            // result, and is read only when exactly one was counted.
            int successCount = 0, failCount = 0, skipCount = 0;
            string lastFailedProject = null;
            lock (_MonitorsByShortName)
            {
                foreach (var mon in _MonitorsByShortName.Values)
                    if (mon.Succeeded != null)
                    {
                        if (!mon.Succeeded.Value)
                        {
                            failCount++;
                        }
                        else if (!mon.LinesReceived)
                        {
                            skipCount++;
                        }
                        else
                            successCount++;
                        lastFailedProject = mon.ShortName;
                    }
            }

            string time = FormatTimeSpan(DateTime.Now - StartTime) ?? "";

            // Any failure makes the overall state Failed. Otherwise it is Succeeded, even when no
            // project was counted.
            State = failCount > 0 ? AdvancedBuildStatus.Failed : AdvancedBuildStatus.Succeeded;
            // With no projects counted and a Clean operation, the line is "No projects cleant."
            if (successCount + failCount + skipCount == 0)
                SetSummaryLine("No projects " + FormatOperationVerb(OperationType) + ".");
            else if (successCount + failCount + skipCount == 1)
            {
                // With a single counted project the line names it. A successful rebuild taking 12
                // seconds gives "Successfully rebuilt App in 00:12."
                if (successCount > 0)
                    SetSummaryLine("Successfully " + FormatOperationVerb(OperationType) + " " + lastFailedProject + " in " + time + ".");
                else if (skipCount > 0)
                    SetSummaryLine("Skipped " + FormatSkippedOperationVerb(OperationType) + " " + lastFailedProject + " in " + time + ".");
                else
                    SetSummaryLine("Failed to " + FormatNegativeOperationVerb(OperationType) + " " + lastFailedProject + " in " + time + ".");
            }
            else
            {
                // The line gives the success count, then the failure count followed by "failed".
                // The skip count is appended only when it is nonzero, and the time comes last.
                string projects = "projects";
                string skipped = "";
                if(skipCount>0)
                    skipped = ", " + StringHelpers.PluralizeCount(skipCount, projects, StringHelpers.CountFormatOptions.None);

                SetSummaryLine("Successfully " + FormatOperationVerb(OperationType) 
                    + " " + StringHelpers.PluralizeCount(successCount, projects, StringHelpers.CountFormatOptions.None) 
                    + ", " + StringHelpers.PluralizeCount(failCount, projects, StringHelpers.CountFormatOptions.None) + " failed" + skipped + " in " + time + ".");
            }
        }

        /// <summary>
        /// Copies the monitors under the lock, then counts them outside it by the same rules as
        /// UpdateStatus. When nothing succeeded or failed, OnAllProjectsSkipped is called, even if
        /// no project was counted at all. The method then returns silently if nothing was counted,
        /// or writes a note naming the product.
        /// </summary>
        public void OutputStatisticsToLog(IBuildReporter log)
        {
            int successCount = 0, failCount = 0, skipCount = 0;
            ProjectBuildMonitor[] monitors;
            lock (_MonitorsByShortName)
                monitors = _MonitorsByShortName.Values.ToArray();

            foreach (var mon in monitors)
                if (mon.Succeeded != null)
                {
                    if (!mon.Succeeded.Value)
                    {
                        failCount++;
                    }
                    else if (!mon.LinesReceived)
                    {
                        skipCount++;
                    }
                    else
                        successCount++;
                }
            if(successCount == 0 && failCount == 0)
                log.OnAllProjectsSkipped();
            if (successCount == 0 && failCount == 0 && skipCount == 0)
                return;

            if (successCount == 0 && failCount == 0)
            {
                log.AppendLine(new MessageSpan("No " + _ProductName + " projects were built at this time. If this is not expected, try rebuilding the solution."));
                return;
            }

            log.AppendLine(new MessageSpan(""));
            log.AppendLine(new MessageSpan("========== Project " + FormatOperationName(OperationType) + " Summary =========="));

            // ShortName is already trimmed, so the extra trim does not change the width. Max
            // cannot see an empty sequence here, because reaching this line needs at least one
            // counted monitor. The table lists every monitor, including monitors with no result.
            int maxNameLength = monitors.Max(d => PathHelper.TrimExtension(d.ShortName).Length);
            foreach (var mon in monitors)
                log.AppendLine(new MessageSpan("    " + mon.ShortName.PadRight(maxNameLength + 1) + " " + mon.StatusSummary));

            // For example, "========== Build: 3 Succeeded, 1 Failed, 0 Skipped ==========".
            log.AppendLine(new MessageSpan(string.Format("========== {0}: {1} Succeeded, {2} Failed, {3} Skipped ==========", FormatOperationName(OperationType), successCount, failCount, skipCount)));
        }

        /// <summary>
        /// Listener returned for one project. It records timing, the latest result and whether any
        /// output arrived, and reports each start and finish to the parent's in-progress set and
        /// summary.
        /// </summary>
        private class ProjectBuildMonitor : IBuildListener
        {
            public DateTime BuildStartTime { get; private set; }

            public TimeSpan TotalBuildTime { get; private set; }
            public SimpleBuildOperationType LastOperationType { get; private set; }
            public bool? Succeeded { get; private set; }
            public string ShortName { get { return PathHelper.TrimExtension(_ProjectName); } }
            /// <summary>
            /// A monitor that never received lines reads "skipped", even if it failed. Otherwise 90
            /// seconds of Clean gives "cleant in 01:30".
            /// </summary>
            public string StatusSummary
            {
                get
                {
                    if (!LinesReceived)
                        return "skipped";
                    return string.Format("{0} in {1:d2}:{2:d2}", FormatOperationVerb(LastOperationType), (int)TotalBuildTime.TotalMinutes, TotalBuildTime.Seconds);
                }
            }

            private ObservableBuildStatus _Summary;
            readonly string _ProjectName;
            public ProjectBuildMonitor(ObservableBuildStatus parent, string projectName)
            {
                _Summary = parent;
                _ProjectName = projectName;
            }

            /// <summary>
            /// Build time adds up across repeated starts, while Succeeded keeps only the latest
            /// result. The project leaves the in-progress set before UpdateStatus runs, so the new
            /// count excludes it.
            /// </summary>
            public void OnProjectBuilt(bool succeeded)
            {
                Succeeded = succeeded;
                TotalBuildTime += DateTime.Now - BuildStartTime;
                lock(_Summary._CurrentlyBuiltProjects)
                    _Summary._CurrentlyBuiltProjects.Remove(this);
                _Summary.UpdateStatus();
            }

            /// <summary>
            /// The start time is reset on each start, so only the time since the latest start is
            /// added when the build finishes.
            /// </summary>
            public void OnBuildStarting(SimpleBuildOperationType op)
            {
                BuildStartTime = DateTime.Now;
                LastOperationType = op;
                lock (_Summary._CurrentlyBuiltProjects)
                    _Summary._CurrentlyBuiltProjects.Add(this);
                _Summary.UpdateStatus();
            }


            /// <summary>
            /// Set by IncreaseLineCount or OnBuildStarted and never cleared; it separates built
            /// projects from skipped ones.
            /// </summary>
            public bool LinesReceived
            {
                get;
                private set;
            }

            public void IncreaseLineCount()
            {
                LinesReceived = true;
            }


            public void OnBuildStarted()
            {
                LinesReceived = true;
            }
        }

        /// <summary>
        /// Building is the default value, so a new status starts as in progress.
        /// </summary>
        public enum AdvancedBuildStatus
        {
            Building,
            Succeeded,
            Failed,
        }
    }
}
