/*
 * A user control that shows an IProgress with its stages and, on demand, a colored log. The
 * Progress dependency property is copied into ModelImpl, which registers itself as the progress
 * log sink only while details are shown. It appends incoming log lines to an in-memory text
 * document whose tokenizer colors each line by its kind. Turning details on creates the document
 * on first use, swaps row heights, scrolls the log to the end and raises DetailLevelChanged with a
 * minimum height for the host. Stage panels are brought into view when their stage starts.
 */
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using Dravidor.Builds;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.VSEditor;
using ZalmeZa.Editor.Backend;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.Controls.Status
{
	public partial class ItemizedProgressControl : UserControl
	{
		public static readonly TypedProperty<IProgress> ProgressProperty = DependencyPropertyFactory<IProgress>.RegisterFrameworkProperty<ItemizedProgressControl>("Progress", null, PropertyOptions.None);
		private readonly AppLocator _Locator;

		public ItemizedProgressControl()
		{
			// Model is created before InitializeComponent so the markup can bind to it during
			// loading.
			Model = new ModelImpl();
			InitializeComponent();

			Model.DetailLevelChanged += Model_DetailLevelChanged;
			// _Locator finds the app from this element; it is used to dispatch the scroll and
			// bring-into-view work.
			_Locator = new AppLocator(this);
		}

		void Model_DetailLevelChanged(object sender, EventArgs e)
		{
			if (Model.ShowDetails)
			{
				var app = _Locator.App;
				if (app != null)
				{
					var doc = Model.LogDocument;
					// doc is captured before dispatch. Line index int.MaxValue places the target
					// past any real line, with the view positioned at the bottom.
					app.InvokeOnDispatcher(() => doc.GetActiveView().GoToPosition(new SourceCoordinates(int.MaxValue, 0), RequestedViewPosition.Bottom));
				}
			}
			// The minimum height is the top and bottom grid heights plus 200; for example, grids
			// of 40 and 30 give 270. It is sent whether details are being shown or hidden.
			DetailLevelChanged?.Invoke(this, new DetailLevelChangedEventArgs(Model.ShowDetails, LayoutMetrics.GetHeight(topGrid) + LayoutMetrics.GetHeight(bottomGrid) + 200));
		}

		public event EventHandler<DetailLevelChangedEventArgs> DetailLevelChanged;

		public IProgress Progress
		{
			get { return ProgressProperty.GetValue(this); }
			set { ProgressProperty.SetValue(this, value); }
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ProgressProperty.IsProperty(e.Property))
				Model.Progress = e.NewValue as IProgress;
		}

		public ModelImpl Model { get; }

		public event EventHandler CancelClicked;

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			CancelClicked?.Invoke(this, EventArgs.Empty);
		}

		private void StagePresenter_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is Panel panel && panel.DataContext is IStageContext stage)
			{
				stage.AddStartedHandler((s, args) =>
				{
					try
					{
						// Work runs later at Normal priority and only if the control is still
						// loaded and visible. The catch around it swallows any exception, so a
						// started notification does not throw back into the stage.
						_Locator.App?.Dispatcher?.BeginInvoke(new Action(() =>
						{
							if (IsLoaded && IsVisible)
								panel.BringIntoView();
						}), DelayPriority.Normal);
					}
					catch
					{
					}
				});
			}
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IProgress.IProgressListener
		{
			public ColorSourceBase TokenColors { get; } = new SimpleTokenColors();

			TextDocument2 _LogDocument;
			public TextDocument2 LogDocument
			{
				get { return _LogDocument; }
				private set
				{
					_LogDocument = value;
					OnPropertyChanged(nameof(LogDocument));
				}
			}

			IProgress _Progress;
			public IProgress Progress
			{
				get { return _Progress; }
				set
				{
					// While details are shown, the sink moves from the old progress to the new
					// one, so only the current progress writes to the log.
					if (_ShowDetails)
						_Progress?.SetLogSink(null);
					_Progress = value;
					if (_ShowDetails)
						_Progress?.SetLogSink(this);
					OnPropertyChanged(nameof(Progress));
				}
			}

			/// <summary>
			/// Caps the stage list at 150 while the log is visible; otherwise it is unlimited.
			/// </summary>
			public double MaxStageListHeight => ShowDetails ? 150 : double.MaxValue;

			bool _ShowDetails;
			public bool ShowDetails
			{
				get { return _ShowDetails; }
				set
				{
					if (value)
					{
						// The document is created once and kept across toggles, so earlier log
						// lines remain. It always exists before this model becomes a sink, which
						// AddLogEntries relies on.
						if (LogDocument == null)
						{
							TextDocument2 doc = new TextDocument2(null, new TextParameters(null), isReadOnly: false) { PretokenizeOnLoad = true };
							doc.SetInMemoryTokenizer(new SimpleBackend(this));
							LogDocument = doc;
						}
						Progress?.SetLogSink(this);
					}
					else
						Progress?.SetLogSink(null);
					// The flag is stored after the sink change and before DetailLevelChanged, so
					// handlers such as Model_DetailLevelChanged read the new value.
					_ShowDetails = value;
					DetailLevelChanged?.Invoke(this, EventArgs.Empty);

					OnPropertyChanged(nameof(ShowDetails));
					OnPropertyChanged(nameof(ProgressRowHeight));
					OnPropertyChanged(nameof(LogRowHeight));
					OnPropertyChanged(nameof(MaxStageListHeight));
				}
			}

			public event EventHandler DetailLevelChanged;

			/// <summary>
			/// Holds one kind per appended log line, in the same order. The tokenizer reads it by
			/// line index, and kind 0 means no coloring.
			/// </summary>
			List<LineKind> _LineKinds = new List<LineKind>();

			class SimpleTokenColors : ColorSourceBase
			{
				public int Generation => 0;

				public System.Windows.Media.Color? GetTokenColor(object tokenType)
				{
					if (tokenType is LineKind)
						switch ((LineKind)tokenType)
						{
							case LineKind.BuildError:
								return Colors.Red;
							case LineKind.BuildWarning:
								return Colors.DarkGoldenrod;
						}
					return null;
				}
			}

			class SimpleBackend : ITokenizerBackend, ITokenizer
			{
				private ModelImpl _ModelImpl;
				private TokenStyle[] _TokenTypes;

				public void HandleClickWithModifiers(EditorKeyboardState kbstate)
				{
				}

			    public SimpleBackend(ModelImpl model)
				{
					_ModelImpl = model;
					// Holds three styles, one for each LineKind value from 0 to 2, indexed by the
					// kind's integer value.
					_TokenTypes = new TokenStyle[3];
					for (int i = 0; i < _TokenTypes.Length; i++)
						_TokenTypes[i] = SimpleToken.Parse<LineKind>((LineKind)i);
				}

				public ITokenizer Tokenizer => this;
				public TokenizationRequest CreateTokenizationRequestTemplate() => null;

				public SourceRange GetWordExtents(SourceCoordinates position, ScintillaTextLogic.WordType ofType)
				{
					return new SourceRange();
				}

				public OperationOutcomeWithArgument<SourceRange> HandleSmartIndentation(SourceCoordinates c, string txt, EditingParameters parameters)
				{
					return new OperationOutcomeWithArgument<SourceRange>();
				}

				public IEnumerable<Token> TokenizeLine(TokenizationRequest request, ref object context)
				{
					// A line of kind 0 gets no tokens. Any other kind gets one token spanning the
					// whole line, which GetTokenColor then colors red for errors or dark goldenrod
					// for warnings.
					var lt = _ModelImpl._LineKinds.TryGet(request.LineIndex);
					if (lt != 0)
						return new Token[]
						{
							new Token(_TokenTypes.TryGet((int)lt), 0, request.TextToBeTokenized.Length, request.TextToBeTokenized)
						};
					return null;
				}
			}

			void IProgress.IProgressListener.AddLogEntries(params IProgress.ProgressLine[] entries)
			{
				// Entries are joined with newlines and a trailing newline is added; for example,
				// "a" and "b" become "a\nb\n". The text is inserted at an empty range at
				// int.MaxValue coordinates so it lands after the existing text. Kinds are appended
				// in the same order, so line indexes in the buffer match _LineKinds.
				var txt = string.Join("\n", entries.ArraySelect(x => x.Text));
				_LineKinds.AddRange(entries.ArraySelect(x => x.Kind));
				LogDocument.GetTextBuffer().ApplyReplacements(null, new[] { new TextReplacement(SourceRange.MakeEmpty(new SourceCoordinates(int.MaxValue, int.MaxValue)), txt + "\n", ReplacementFlags.None) });
			}
			/// <summary>
			/// The rows swap: with details, the log row takes the remaining space and the progress
			/// row sizes to its content.
			/// </summary>
			public GridLength ProgressRowHeight => ShowDetails ? GridLength.Auto : new GridLength(1, GridUnitType.Star);

			public GridLength LogRowHeight => ShowDetails ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
		}
	}

	public class DetailLevelChangedEventArgs : EventArgs
	{
		public bool IsDetailed;
		/// <summary>
		/// Computed from the current grid heights plus 200, whatever the detail level.
		/// </summary>
		public double MinimumDetailedHeight;

		public DetailLevelChangedEventArgs(bool isDetailed, double minimumDetailedHeight)
		{
			IsDetailed = isDetailed;
			MinimumDetailedHeight = minimumDetailedHeight;
		}
	}
}
