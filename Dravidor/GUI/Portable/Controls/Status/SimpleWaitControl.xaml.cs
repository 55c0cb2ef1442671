/*
 * Shows a wait for a background condition and signals once when the wait ends. A SimpleWaitContext
 * holds the texts, an optional time limit in milliseconds and the cancel state, and
 * OperationWaitContext supplies IsDone by running a ThreadStart on its own thread.
 * SimpleWaitControl polls the context from a dispatcher timer and moves the progress bar. When the
 * wait is cancelled, done or timed out, the control sets the context's WaitConditionMet handle and
 * raises its own WaitConditionMet event. The context's Start must run before polling, because
 * Progress and TimedOut measure from the time Start records, and this control does not call Start.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Controls.Status
{
    public abstract class SimpleWaitContext : IDisposable
    {
        public string HyperlinkText {get;set;}
        public string HyperlinkTarget { get; set; } //Applies only to http:// and https:// URLs for security purpose
        public string Title { get; set; }
        public string Text { get; set; }
        public int TimeLimit { get; set; }
        public bool IsCancellable { get; set; } = true;
        public ThreadStart CancelHandler;
        /// <summary>
        /// Set by the control's cancel button after CancelHandler has run; the polling treats it
        /// the same way as completion.
        /// </summary>
        public bool CancelPressed;
        public EventWaitHandle AlternateWaitConditionEvent;

        /// <summary>
        /// Milliseconds between polls; it is read only when the control is constructed with this
        /// context.
        /// </summary>
        public int ConditionCheckInterval = 100;
        /// <summary>
        /// Once set, it stays set, and the control's tick returns early while it is set, so the
        /// control's event fires at most once per signal.
        /// </summary>
        public ManualResetEvent WaitConditionMet = new ManualResetEvent(false);

        /// <summary>
        /// Before Start this is DateTime.MinValue, so a non-zero TimeLimit already reads as timed
        /// out with Progress at 1.
        /// </summary>
        DateTime _StartTime;
        public void Start()
        {
            _StartTime = DateTime.Now;
            DoStart();
        }

        protected abstract void DoStart();

        public abstract bool IsDone { get;}
        public void Dispose()
        {
        }

        public double Progress
        {
            get
            {
                if (TimeLimit == 0)
                    return 0;
                // TimeLimit 0 means no limit. For example, TimeLimit 5000 with 1250 ms elapsed
                // gives 0.25; a clock that moved backwards gives a negative value clamped to 0,
                // and time past the limit clamps to 1.
                var prog = (DateTime.Now - _StartTime).TotalMilliseconds / TimeLimit;
                if (prog < 0)
                    prog = 0;
                if (prog > 1)
                    prog = 1;
                return prog;
            }
        }

        public bool TimedOut
        {
            get
            {
                if (TimeLimit == 0)
                    return false;
                // A negative TimeLimit makes this true at once, because any elapsed time is
                // greater than it.
                return (DateTime.Now - _StartTime).TotalMilliseconds > TimeLimit;
            }
        }
    }

    public class OperationWaitContext : SimpleWaitContext
    {
        public ThreadStart Operation;
        public Thread WorkerThread;

        public override bool IsDone
        {
            get
            {
                // Join(0) does not block and is true only once the thread has ended; before
                // DoStart there is no thread, so the result is false.
                return WorkerThread?.Join(0) ?? false;
            }
        }

        protected override void DoStart()
        {
            // Starting a second time throws instead of launching another thread, so each context
            // runs its operation once.
            if (Operation == null)
                throw new ArgumentException("OperationWaitContext must have an operation attached to it");
            if(WorkerThread != null)
                throw new Exception("OperationWaitContext already started");
            WorkerThread = new Thread(Operation);
            // The worker gets a single-threaded apartment only when PlatformInfo.CurrentPlatform
            // matches the tested value, and the apartment has to be set before Start.
            if (PlatformInfo.CurrentPlatform == ReviewStage.WindowsStyle)
                WorkerThread.SetApartmentState(ApartmentState.STA);
            WorkerThread.Start();
        }
    }

    public partial class SimpleWaitControl : UserControl
    {
        public static readonly TypedProperty<SimpleWaitContext> ContextProperty = DependencyPropertyFactory<SimpleWaitContext>.RegisterFrameworkProperty<SimpleWaitControl>(nameof(Context), null, PropertyOptions.None);

        public SimpleWaitControl(SimpleWaitContext context = null)
        {
            InitializeComponent();
            Context = context;
            // The interval is taken here, so assigning Context later keeps the old interval; with
            // no context the interval is 200 ms.
            _Timer = DispatcherVisibilityTimer.Create(this, Context?.ConditionCheckInterval ?? 200, _Timer_Tick, DispatcherPriority.ContextIdle);
        }

        public SimpleWaitContext Context { get => ContextProperty.GetValue(this); set => ContextProperty.SetValue(this, value); }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Context is SimpleWaitContext c)
            {
                // The handler runs before the flag is set, so if it throws, the flag stays false.
                // The immediate tick ends the wait without waiting for the next timer tick.
                c.CancelHandler?.Invoke();
                c.CancelPressed = true;
                _Timer_Tick();
            }
        }

        public event EventHandler WaitConditionMet;
        DispatcherVisibilityTimer _Timer;
        void _Timer_Tick()
        {
            if (!(Context is SimpleWaitContext c))
                return;
            if (c.WaitConditionMet.WaitOne(0))
                return;

            // Cancel, completion and timeout all end the wait the same way, and the event args do
            // not say which one happened, so handlers have to inspect the context. Without a time
            // limit the progress bar is left untouched.
            if (c.CancelPressed || c.IsDone || c.TimedOut)
            {
                c.WaitConditionMet.Set();
                WaitConditionMet?.Invoke(this, EventArgs.Empty);
            }
            else if (c.TimeLimit != 0)
                progressBar.Value = c.Progress;
        }

        void HyperlinkClicked(object sender, RoutedEventArgs e)
        {
            // The prefix test is case-sensitive, so an upper-case scheme is not opened, and a null
            // target fails the pattern and is skipped.
            if(Context?.HyperlinkTarget is string url && (url.StartsWith("http://") || url.StartsWith("https://")))
                AppHost.OpenLink(url);
        }
    }
}
