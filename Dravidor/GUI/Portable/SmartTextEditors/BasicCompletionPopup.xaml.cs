/*
 * Shows completion suggestions in a list inside a host popup and turns keyboard and mouse input
 * into selection changes or commit requests. The owner assigns Popup and Session, and subscribes
 * to CommitRequested to insert the chosen suggestion. Up and Down move the list selection, Escape
 * closes the popup, and Tab and Return raise CommitRequested. ControllerImpl holds a selection
 * index and a SolidMatch flag as notifying properties. It is refreshed from SuggestionResult
 * values through UpdateSelection, and SolidMatch decides whether Return commits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// A popup window that displays completion suggestions
	/// </summary>
	public partial class BasicCompletionPopup
	{
		/// <summary>
		/// The auto-complete source this popup works against; it is registered with a null default,
		/// so it stays empty until the owner assigns one.
		/// </summary>
		public static readonly TypedProperty<IAutoCompleteSource> SessionProperty = DependencyPropertyFactory<IAutoCompleteSource>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(Session), null, PropertyOptions.None);

		public IAutoCompleteSource Session
		{
			get { return SessionProperty.GetValue(this); }
			set { SessionProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Templates for rendering suggestions; null until the owner copies its own collection in.
		/// </summary>
		public static readonly TypedProperty<GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection> SuggestionTemplatesProperty = DependencyPropertyFactory<GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(SuggestionTemplates), null, PropertyOptions.None);

		public GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection SuggestionTemplates
		{
			get { return SuggestionTemplatesProperty.GetValue(this); }
			set { SuggestionTemplatesProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Default text color
		/// </summary>
		public static readonly TypedProperty<System.Windows.Media.Brush> TextForegroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(TextForeground), SystemColors.WindowTextBrush, PropertyOptions.None);

		public System.Windows.Media.Brush TextForeground
		{
			get { return TextForegroundProperty.GetValue(this); }
			set { TextForegroundProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Editor background color
		/// </summary>
		public static readonly TypedProperty<System.Windows.Media.Brush> TextBackgroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(TextBackground), SystemColors.ControlBrush, PropertyOptions.None);

		public System.Windows.Media.Brush TextBackground
		{
			get { return TextBackgroundProperty.GetValue(this); }
			set { TextBackgroundProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<System.Windows.Media.Brush> HighlightedTextForegroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(HighlightedTextForeground), SystemColors.HighlightTextBrush, PropertyOptions.None);

		public System.Windows.Media.Brush HighlightedTextForeground
		{
			get { return HighlightedTextForegroundProperty.GetValue(this); }
			set { HighlightedTextForegroundProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<System.Windows.Media.Brush> HighlightedTextBackgroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(HighlightedTextBackground), SystemColors.HighlightBrush, PropertyOptions.None);

		public System.Windows.Media.Brush HighlightedTextBackground
		{
			get { return HighlightedTextBackgroundProperty.GetValue(this); }
			set { HighlightedTextBackgroundProperty.SetValue(this, value); }
		}

		/// <summary>
		/// The hovered pair uses the same system highlight brushes as the highlighted pair, so both
		/// states look identical unless one pair is overridden.
		/// </summary>
		public static readonly TypedProperty<System.Windows.Media.Brush> HoveredTextForegroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(HoveredTextForeground), SystemColors.HighlightTextBrush, PropertyOptions.None);

		public System.Windows.Media.Brush HoveredTextForeground
		{
			get { return HoveredTextForegroundProperty.GetValue(this); }
			set { HoveredTextForegroundProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<System.Windows.Media.Brush> HoveredTextBackgroundProperty = DependencyPropertyFactory<System.Windows.Media.Brush>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(HoveredTextBackground), SystemColors.HighlightBrush, PropertyOptions.None);

		public System.Windows.Media.Brush HoveredTextBackground
		{
			get { return HoveredTextBackgroundProperty.GetValue(this); }
			set { HoveredTextBackgroundProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Defaults to 200.0.
		/// </summary>
		public static readonly TypedProperty<double> MaxListHeightProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<BasicCompletionPopup>(nameof(MaxListHeight), 200.0, PropertyOptions.None);

		public double MaxListHeight
		{
			get { return MaxListHeightProperty.GetValue(this); }
			set { MaxListHeightProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Assigned by the owner; TryHandleKey reads Popup.IsOpen first, so this must be set before
		/// any key is routed here.
		/// </summary>
		internal SelfPositioningPopup Popup
		{
			get;
			set;
		}

		/// <summary>
		/// Created once per popup and never replaced, so bindings to it stay valid for the popup's
		/// lifetime.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public BasicCompletionPopup()
		{
			InitializeComponent();
			// A preview handler runs before the ListBox's own mouse handling, which lets the click
			// code below replace the built-in selection behaviour.
			listBox.PreviewMouseDown += ListBox_PreviewMouseDown;
		}

		public event EventHandler<CommitRequestArgs> CommitRequested;

		/// <summary>
		/// Returns true when the key was consumed, so the caller marks it handled; false lets the
		/// text box process the key normally.
		/// </summary>
		public bool TryHandleKey(Key key)
		{
			if (!Popup.IsOpen)
				return false;

			//Some keys (e.g. Escape) should be allowed to close the window even if the list of suggestions is empty
			if (this.listBox.Items.Count == 0 && key != Key.Escape)
				return false;

			switch (key)
			{
			case Key.Up:
				// Clamped at the first item: from index 0 it stays 0, and from -1 (no selection)
				// it becomes 0.
				this.listBox.SelectedIndex = Math.Max(this.listBox.SelectedIndex - 1, 0);
				this.listBox.ScrollIntoView(listBox.SelectedItem);
				return true;
			case Key.Down:
				// Clamped at the last item: with 5 items, index 4 stays 4, while -1 moves to 0.
				this.listBox.SelectedIndex = Math.Min(this.listBox.SelectedIndex + 1, this.listBox.Items.Count - 1);
				this.listBox.ScrollIntoView(listBox.SelectedItem);
				return true;
			case Key.Tab:
				// Tab commits whether or not the current selection is a firm match.
				CommitRequested?.Invoke(this, new CommitRequestArgs { Key = KeyboardInputMapper.ToPortableKey(key) });
				return true;
			case Key.Return:
				// Return commits only after a firm match; otherwise it returns false so the text
				// box receives the Enter key.
				if (!Controller.SolidMatch)
					return false;
				CommitRequested?.Invoke(this, new CommitRequestArgs { Key = KeyboardInputMapper.ToPortableKey(key) });
				return true;

			case Key.Escape:
				// Only closes the popup; any session cleanup is left to whoever reacts to the
				// popup closing.
				Popup.IsOpen = false;
				return true;
				default:
					return false;
			}
		}

		private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Every mouse-down is marked handled, so the ListBox never performs its own click
			// selection; the index is set below instead.
			e.Handled = true;

			var cc = e.ClickCount;

			var item = e.OriginalSource as DependencyObject;
			// A second click commits whatever is selected, normally the item picked by the first
			// click; Key is left at its default value.
			if (cc >= 2)
			{
				CommitRequested?.Invoke(this, new CommitRequestArgs { IsDoubleClick = true });
				return;
			}

			// Walks up from the clicked element to its ListBoxItem container; a click that hits no
			// item is swallowed without changing the selection.
			foreach (var obj in WpfTreeHelper.GetVisualAncestors(item))
			{
				var lbi = obj as ListBoxItem;
				if (lbi != null)
				{
					int index = listBox.ItemContainerGenerator.IndexFromContainer(lbi);
					listBox.SelectedIndex = index;
					// A mouse pick counts as a firm match, so a later Return will commit it.
					this.Controller.SolidMatch = true;
					return;
				}
			}
		}

		public class ControllerImpl : System.ComponentModel.INotifyPropertyChanged
		{
			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

			private int _SelectedIndex;
			private bool _SolidMatch;

			public int SelectedIndex
			{
				get { return this._SelectedIndex; }
				set
				{
					// Both setters raise PropertyChanged on every assignment, even when the value
					// is unchanged.
					this._SelectedIndex = value;
					OnPropertyChanged(nameof(SelectedIndex));
				}
			}

			public bool SolidMatch
			{
				get { return this._SolidMatch; }
				set
				{
					this._SolidMatch = value;
					OnPropertyChanged(nameof(SolidMatch));
				}
			}

			private void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

			/// <summary>
			/// Copies result.CaretOffset into SelectedIndex and result.Handled into SolidMatch.
			/// </summary>
			public void UpdateSelection(SuggestionResult result)
			{
				SelectedIndex = result.CaretOffset;
				SolidMatch = result.Handled;
			}
		}
	}
}
