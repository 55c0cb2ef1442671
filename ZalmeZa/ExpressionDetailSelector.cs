/*
 * Builds the set of optional detail views for one debug node and tracks which one is selected.
 * Create turns each detail source offered by a formatter into a matching wrapper. Each wrapper
 * starts loading its value from the node only when first checked, and exposes that load as a task
 * for binding. The selected wrapper decides the preview icon, so a change of selection also raises
 * a change for the icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Debugging;

public class ExpressionDetailSelector : NotifyPropertyChangedImpl
{
    private readonly ExpressionDetailWrapper[] wrappers;
    private ExpressionDetailWrapper selectedWrapper;

    public ExpressionDetailWrapper[] Wrappers { get => wrappers; }
    /// <summary>
    /// PreviewIcon is raised too because it reads from the selected wrapper.
    /// </summary>
    public ExpressionDetailWrapper SelectedWrapper { get => selectedWrapper; set { selectedWrapper = value; OnPropertyChanged(nameof(SelectedWrapper)); OnPropertyChanged(nameof(PreviewIcon)); } }

    public ExpressionDetailSelector(ExpressionDetailWrapper[] wrappers)
    {
        this.wrappers = wrappers;
        // Starts with the first wrapper selected, or with none when the array is empty.
        this.selectedWrapper = wrappers.FirstOrDefault();
    }

    /// <summary>
    /// Falls back to the generic icon when nothing is selected.
    /// </summary>
    public DebugExpressionPreviewIcon PreviewIcon => selectedWrapper?.PreviewIcon2 ?? DebugExpressionPreviewIcon.Generic;
    
    /// <summary>
    /// Returns null when either required input is null or when no source matches a wrapper kind, so
    /// callers must handle a missing selector. A null AvailableDetails list is treated as empty.
    /// </summary>
    public static ExpressionDetailSelector Create(IDebugNode watch, IValueFormatter settingsProvider, GraphSheetManager target)
    {
        if (watch == null || settingsProvider == null)
            return null;

        List<ExpressionDetailWrapper> wrappers = new List<ExpressionDetailWrapper>();
        foreach (ILabeledItem2 provider in settingsProvider.AvailableDetails ?? new ILabeledItem2[0])
        {
            // The type checks are independent, so a source matching several types yields one
            // wrapper for each match.
            if (provider is DetailBase string_details)
                wrappers.Add(new StringDetailWrapper(watch, string_details));

            if (provider is MemoryDetailSource mem_details)
                wrappers.Add(new MemoryDetailWrapper(watch, mem_details));

            if (provider is BufferDetailSource buffer_details)
                wrappers.Add(new BufferDetailWrapper(watch, buffer_details));

            // Plottable sources are skipped when there is no graph sheet manager to draw into.
            if (provider is PlottableDetailSource plot_details && target != null)
                wrappers.Add(new PlotDetailWrapper(watch, plot_details, target));
        }

        if (wrappers.Count > 0)
            return new ExpressionDetailSelector(wrappers.ToArray());

        return null;
    }

    /// <summary>
    /// Base for one selectable detail; its value is loaded lazily through StartTask, which
    /// subclasses supply.
    /// </summary>
    public abstract class ExpressionDetailWrapper : NotifyPropertyChangedImpl, IViewModelItem, INotifyPropertyChanged
    {
        protected readonly ILabeledItem2 detail;
        bool isValueNeeded;
        IRunningTask task;

        protected abstract IRunningTask StartTask();

        protected ExpressionDetailWrapper(ILabeledItem2 detail)
        {
            this.detail = detail;
        }

        public string Name => detail.Title;

        public bool IsChecked
        {
            get => isValueNeeded;
            set
            {
                if (isValueNeeded == value)
                    return;

                isValueNeeded = value;
                // Only the first check starts a task, and unchecking keeps the existing one for
                // reuse. When StartTask returns null, as the plot wrapper does, Task stays null
                // and a later check calls StartTask again.
                if (isValueNeeded && Task == null)
                    Task = StartTask();

                OnPropertyChanged("IsValueNeeded");
            }
        }

        public IRunningTask Task
        {
            get => task;
            private set
            {
                task = value;
                OnPropertyChanged(nameof(Task));
            }
        }

        public virtual DebugExpressionPreviewIcon PreviewIcon2 => DebugExpressionPreviewIcon.Generic;

        public ContextMenuItem CreateCommand(Action<ExpressionDetailWrapper> action)
        {
            // Captures this wrapper so the menu command hands it back to the action when invoked.
            ExpressionDetailWrapper wrapper = this;
            return new ContextMenuItem(Name, () => action(wrapper), null, false);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Loads a detail of result type T from the node; TypedTask and the untyped Task refer to the
    /// same load.
    /// </summary>
    public class TypedDetailWrapper<T> : ExpressionDetailWrapper, ITaskSource<T>, IViewModelItem, INotifyPropertyChanged
    {
        private readonly IProvider<T> backgroundProvider;
        public readonly IDebugNode watch;
        IResultTask<T> task;

        public TypedDetailWrapper(IDebugNode watch, IProvider<T> backgroundProvider) : base(backgroundProvider)
        {
            this.watch = watch;
            this.backgroundProvider = backgroundProvider;
        }

        public IResultTask<T> TypedTask => task;

        protected override IRunningTask StartTask()
        {
            // Keeps the typed handle in its own field; the base class stores the same object
            // through its Task setter after this returns.
            task = watch.BeginLoadingDetail<T>(backgroundProvider);
            OnPropertyChanged(nameof(TypedTask));
            OnPropertyChanged(nameof(ExpressionDetailWrapper.Task));
            return task;
        }
    }

    public class StringDetailWrapper : TypedDetailWrapper<string>, IStringExpressionDetail
    {
        public StringDetailWrapper(IDebugNode watch, DetailBase provider) : base(watch, provider)
        {
        }
    }

    public class MemoryDetailWrapper : TypedDetailWrapper<IOffsetHolder>, IMemoryExpressionDetail
    {
        public MemoryDetailWrapper(IDebugNode watch, MemoryDetailSource provider) : base(watch, provider)
        {
        }
    }

    public class BufferDetailWrapper : TypedDetailWrapper<SavedRawBuffer>, IBufferExpressionDetail
    {
        public BufferDetailWrapper(IDebugNode watch, BufferDetailSource provider) : base(watch, provider)
        {
        }
    }

    public class PlotDetailWrapper : ExpressionDetailWrapper, IPlottableExpressionDetail
    {
        private readonly PlottableDetailSource plottableProvider;
        private readonly GraphSheetManager target;
        private readonly IDebugNode watch;

        public PlotDetailWrapper(IDebugNode watch, PlottableDetailSource plottableProvider, GraphSheetManager target) : base(plottableProvider)
        {
            this.plottableProvider = plottableProvider;
            this.target = target;
            this.watch = watch;
        }

        protected override IRunningTask StartTask() => null; //Plotting expressions do not need any value synchronisation

        /// <summary>
        /// Returns null when no graph sheet manager was supplied.
        /// </summary>
        public IWorkspaceServices CreatePlot()
        {
            return target?.CreateGrapher(Expression);
        }

        public IDebugNode Expression => watch;

        public override DebugExpressionPreviewIcon PreviewIcon2 => DebugExpressionPreviewIcon.Graph;
    }
}
