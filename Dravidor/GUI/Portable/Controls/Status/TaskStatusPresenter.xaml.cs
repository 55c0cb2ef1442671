/*
 * Shows the status of one running task and cancels it on request. Setting Task wraps the task in a
 * private fixed container and assigns that to Container, so the cancel path always reaches the
 * task through Container. Container can also be set directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeTia.Tasks;

namespace Dravidor.GUI.Portable.Controls.Status
{
    public partial class TaskStatusPresenter : UserControl
    {
        public static readonly TypedProperty<TaskContainer> ContainerProperty = DependencyPropertyFactory<TaskContainer>.RegisterFrameworkProperty<TaskStatusPresenter>("Container", null, PropertyOptions.None);
        public static readonly TypedProperty<IRunningTask> TaskProperty = DependencyPropertyFactory<IRunningTask>.RegisterFrameworkProperty<TaskStatusPresenter>(nameof(Task), null, PropertyOptions.None);

        public TaskStatusPresenter()
        {
            InitializeComponent();
        }

        public TaskContainer Container { get => ContainerProperty.GetValue(this); set => ContainerProperty.SetValue(this, value); }
        public IRunningTask Task { get => TaskProperty.GetValue(this); set => TaskProperty.SetValue(this, value); }

        class FixedTaskContainer : TaskContainer, System.ComponentModel.INotifyPropertyChanged
        {
            public IRunningTask Task{get;}
            public FixedTaskContainer(IRunningTask task) { Task = task; }
            /// <summary>
            /// The event accessors store nothing, so bindings to this container never see a change;
            /// a new task produces a new container instead.
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if(TaskProperty.IsProperty(e.Property))
            {
                // Setting Task to null still creates a container, and its null task makes cancel
                // do nothing.
                Container = new FixedTaskContainer(Task);
            }
        }

        private void BasicStatusPresenter_CancelClicked(object sender, EventArgs e)
        {
            try
            {
                Container?.Task?.Cancel();
            }
            catch(Exception ex)
            {
                // A failing Cancel is reported here instead of being thrown out of the click
                // handler.
                AppHost.ReportError(this, ex);
            }
        }
    }
}
