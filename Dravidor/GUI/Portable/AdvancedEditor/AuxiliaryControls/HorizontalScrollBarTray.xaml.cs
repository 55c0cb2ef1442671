/*
 * Bottom-docked tray around a scroll bar, with a view model showing cursor coordinates, selection
 * size, line ending and indentation style. ApplyLineCounts turns line counts into a pick from each
 * two-entry list and sets it without asking the editor for anything. A mixed count adds a third
 * entry that carries a warning, and choosing a plain entry removes it again. Values set through
 * SelectedLineEnding or SelectedIndentStyle call RequestLineClassChange on the editor, unless the
 * counter both update methods share shows that a list is being replaced.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    /// <summary>
    /// Interaction logic for HorizontalScrollBarTray.xaml
    /// </summary>
    public partial class HorizontalScrollBarTray : UserControl, IScrollBarAdorner, IEdgeDockedControl
    {
        public HorizontalScrollBarTray(ModelImpl model)
        {
            // Model is assigned before InitializeComponent, so it is already set while the XAML
            // content is built.
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public System.Windows.FrameworkElement Control => this;
        public PortableDirection Edge => PortableDirection.Bottom;
        public int Order => 0;

        /// <summary>
        /// The scroll bar is the element named bar in the XAML and is exposed only through the
        /// interface.
        /// </summary>
        AdvancedScrollBar IScrollBarAdorner.ScrollBar => bar;
        public bool ShouldShow
        {
            // Write-only; it shows or hides the whole tray, not just the bar.
            set => this.SetVisibility(value);
        }

        public class ModelImpl : NotifyPropertyChangedImpl
        {
            private AdvancedEditorPresenter _Editor;

            /// <summary>
            /// Entries 0 and 1 stay fixed, with CRLF first so it wins ties in PickOption. An entry
            /// at index 2 is the warning entry added by UpdateSelectedLineEnding. The array is
            /// replaced rather than edited, and each replacement raises a change.
            /// </summary>
            public LineClassOption[] LineEndings { get; private set; } = new[]
            {
                new LineClassOption("CRLF", LineClassKind.CRLF),
                new LineClassOption("LF", LineClassKind.LF),
            };

            /// <summary>
            /// Same layout as LineEndings: TAB and SPC at 0 and 1, with an optional warning entry
            /// at 2.
            /// </summary>
            public LineClassOption[] IndentStyles { get; private set; } = new[]
            {
                new LineClassOption("TAB", LineClassKind.Tab),
                new LineClassOption("SPC", LineClassKind.Space),
            };

            private string _CurrentCoordinates;

            public string CurrentCoordinates
            {
                get => _CurrentCoordinates;
                set
                {
                    if (value == _CurrentCoordinates)
                        return;
                    _CurrentCoordinates = value;
                    OnPropertyChanged(nameof(CurrentCoordinates));
                }
            }

            private string _SelectionSize;

            public string SelectionSize
            {
                get => _SelectionSize;
                set
                {
                    if (value == _SelectionSize)
                        return;
                    _SelectionSize = value;
                    OnPropertyChanged(nameof(SelectionSize));
                }
            }

            /// <summary>
            /// Shared by both update methods. While it is held, a nested selection change updates
            /// the property but sends no request to the editor. One example is a change a binding
            /// pushes back while a list is replaced.
            /// </summary>
            private ReferenceCounter _ProgrammaticUpdateInProgress = new ReferenceCounter();

            private LineClassOption _SelectedLineEnding;

            public LineClassOption SelectedLineEnding
            {
                get => _SelectedLineEnding;
                set => UpdateSelectedLineEnding(value, true);
            }

            private LineClassOption _SelectedIndentStyle;

            public LineClassOption SelectedIndentStyle
            {
                get => _SelectedIndentStyle;
                set => UpdateSelectedIndentStyle(value, true);
            }

            public ModelImpl(AdvancedEditorPresenter editor)
            {
                _Editor = editor;
            }

            /// <summary>
            /// Shows the line ending and the indentation that the document's lines use (counts of
            /// CRLF, LF, tab and space lines, as ISessionBase.GetStyle gives them) without asking
            /// for a change. A mix shows the more common kind with a warning; choosing that entry
            /// asks for no change.
            /// </summary>
            public void ApplyLineCounts(Margins counts)
            {
                UpdateSelectedLineEnding(PickOption(LineEndings, counts.Left, counts.Top, "Mixed line endings"), false);
                UpdateSelectedIndentStyle(PickOption(IndentStyles, counts.Right, counts.Bottom, "Mixed indentation"), false);
            }

            /// <summary>
            /// A tie goes to options[0]. Example: 3 CRLF and 5 LF lines give LF, and since both
            /// counts are above zero the result is a warning copy of it. Counts of 0 and 0 give
            /// null, which clears the selection.
            /// </summary>
            static LineClassOption PickOption(LineClassOption[] options, int firstCount, int secondCount, string warning)
            {
                if (firstCount == 0 && secondCount == 0)
                    return null;
                var option = firstCount >= secondCount ? options[0] : options[1];
                return firstCount > 0 && secondCount > 0 ? option.CloneWithWarning(warning) : option;
            }

            private void UpdateSelectedLineEnding(LineClassOption value, bool requestUpdate)
            {
                // The comparison is by reference. A fresh warning copy never matches, so each
                // mixed result replaces the selection and the third entry.
                if (_SelectedLineEnding == value)
                    return;
                if (value != null)
                {
                    using (_ProgrammaticUpdateInProgress.Acquire())
                    {
                        // An index of 2 means the listed warning entry was picked again, and the
                        // list stays as it is.
                        var index = LineEndings.IndexOf(e => e == value) ?? -1;
                        if (index < 0)
                        {
                            // An unlisted option, such as a warning copy, becomes the third entry
                            // and replaces any earlier one, so the selected item is in the bound
                            // list.
                            LineEndings = LineEndings.Slice(0, 2).AppendSlow(value).ToArray();
                            OnPropertyChanged(nameof(LineEndings));
                        }
                        else if (index < 2)
                        {
                            if (LineEndings.Length > 2)
                            {
                                // Choosing a plain entry while a warning entry is listed drops the
                                // warning entry.
                                LineEndings = LineEndings.Slice(0, 2);
                                OnPropertyChanged(nameof(LineEndings));
                            }
                        }
                    }
                }

                _SelectedLineEnding = value;
                OnPropertyChanged(nameof(SelectedLineEnding));
                // The counter is already released here, so IsHeld is true only when this call is
                // nested inside another update. A warning entry or null requests
                // LineClassKind.None.
                if (requestUpdate && !_ProgrammaticUpdateInProgress.IsHeld)
                    _Editor.RequestLineClassChange((value?.Type) ?? LineClassKind.None);
            }

            /// <summary>
            /// Mirrors UpdateSelectedLineEnding step for step, using the indentation list.
            /// </summary>
            private void UpdateSelectedIndentStyle(LineClassOption value, bool requestUpdate)
            {
                if (_SelectedIndentStyle == value)
                    return;
                if (value != null)
                {
                    using (_ProgrammaticUpdateInProgress.Acquire())
                    {
                        var index = IndentStyles.IndexOf(e => e == value) ?? -1;
                        if (index < 0)
                        {
                            IndentStyles = IndentStyles.Slice(0, 2).AppendSlow(value).ToArray();
                            OnPropertyChanged(nameof(IndentStyles));
                        }
                        else if (index < 2)
                        {
                            if (IndentStyles.Length > 2)
                            {
                                IndentStyles = IndentStyles.Slice(0, 2);
                                OnPropertyChanged(nameof(IndentStyles));
                            }
                        }
                    }
                }

                _SelectedIndentStyle = value;
                OnPropertyChanged(nameof(SelectedIndentStyle));
                if (requestUpdate && !_ProgrammaticUpdateInProgress.IsHeld)
                    _Editor.RequestLineClassChange((value?.Type) ?? LineClassKind.None);
            }

            public class LineClassOption
            {
                public readonly LineClassKind Type;

                public LineClassOption(string text, LineClassKind type = LineClassKind.None, string warning = null)
                {
                    Text = text;
                    Type = type;
                    Warning = warning;
                }

                public string Text { get; }

                public string Warning { get; }

                public override string ToString() => Text;

                /// <summary>
                /// The copy keeps the label but gets Type None, so picking it requests
                /// LineClassKind.None.
                /// </summary>
                public LineClassOption CloneWithWarning(string warning) => new LineClassOption(Text, LineClassKind.None, warning);
            }
        }
    }
}
