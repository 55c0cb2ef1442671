/*
 * Shows a MessageLog2 as coloured text in a flow document, appending only entries it has not yet
 * shown. OnPropertyChanged attaches to the log found in DataContext while the control is visible
 * and detaches when it is hidden. Each log change is passed to the Throttle in _Updater, which is
 * built around AppendPendingLines on a UI dispatcher scheduler. AppendPendingLines reads from
 * _Reader and adds runs to the last paragraph.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
    public partial class FastLogTextBox
    {
        private readonly Throttle _Updater;
        private MessageLog2 _Log;
        private MessageLog2.NewEntriesReader _Reader;
        public FastLogTextBox()
        {
            InitializeComponent();
            _Updater = new Throttle(new UiDispatcherScheduler(), 300, 10, new Action(AppendPendingLines));
        }
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty || e.Property == IsVisibleProperty)
            {
                // While the control is hidden the effective log is null, so hiding it detaches
                // from the log and clears the text. Showing it again attaches with a fresh reader.
                var nl = IsVisible ? DataContext as MessageLog2 : null;
                if (nl != _Log)
                {
                    if (_Log != null)
                        _Log.Changed -= _Log_ContentsChanged;
                    _Log = nl;
                    Document.Blocks.Clear();
                    // The reader is recreated together with clearing the document, so whatever it
                    // reads next is appended to an empty view.
                    _Reader = nl?.CreateReader();
                    if (_Log != null)
                        _Log.Changed += _Log_ContentsChanged;
                    if (IsVisible)
                        AppendPendingLines();
                }
            }
            base.OnPropertyChanged(e);
        }

        private void _Log_ContentsChanged(object sender, EventArgs e)
        {
            // Change notifications are not handled directly; the throttle decides when
            // AppendPendingLines runs.
            _Updater.Toggle(false);
        }

        private void AppendPendingLines()
        {
            // Any exception raised while reading or appending is discarded, and the document is
            // left as it was.
            try
            {
                var lines = _Reader?.ReadNew();
                if (lines == null || lines.Length == 0)
                {
                    // With nothing new to read and an empty log, the view is cleared, so it
                    // follows a log that was emptied at its source.
                    if (_Log?.IsEmpty() == true)
                        Document.Blocks.Clear();
                    return;
                }

                var lastPar = Document.Blocks.LastOrDefault() as Paragraph;
                if (lastPar == null)
                    Document.Blocks.Add(lastPar = new Paragraph());
                // All lines go into one paragraph, each as a Run followed by a LineBreak. An
                // entry's Brush takes precedence over its Color.
                lastPar.Inlines.AddRange(lines.SelectMany(a => new Inline[] { new Run { Text = a.Text, Foreground = a.Brush ?? ColorToBrush(a.Color) }, new LineBreak() }));
                ScrollToEnd();
            }
            catch { }
        }

        private Brush ColorToBrush(Color color)
        {
            // An unset Color falls back to the control's Foreground; any other colour gets a new
            // SolidColorBrush.
            return (color == default(Color)) ? this.Foreground : new SolidColorBrush(color);
        }
    }
}
