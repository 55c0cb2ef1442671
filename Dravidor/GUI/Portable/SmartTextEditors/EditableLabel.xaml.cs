/*
 * Shows a piece of text as a label and swaps in an edit box while it is being edited, with the
 * nested ControllerImpl holding the editing state the two views share. Setting
 * Controller.IsEditing raises PropertyChanged, and Controller_PropertyChanged then switches
 * Content between the cached label and an edit box built from the "EditBoxTemplate" resource.
 * Editing starts from mouse clicks, typing, Ctrl+V, Ctrl+Insert or F2 on the enclosing ListBoxItem
 * or HyperGridBoxItem, or from EditOnLoad, and all of these go through BeginEdit. EndEdit finishes
 * an edit: it may write the edit text back to Text, raises EditCompleted and moves the parent
 * list's selection. The edit box registers itself on Loaded, and a focus request made before that
 * is held until it does.
 */
using Microsoft.Win32;
using MeldeTia.Text;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.ObjectSystem.Keyboard;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
    /// <summary>
	/// Interaction logic for EditableLabel.xaml
	/// </summary>
	public partial class EditableLabel : UserControl
	{
        /// <summary>
        /// Controller is created by its property initializer before this body runs, so subscribing
        /// to it here cannot hit null.
        /// </summary>
        public EditableLabel()
        {
            this.InitializeComponent();
            Loaded += EditableLabel_Loaded;
            Unloaded += EditableLabel_Unloaded;
            Controller.PropertyChanged += Controller_PropertyChanged;
            FocusVisualStyle=null;
        }

        /// <summary>
        /// The first IsEditing change captures the current Content as the label and builds the edit
        /// box once from the template, throwing if the resource is missing; every later change only
        /// swaps the two. With UpdateSourceImmediately, each EditText change is copied into Text as
        /// it happens, and the inequality check skips writes that would change nothing.
        /// </summary>
        void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Controller.IsEditing))
            {
                // The label is whatever Content held at the first editing toggle, so content set
                // before that point is what gets restored after each edit.
                if (_Label == null)
                    _Label = Content;
                if (_Edit == null)
                {
                    var et = (ControlTemplate)TryFindResource("EditBoxTemplate") ?? throw new Exception("Missing edit box template");
                    _Edit = et.LoadContent();
                }

                Content = Controller.IsEditing ? _Edit : _Label;
            }
            else if(e.PropertyName == nameof(Controller.EditText) && UpdateSourceImmediately && Text!=Controller.EditText)
            {
                TextProperty.SetValueWhenLoaded(this, Controller.EditText);
            }
        }

        public bool SuppressListBoxItemFocusRectangle { get; set; } = true;
        public bool CompleteEditOnSuggestionCommits { get; set; } = true;
        public bool GoToNextItemWhenCommittingWithEnter { get; set; } = true;
        public ControllerImpl Controller { get; } = new ControllerImpl();
        public bool StartEditingOnKeyboardEvents { get; set; } = true;
        public bool EditOnDoubleClicks { get; set; } = true;
        /// <summary>
        /// Nullable so that the edit box's own setting is overridden only when this property was
        /// set explicitly; EditBox_Loaded applies it to a box that loads later.
        /// </summary>
        bool? _EnableCompletionPopups;
        public bool EnableCompletionPopups { get => _EnableCompletionPopups ?? false; set { _EnableCompletionPopups = value; if (_EditBox != null) _EditBox.EnableCompletionPopups = value; } }

        public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<EditableLabel>(nameof(Text), null, PropertyOptions.Required);
        public static readonly TypedProperty<string> AlternateLabelTextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<EditableLabel>(nameof(AlternateLabelText), null, PropertyOptions.None);
        public static readonly TypedProperty<ConditionalDataTemplateCollection> SuggestionTemplatesProperty = DependencyPropertyFactory<ConditionalDataTemplateCollection>.RegisterFrameworkProperty<EditableLabel>(nameof(SuggestionTemplates), null, PropertyOptions.None);
        public static readonly TypedProperty<string> CompletionProviderKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<EditableLabel>(nameof(CompletionProviderKey), DefaultProviderKeys.DefaultCompletionProviderKey, PropertyOptions.None);
        public static readonly TypedProperty<bool> IsEditableProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<EditableLabel>(nameof(IsEditable), true, PropertyOptions.None);
        public static readonly TypedProperty<FontStyle> LabelFontStyleProperty = DependencyPropertyFactory<FontStyle>.RegisterFrameworkProperty<EditableLabel>(nameof(LabelFontStyle), FontStyles.Normal, PropertyOptions.None);
        public static readonly TypedProperty<FontWeight> LabelFontWeightProperty = DependencyPropertyFactory<FontWeight>.RegisterFrameworkProperty<EditableLabel>(nameof(LabelFontWeight), FontWeights.Normal, PropertyOptions.None);
        public static readonly TypedProperty<ColoredTextBlockCollection> ColoredBlocksProperty = DependencyPropertyFactory<ColoredTextBlockCollection>.RegisterFrameworkProperty<EditableLabel>(nameof(ColoredBlocks), null, PropertyOptions.None);
        public static readonly TypedProperty<TextDecorationCollection> LabelDecorationsProperty = DependencyPropertyFactory<TextDecorationCollection>.RegisterFrameworkProperty<EditableLabel>(nameof(LabelDecorations), null, PropertyOptions.None);
        public static readonly TypedProperty<bool> IsSingleClickEditableProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<EditableLabel>(nameof(IsSingleClickEditable), false, PropertyOptions.None);
        public bool EditOnF2 { get; set; } = false;
        public static readonly TypedProperty<bool> EditOnLoadProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<EditableLabel>(nameof(EditOnLoad), false, PropertyOptions.Required);
        public static readonly TypedProperty<object> LabelForegroundProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<EditableLabel>(nameof(LabelForeground), null, PropertyOptions.None);
        /// <summary>
        /// When false, Text changes only when EndEdit commits; when true,
        /// Controller_PropertyChanged copies edits into Text while typing.
        /// </summary>
        public bool UpdateSourceImmediately { get; set; }

        public string Text { get => TextProperty.GetValue(this); set => TextProperty.SetValue(this, value); }
        public string AlternateLabelText { get => AlternateLabelTextProperty.GetValue(this); set => AlternateLabelTextProperty.SetValue(this, value); }
        public ConditionalDataTemplateCollection SuggestionTemplates { get => SuggestionTemplatesProperty.GetValue(this); set => SuggestionTemplatesProperty.SetValue(this, value); }
        public string CompletionProviderKey { get => CompletionProviderKeyProperty.GetValue(this); set => CompletionProviderKeyProperty.SetValue(this, value); }
        public bool IsEditable { get => IsEditableProperty.GetValue(this); set => IsEditableProperty.SetValue(this, value); }
        public FontStyle LabelFontStyle { get => LabelFontStyleProperty.GetValue(this); set => LabelFontStyleProperty.SetValue(this, value); }
        public FontWeight LabelFontWeight { get => LabelFontWeightProperty.GetValue(this); set => LabelFontWeightProperty.SetValue(this, value); }
        public ColoredTextBlockCollection ColoredBlocks { get => ColoredBlocksProperty.GetValue(this); set => ColoredBlocksProperty.SetValue(this, value); }
        public TextDecorationCollection LabelDecorations { get => LabelDecorationsProperty.GetValue(this); set => LabelDecorationsProperty.SetValue(this, value); }
        public bool IsSingleClickEditable { get => IsSingleClickEditableProperty.GetValue(this); set => IsSingleClickEditableProperty.SetValue(this, value); }
        public bool EditOnLoad { get => EditOnLoadProperty.GetValue(this); set => EditOnLoadProperty.SetValue(this, value); }
        public object LabelForeground { get => LabelForegroundProperty.GetValue(this); set => LabelForegroundProperty.SetValue(this, value); }

        #region UI handlers

        /// <summary>
        /// A double click (ClickCount 2) starts editing with all text selected and consumes the
        /// event. A single click on an IsSingleClickEditable label passes BeginDelayedEdit to
        /// UiDispatcherScheduler instead of calling it directly. Both paths end in BeginEdit, so
        /// the parent item must already be selected.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled)
                return;
            if (e.ClickCount == 2 && EditOnDoubleClicks)
            {
                BeginEdit(null, LetterPositioningMode.SelectAll);
                e.Handled = true;
            }
            else if (e.ClickCount == 1 && IsSingleClickEditable)
            {
                new UiDispatcherScheduler().InvokeOrDispatch(BeginDelayedEdit, ViewMode.Detailed);
            }
        }

        /// <summary>
        /// Parameterless wrapper so the edit can be handed to the scheduler as a plain callback.
        /// </summary>
        private void BeginDelayedEdit()
        {
            BeginEdit(null, LetterPositioningMode.SelectAll);
        }

        /// <summary>
        /// The two values that Content alternates between; both stay null until the first IsEditing
        /// change.
        /// </summary>
        object _Label, _Edit;

        /// <summary>
        /// The label shows AlternateLabelText when it is non-null and Text otherwise; for example,
        /// Text "a.txt" with no alternate shows "a.txt", and setting the alternate to "Doc" shows
        /// "Doc". Setting EditOnLoad to true after load forces an edit and then resets the flag so
        /// it acts once; before load, the Loaded handler handles it.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (TextProperty.IsProperty(e.Property) || AlternateLabelTextProperty.IsProperty(e.Property))
            {
                Controller.LabelText = AlternateLabelText ?? Text;
            }
            else if (IsLoaded && EditOnLoadProperty.IsProperty(e.Property) && e.NewValue is bool && (bool)e.NewValue == true)
            {
                BeginEdit(null, LetterPositioningMode.SelectAll, true);
                EditOnLoadProperty.SetValueWhenLoaded(this, false);
            }
            else if (e.Property == ForegroundProperty || LabelForegroundProperty.IsProperty(e.Property))
                ApplyForeground();
        }

        /// <summary>
        /// An enum LabelForeground is resolved to a themed brush through the element's AppHost and
        /// ThemeStyler.GetBrush3. The control's own Foreground is used when the value is not an
        /// enum, or when the host, the styler or the brush is missing.
        /// </summary>
        void ApplyForeground()
        {
            if (LabelForeground is System.Enum src)
            {
                var rules = AppHost.FromElement(this, false);
                if (rules != null)
                {
                    var br = rules.ThemeStyler?.GetBrush3(src);
                    if (br != null)
                    {
                        Controller.LabelForeground = br;
                        return;
                    }
                }
            }

            Controller.LabelForeground = Foreground;
        }

        /// <summary>
        /// Finds the parent item and applies the foreground before honouring EditOnLoad, because
        /// BeginEdit reads the parent item state; the forced edit skips the selection check, and
        /// the flag is then cleared.
        /// </summary>
        private void EditableLabel_Loaded(object sender, RoutedEventArgs e)
        {
            ProcessAttachedToVisualTree();
            if (EditOnLoad)
            {
                BeginEdit(null, LetterPositioningMode.SelectAll, true);
                EditOnLoadProperty.SetValueWhenLoaded(this, false);
            }
        }

        /// <summary>
        /// Unhooks the keyboard handlers so a removed label no longer reacts to input on its former
        /// item.
        /// </summary>
        private void EditableLabel_Unloaded(object sender, RoutedEventArgs e)
        {
            SetParentItem(null);
        }

        /// <summary>
        /// Rescans on every reparent, since a move in the visual tree can put the label in a
        /// different item container.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            ProcessAttachedToVisualTree();
        }

        /// <summary>
        /// Passing the current item again does nothing, which prevents the handlers from being
        /// subscribed twice. Otherwise the handlers are moved from the old item to the new one, and
        /// the new item's focus rectangle can be removed.
        /// </summary>
        void SetParentItem(UIElement pi)
        {
            if (_ParentItem == pi)
                return;
            if (_ParentItem != null)
            {
                _ParentItem.TextInput -= _ParentItem_TextInput;
                _ParentItem.KeyDown -= _ParentItem_KeyDown;
            }
            _ParentItem = pi;
            if (_ParentItem != null)
            {
                if (SuppressListBoxItemFocusRectangle)
                    if (_ParentItem is FrameworkElement fe)
                        fe.FocusVisualStyle = null;

                _ParentItem.TextInput += _ParentItem_TextInput;
                _ParentItem.KeyDown += _ParentItem_KeyDown;
            }
        }

        /// <summary>
        /// The nearest ancestor that is a ListBoxItem or HyperGridBoxItem becomes the parent item.
        /// If no such ancestor exists, SetParentItem is never called and any earlier parent item
        /// stays attached.
        /// </summary>
        private void ProcessAttachedToVisualTree()
        {
            ApplyForeground();
            foreach (var item in WpfTreeHelper.GetVisualAncestors(this).OfType<UIElement>())
            {
                if (item is ListBoxItem || item is HyperGridBoxItem)
                {
                    SetParentItem(item);
                    return;
                }
            }
        }

        public event EventHandler<DeleteRequestedEventArgs> DeleteRequested;
        UIElement _ParentItem;

        /// <summary>
        /// Ctrl+V or Ctrl+Insert starts editing with the clipboard text replacing the content and
        /// the caret at the end; with no clipboard text, BeginEdit falls back to Text. Delete does
        /// not edit but raises DeleteRequested while no edit is running, and the key is consumed
        /// only if a handler sets Handled.
        /// </summary>
        private void _ParentItem_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.V || e.Key == Key.Insert) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))   //Ctrl+V
            {
                if (StartEditingOnKeyboardEvents)
                {
                    BeginEdit(ClipboardText.FromElement(this)?.Text, LetterPositioningMode.CaretAtEnd);
                    e.Handled = true;
                }
            }
            if (EditOnF2 && e.Key == Key.F2)
            {
                BeginEdit(null, LetterPositioningMode.SelectAll);
                e.Handled = true;
            }

            else if (e.Key == Key.Delete && !Controller.IsEditing)
            {
                var evt = new DeleteRequestedEventArgs();
                DeleteRequested?.Invoke(this, evt);
                if(evt.Handled)
                    e.Handled = true;
            }
        }

        /// <summary>
        /// A carriage return is ignored so that Enter on the item does not start an edit. Any other
        /// typed text becomes the initial edit text, so the first character typed replaces the
        /// label's text instead of being appended to it.
        /// </summary>
        private void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "\r")
                return;
            if (!IsLoaded)
                return;

            if (StartEditingOnKeyboardEvents)
            {
                e.Handled = true;
                BeginEdit(e.Text);

            }
        }

        /// <summary>
        /// Unless forced, editing needs a selected parent item, and it always needs IsEnabled and
        /// IsEditable. EditText is set before IsEditing so the edit box shows the right text as
        /// soon as it is swapped in, and with UpdateSourceImmediately a replacement text is already
        /// copied into Text at that point. If the edit box is not loaded yet, the cursor placement
        /// is kept for EditBox_Loaded.
        /// </summary>
        private void BeginEdit(string editReplacement = null, LetterPositioningMode whereToPlaceCursor = LetterPositioningMode.CaretAtEnd, bool forceEdit = false)
        {
            if ((!IsEffectivelySelected()) && !forceEdit)
                return;
            if (!IsEnabled || !IsEditable)
                return;

            Controller.EditText = editReplacement ?? Text;
            Controller.IsEditing = true;
            if (_EditBox is SmartTextBox ed && ed.IsLoaded)
                ed.FocusOnEditBox(whereToPlaceCursor);
            else
                _PendingFocusAction = whereToPlaceCursor;
        }

        /// <summary>
        /// Returns false when there is no parent item, so a label outside a list container can only
        /// start an edit through forceEdit.
        /// </summary>
        bool IsEffectivelySelected()
        {
            if (_ParentItem is ListBoxItem lbi)
                return lbi.IsSelected;
            if (_ParentItem is HyperGridBoxItem hgbi)
                return hgbi.IsSelected;
            return false;
        }

        /// <summary>
        /// Cursor placement requested while the edit box was not yet loaded; null when nothing is
        /// pending.
        /// </summary>
        LetterPositioningMode? _PendingFocusAction;

        /// <summary>
        /// Returns early when no edit is running, so a second end trigger for the same edit does
        /// nothing.
        /// </summary>
        private void EndEdit(EditEndTrigger trigger, bool commit)
        {
            if (!Controller.IsEditing)
                return;
            Controller.IsEditing = false;

            var evt = new EditCompletedEventArgs()
            {
                Trigger = trigger
            };
            // Down moves selection by +1 and Up by -1; Enter and a suggestion committed with Enter
            // move +1 only when GoToNextItemWhenCommittingWithEnter is set; every other trigger
            // leaves it at 0.
            if (trigger == EditEndTrigger.DownKey)
                evt.ListBoxIndexDelta = 1;
            else if (trigger == EditEndTrigger.UpKey)
                evt.ListBoxIndexDelta = -1;
            else if (trigger == EditEndTrigger.EnterKey || trigger == EditEndTrigger.SuggestionEnter)
            {
                if (GoToNextItemWhenCommittingWithEnter)
                    evt.ListBoxIndexDelta = 1;
            }

            // Text is written only on a commit that changes it, so FinalTextIfCommitting stays
            // null for cancelled or unchanged edits.
            if (commit && Text != Controller.EditText)
                TextProperty.SetValueWhenLoaded(this, evt.FinalTextIfCommitting = Controller.EditText);
            // Handlers run before the selection move and can change ListBoxIndexDelta or set
            // SuppressListBoxUpdate, since both are read afterwards.
            EditCompleted?.Invoke(this, evt);


            if (!evt.SuppressListBoxUpdate)
            {
                if (WpfTreeHelper.FirstOfType<ListBox>(_ParentItem) is ListBox lb)
                {
                    // The target index is clamped to the list, so with 5 items and SelectedIndex
                    // 4, a delta of +1 gives 5, which is clamped to 4.
                    int index = lb.SelectedIndex + evt.ListBoxIndexDelta;
                    if (index < 0)
                        index = 0;
                    else if (index >= lb.Items.Count)
                        index = lb.Items.Count - 1;

                    // UpdateLayout runs before ContainerFromIndex so that a container for the
                    // target index has been generated to receive focus.
                    lb.UpdateLayout();
                    (lb.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
                }
                else if (WpfTreeHelper.FirstOfType<HyperGridBox>(_ParentItem) is HyperListBox hb)
                {
                    hb.MoveSelection(evt.ListBoxIndexDelta);
                    hb.FocusProgrammatically();
                }

            }
        }

        public event EventHandler<EditCompletedEventArgs> EditCompleted;

        /// <summary>
        /// Each setter raises PropertyChanged even when the value is unchanged, so setting
        /// IsEditing to true twice runs the content swap twice.
        /// </summary>
        public class ControllerImpl : INotifyPropertyChanged
        {
            bool _IsEditing;
            string _EditText;
            string _LabelText;
            Brush _LabelForeground;

            public event PropertyChangedEventHandler PropertyChanged;

            void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public bool IsEditing
            {
                get => _IsEditing;
                set
                {
                    _IsEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }

            public string EditText
            {
                get => _EditText;
                set
                {
                    _EditText = value;
                    OnPropertyChanged(nameof(EditText));
                }
            }

            public string LabelText
            {
                get => _LabelText;
                set
                {
                    _LabelText = value;
                    OnPropertyChanged(nameof(LabelText));
                }
            }

            public Brush LabelForeground
            {
                get => _LabelForeground;
                set
                {
                    _LabelForeground = value;
                    OnPropertyChanged(nameof(LabelForeground));
                }
            }
        }

        public class DeleteRequestedEventArgs : EventArgs
        {
            /// <summary>
            /// A DeleteRequested handler sets this to mark the Delete key as consumed on the parent
            /// item.
            /// </summary>
            public bool Handled { get; set; }
        }

        /// <summary>
        /// Public fields that EndEdit fills before raising EditCompleted and reads back afterwards,
        /// so handlers can redirect or cancel the selection move.
        /// </summary>
        public class EditCompletedEventArgs : EventArgs
        {
            public int ListBoxIndexDelta;
            public string FinalTextIfCommitting;
            public bool SuppressListBoxUpdate;
            public EditEndTrigger Trigger;
        }

        public enum EditEndTrigger
        {
            Unknown,
            LostFocus,
            UpKey,
            DownKey,
            EnterKey,
            EscapeKey,
            SuggestionEnter,
            SuggestionOther
        }

        /// <summary>
        /// Losing focus commits only when the newly focused element's nearest ListBox or
        /// HyperListBox ancestor is the same as the parent item's; if neither has one, both are
        /// null and the edit still commits. Without a parent item, the edit is discarded.
        /// </summary>
        private void EditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            bool allowChange = false;
            if (_ParentItem != null)
            {
                var listbox = WpfTreeHelper.GetVisualAncestors(_ParentItem).FirstOrDefault(d => d is ListBox || d is HyperListBox);
                if (WpfTreeHelper.GetVisualAncestors(System.Windows.Input.Keyboard.FocusedElement as DependencyObject).FirstOrDefault(d => d is ListBox || d is HyperListBox) == listbox)
                    allowChange = true;
            }
            EndEdit(EditEndTrigger.LostFocus, allowChange);
        }

        /// <summary>
        /// Enter and the arrow keys commit, and Escape discards; each is consumed so the edit box
        /// does not also act on it, while other keys pass through.
        /// </summary>
        private void EditBox_PreviewKeyDown(object sender, PreviewKeyArgs e)
        {
            switch (e.KeyCode)
            {
                case PortableKeyCode.Enter:
                    EndEdit(EditEndTrigger.EnterKey, true);
                    e.Handled = true;
                    break;
                case PortableKeyCode.Escape:
                    EndEdit(EditEndTrigger.EscapeKey, false);
                    e.Handled = true;
                    break;
                case PortableKeyCode.UpArrow:
                    EndEdit(EditEndTrigger.UpKey, true);
                    e.Handled = true;
                    break;
                case PortableKeyCode.DownArrow:
                    EndEdit(EditEndTrigger.DownKey, true);
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only a suggestion committed with the '\n' character ends the edit; other commit
        /// characters leave editing open.
        /// </summary>
        private void EditBox_SuggestionCommitted(object sender, SuggestionCommitArgs e)
        {
            if (CompleteEditOnSuggestionCommits)
                if (Controller.IsEditing && e.CommitChar == '\n')
                    EndEdit(EditEndTrigger.SuggestionEnter, true);
        }

        #endregion

        #region Component worker events

        /// <summary>
        /// The check for the current box keeps a stale Unloaded event from clearing a newer edit
        /// box's reference.
        /// </summary>
        private void EditBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_EditBox == sender)
                _EditBox = null;
        }

        /// <summary>
        /// A repeated Loaded event from the same box is ignored, so the pending focus action is
        /// applied only once, when a new box first loads.
        /// </summary>
        private void EditBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (_EditBox == sender)
                return;
            _EditBox = (SmartTextBox)sender;

            if (_EnableCompletionPopups != null)
                _EditBox.EnableCompletionPopups = _EnableCompletionPopups.Value;

            if (_PendingFocusAction is LetterPositioningMode fa)
            {
                _EditBox.FocusOnEditBox(fa);
                _PendingFocusAction = null;
            }
        }

        SmartTextBox _EditBox;

        #endregion
    }
}
