/*
 * Extends TextBox with auto-completion sessions. A session is started by an
 * ICompletionSessionStarter, looked up as a resource under CompletionProviderKey, either on
 * Ctrl+Space or when a single character is typed. Keys go first to the open popup's TryHandleKey,
 * then to PreviewEditKeyDown subscribers. Text and caret changes are passed to the session's
 * ProcessKey, and its Trigger decides whether to commit, restart or cancel. The popup is created
 * on first use and reused. Controller.CompletionSession marks the live session and is cleared on
 * commit, cancel or popup close. A character typed without keyboard focus is remembered and
 * replayed when focus returns.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Windows;
using System.Windows.Media.TextFormatting;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;
using System.IO;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class SmartTextBox : TextBox
	{
		#region Text

		/// <summary>
		/// Shadows TextBox.Text and is kept in sync with it by the two-way binding set up in the
		/// constructor; defaults to "".
		/// </summary>
		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<SmartTextBox>(nameof(Text), "", PropertyOptions.Required);

		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}

		#endregion

		/// <summary>
		/// Resource key of the session starter; null, or a key that resolves to no
		/// ICompletionSessionStarter, makes TryStartSession do nothing.
		/// </summary>
		public static readonly TypedProperty<string> CompletionProviderKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<SmartTextBox>(nameof(CompletionProviderKey), DefaultProviderKeys.DefaultCompletionProviderKey, PropertyOptions.None);

		public string CompletionProviderKey
		{
			get { return CompletionProviderKeyProperty.GetValue(this); }
			set { CompletionProviderKeyProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Passed unchanged to the provider when a session starts; null by default.
		/// </summary>
		public static readonly TypedProperty<IPathServiceLocator> CompletionProviderContextProperty = DependencyPropertyFactory<IPathServiceLocator>.RegisterFrameworkProperty<SmartTextBox>(nameof(CompletionProviderContext), null, PropertyOptions.None);

		public IPathServiceLocator CompletionProviderContext
		{
			get { return CompletionProviderContextProperty.GetValue(this); }
			set { CompletionProviderContextProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<ConditionalDataTemplateCollection> SuggestionTemplatesProperty = DependencyPropertyFactory<ConditionalDataTemplateCollection>.RegisterFrameworkProperty<SmartTextBox>(nameof(SuggestionTemplates), null, PropertyOptions.None);

		public ConditionalDataTemplateCollection SuggestionTemplates
		{
			get { return SuggestionTemplatesProperty.GetValue(this); }
			set { SuggestionTemplatesProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<System.Windows.Style> CompletionPopupStyleProperty = DependencyPropertyFactory<System.Windows.Style>.RegisterFrameworkProperty<SmartTextBox>(nameof(CompletionPopupStyle), null, PropertyOptions.None);

		public System.Windows.Style CompletionPopupStyle
		{
			get { return CompletionPopupStyleProperty.GetValue(this); }
			set { CompletionPopupStyleProperty.SetValue(this, value); }
		}

		public event EventHandler<PreviewKeyArgs> PreviewEditKeyDown;

		/// <summary>
		/// Nullable so that null can mean "not decided here"; ShouldShowCompletionPopup then falls
		/// back to ancestors that set it.
		/// </summary>
		public static readonly DependencyProperty EnableCompletionPopupsProperty = DependencyProperty.RegisterAttached("EnableCompletionPopups", typeof(bool?), typeof(SmartTextBox));

		public static bool? GetEnableCompletionPopups(DependencyObject obj) => (bool?)obj.GetValue(EnableCompletionPopupsProperty);

		public static void SetEnableCompletionPopups(DependencyObject obj, bool? value) => obj.SetValue(EnableCompletionPopupsProperty, value);

		public bool? EnableCompletionPopups
		{
			get { return (bool?)this.GetValue(EnableCompletionPopupsProperty); }
			set { this.SetValue(EnableCompletionPopupsProperty, value); }
		}

		/// <summary>
		/// Used when the popup is created and again on each ShowAt call.
		/// </summary>
		public VerticalAlignment PopupAlignment { get; set; } = VerticalAlignment.Bottom;
		
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public SmartTextBox()
		{
			LayoutMetrics.AttachKeyDownPreview(this, TextBox_PreviewKeyDown);
			this.TextChanged += TextBox_TextChanged;
			this.FocusVisualStyle = null;
			// Selection changes are passed in without change data, so the session also sees caret
			// moves that do not edit text.
			this.SelectionChanged += delegate { HandleTextEvent(); };
			// UpdateSourceTrigger.PropertyChanged pushes every keystroke into Text at once, so
			// handlers that read Text see the current content.
			this.SetBinding(TextBox.TextProperty, new Binding { Source = this, Path = new PropertyPath(nameof(Text)), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay });
			// Focus gain and loss are routed to ApplyisFocused.
			PortableSimpleControl.MonitorDirectFocus(this, ApplyisFocused);
		}

		/// <summary>
		/// The element's own value wins; otherwise the first ancestor with a non-null value
		/// decides; if nothing is set the result is true. For example, own null with parent false
		/// gives false. Any exception gives false.
		/// </summary>
		private bool ShouldShowCompletionPopup()
		{
			try
			{
				var result = this.EnableCompletionPopups;
				if (!result.HasValue)
				{
					foreach (var element in WpfTreeHelper.GetVisualAncestors(this))
					{
						// Stops at the first ancestor that supplied a value.
						if (element == null || result.HasValue)
							break;
						var v = GetEnableCompletionPopups(element);
						if (v != null)
							result = v.Value;
					}
				}
				return result != false;
			}
			catch
			{
				return false;
			}
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Handled)
			{
				if (ShouldShowCompletionPopup())
				{
					// While the popup is open, keys go only to the popup, and Ctrl+Space is not
					// checked.
					if (_Popup?.IsOpen == true)
					{
						if (_Popup.CompletionPanel.TryHandleKey(e.Key))
							e.Handled = true;
					}
					else if (e.Key == Key.Space)
					{
						if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
						{
							// '\0' starts a session with no typed character, as an explicit
							// request rather than a reaction to typing.
							TryStartSession('\0');
							e.Handled = true;
						}
					}
				}
			}
			if (!e.Handled)
			{
				// Keys not consumed above are forwarded in portable form; a subscriber setting
				// Handled suppresses the key.
				var args =  new PreviewKeyArgs() { KeyCode = KeyboardInputMapper.ToPortableKeyChord(e).Key };
				PreviewEditKeyDown?.Invoke(this, args);
				if (args.Handled)
					e.Handled = true;
			}
		}

		/// <summary>
		/// The provider may move cursorPosition through the ref argument, and the adjusted value
		/// becomes AnchorCursorPosition. The popup is created even when the provider then returns
		/// no session.
		/// </summary>
		private void TryStartSession(char insertionChar)
		{
			int cursorPosition = CaretIndex;
			if (CompletionProviderKey == null)
				return;
			if (!(this.TryFindResource(CompletionProviderKey) is ICompletionSessionStarter provider))
				return;
			// Created once and kept in _Popup for reuse.
			var popup = _Popup ?? (_Popup = CreateCompletionPopup());
			var session = provider.TryStartCompletionSession(CompletionProviderContext, this.Text, ref cursorPosition, insertionChar);
			if (session != null)
			{
				this.Controller.CompletionSession = popup.CompletionPanel.Session = session;
				if (session is IObservableSuggestionSource observableSession)
				{
					// The handler ignores notifications from sessions that are no longer the
					// current one.
					observableSession.SuggestionsChanged += (s, args) =>
					{
						if (s == (object)Controller.CompletionSession)
							popup.CompletionPanel.Controller.UpdateSelection(args.Update);
					};
				}
				// Seeds the popup selection from the session's first evaluation, with no change
				// data.
				popup.CompletionPanel.Controller.UpdateSelection(session.ProcessKey(Text ?? "", this.CaretIndex, null));
				AnchorCursorPosition = cursorPosition;

				try
				{
					// While ShowAt runs, the popup's Closed handler sees this session as the one
					// being initialized and leaves it in place; finally clears the marker
					// afterwards.
					_InitializedSession = session;
					popup.ShowAt(PopupAlignment, default(Point));
				}
				finally
				{
					_InitializedSession = null;
				}
			}
		}

		public void FocusOnEditBox(LetterPositioningMode letterPositioningMode = LetterPositioningMode.KeepSelection)
		{
			this.Focus();
			Keyboard.Focus(this);
			// A null Text counts as length 0.
			var l = this.Text?.Length ?? 0;

			switch (letterPositioningMode)
			{
			// CaretAtEnd puts the caret at the end and SelectAll selects all; other values leave the
			// selection unchanged.
			case LetterPositioningMode.CaretAtEnd:
				this.SelectionStart = l;
				SelectionLength = 0;
				break;
			case LetterPositioningMode.SelectAll:
				SelectionStart = 0;
				SelectionLength = l;
				break;
			}
		}

		public event EventHandler<TextChangeArgs> PortableTextChanged;

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Converts the WPF changes to TextChangeTriple values; TypedChar is non-zero only for
			// a single one-character insertion.
			var args = new TextChangeArgs(this, e.Changes?.Select(c => new TextChangeTriple { Offset = c.Offset, AddedLength = c.AddedLength, RemovedLength = c.RemovedLength }));
			// Reset on every edit, so only a character typed by the latest unfocused edit is
			// replayed on focus.
			_PendingCompletionChar = '\0';
			if (ShouldShowCompletionPopup())
			{
				bool wasOpen = _Popup?.IsOpen == true;
				// With the popup open and a live session, the edit goes to the session; with it
				// closed, a typed character starts one now, or later when focus returns.
				if (wasOpen && Controller.CompletionSession != null)
					HandleTextEvent(args);
				else if (!wasOpen && args.TypedChar != 0)
				{
					if (this.IsKeyboardFocusWithin)
						this.TryStartSession(args.TypedChar);
					else
						_PendingCompletionChar = args.TypedChar;
				}
			}

			PortableTextChanged?.Invoke(this, args);
		}

		private void CompletionPopup_CommitRequested(object sender, CommitRequestArgs e)
		{
			char commitChar = '\0';
			// Tab becomes '\t' and Return '\n'; any other key, including a double-click commit,
			// gives '\0'.
			switch (e.Key)
			{
			case PortableKeyCode.Tab:
				commitChar = '\t';
				break;
			case PortableKeyCode.Return:
				commitChar = '\n';
				break;
			}

			DoCommit(commitChar);
		}

		/// <summary>
		/// Inserts a suggestion into the texbox
		/// </summary>
		private void DoCommit(char commitChar)
		{
			var oldText = this.Text;
			var suggestions = Controller.CompletionSession.FilteredSuggestions;
			SuggestionCommitArgs eventArgs = null;

			var popup = _Popup;
			if (popup == null)
				return;

			// An out-of-range or negative selection commits nothing; the popup is still closed and
			// no SuggestionCommitted is raised.
			if (suggestions != null && popup.CompletionPanel.Controller.SelectedIndex >= 0 && popup.CompletionPanel.Controller.SelectedIndex < suggestions.Length)
			{
				int cursorPosition = this.CaretIndex;
				var suggestion = suggestions[popup.CompletionPanel.Controller.SelectedIndex];
				Controller.CompletionSession.InsertCharacter(ref oldText, ref cursorPosition, suggestion, commitChar);
				// Cleared before Text is assigned, so the TextChanged raised by that assignment
				// finds no session and is not fed back into completion.
				Controller.CompletionSession = null;
				eventArgs = new SuggestionCommitArgs(suggestion, commitChar);
				this.Text = oldText;
				this.CaretIndex = cursorPosition;
			}
			popup.IsOpen = false;
			if (eventArgs != null)
				SuggestionCommitted?.Invoke(this, eventArgs);
		}

		void HandleTextEvent(TextChangeArgs textChanges = null)
		{
			int cursorPosition = CaretIndex;
			if (textChanges == null)	//This is a selection event, so we do not want any interactions
			{
				// Selection events with an unchanged caret are skipped; text edits are always
				// processed.
				if (_LastReportedCursorPosition == cursorPosition)  //We get them often
					return;
			}

			var session = Controller.CompletionSession;
			var popup = _Popup;
			if (session == null || popup == null)
				return;
			_LastReportedCursorPosition = cursorPosition;
			var result = session.ProcessKey(this.Text, cursorPosition, textChanges);
			popup.CompletionPanel.Controller.UpdateSelection(result);
			switch (result.Trigger)
			{
			// Typed and Accepted both commit with the typed character; Accepted then cancels and
			// tries a fresh session right after the insertion.
			case SuggestionTrigger.Typed:
			case SuggestionTrigger.Accepted:
				DoCommit(textChanges?.TypedChar ?? '\0');
				if (result.Trigger == SuggestionTrigger.Accepted)
				{
					CancelCompletionSession();
					TryStartSession(textChanges?.TypedChar ?? '\0');
				}
				break;

			case SuggestionTrigger.Dismissed:
				CancelCompletionSession();
				// Dismissed throws the session away and immediately tries a new one with the same
				// character.
				TryStartSession(textChanges?.TypedChar ?? '\0');
				break;

			case SuggestionTrigger.Navigated:
				// Navigated only cancels.
				CancelCompletionSession();
				break;
			}
		}

		public event EventHandler<SuggestionCommitArgs> SuggestionCommitted;

		/// <summary>
		/// Gaining focus replays a pending typed character; losing it cancels an open session and
		/// raises TextBoxLostFocus. Exceptions from either path are discarded.
		/// </summary>
		private void ApplyisFocused(bool newValue)
		{
			try
			{
				if(newValue)
				{
					if (_PendingCompletionChar != '\0')
					{
						this.TryStartSession(_PendingCompletionChar);
						_PendingCompletionChar = '\0';
					}
				}
				else
				{
					if(_Popup?.IsOpen == true)
						CancelCompletionSession();
					TextBoxLostFocus?.Invoke(this, new RoutedEventArgs());
				}
			}
			catch
			{
			}
		}

		SelfPositioningPopup CreateCompletionPopup()
		{
			var p = new BasicCompletionPopup
			{
				Session = Controller.CompletionSession,
				SuggestionTemplates = this.SuggestionTemplates
			};

			p.CommitRequested += CompletionPopup_CommitRequested;
			SelfPositioningPopup popup = new SelfPositioningPopup(p, this, PopupAlignment)
			{
				Style = this.CompletionPopupStyle,
			};
			// Clears the session on close unless the closing happens while the just-initialized
			// session is being shown.
			popup.Closed += delegate
			{
				if (this.Controller.CompletionSession == _InitializedSession && _InitializedSession != null)
					return;
				Controller.CompletionSession?.ResetFilter();
				this.Controller.CompletionSession = null;
			};
			return popup;
		}

		SelfPositioningPopup _Popup;

		int _LastReportedCursorPosition;

		/// <summary>
		/// Also used on focus loss and before restarts; it is harmless when no popup or session
		/// exists.
		/// </summary>
		public void CancelCompletionSession()
		{
			var popup = _Popup;
			if (popup != null)
				popup.IsOpen = false;
			Controller.CompletionSession?.ResetFilter();
			this.Controller.CompletionSession = null;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
		}

		public event RoutedEventHandler TextBoxLostFocus;

		/// <summary>
		/// The popup gets the first chance; TryHandleKey returns false when the popup is closed,
		/// and then PreviewEditKeyDown subscribers decide.
		/// </summary>
		public bool TryConsumeEscape()
		{
			if (_Popup?.CompletionPanel.TryHandleKey(Key.Escape) == true)
				return true;
			var args = new PreviewKeyArgs { KeyCode = PortableKeyCode.Escape };
			PreviewEditKeyDown?.Invoke(this, args);
			return args.Handled;
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

			private IAutoCompleteSource _CompletionSession;

			public IAutoCompleteSource CompletionSession
			{
				get { return this._CompletionSession; }
				set
				{
					this._CompletionSession = value;
					OnPropertyChanged(nameof(CompletionSession));
				}
			}
		}

		/// <summary>
		/// False until the popup has been created.
		/// </summary>
		public bool IsPopupVisible => _Popup?.IsOpen ?? false;

		IAutoCompleteSource _InitializedSession;

		char _PendingCompletionChar;

		/// <summary>
		/// Cursor position after the provider's adjustment, recorded each time a session starts.
		/// </summary>
		internal int AnchorCursorPosition
		{
			get;
			private set;
		}
	}
}
