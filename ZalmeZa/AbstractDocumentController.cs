/*
 * Declares the contracts between an editor, its documents, views, language services, loaders and
 * sessions, plus one plain data struct, DocumentEntry. The interfaces hold no behaviour, so the
 * order of calls and any shared state are left to the implementing classes. Several interfaces
 * build on others declared elsewhere: IEditorContext extends ILineLocator, and IEditorEvents joins
 * eight base interfaces, so an implementer must satisfy all of them at once. Nullable returns, out
 * and ref parameters, and default-valued arguments show where callers may omit data and where
 * results come back through parameters.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public interface IZoomController
{
    bool IsZoomed { get; }
    void SetZoom(double zoom);
}

public interface IDocumentNamer
{
    /// <summary>
    /// name defaults to null, so callers may call NameDocument() with no argument; how a null name
    /// is handled is up to the implementation.
    /// </summary>
    IMarkerSet NameDocument(string name = null);
}

public interface IEditorContext : ILineLocator
{
    SourceCoordinates CaretPosition { get; }
    SeverityLevel Document { get; }
    IZoomController Highlighter { get; }
    GridPoint GetTokenAt(SourceCoordinates position);
    string GetSelectedText();
}

public interface ISelectionHandler
{
    void SelectRange(SourceRange range, bool extend);
}

public interface IDocumentController
{
    ISelectionState State { get; }
    void Reload();
    TextPosition Save();
    /// <summary>
    /// The typed handler's sender is IDocumentController itself, so a subscriber gets the
    /// controller without a cast.
    /// </summary>
    event MeldeTia.Tools.TypedEventHandler<IDocumentController, DiffEventArgs> Saved;
}

public interface IDocumentCollection
{
    IEnumerable<IEditorDocument> AllDocuments { get; }
    event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
}

public interface IOptionalLookup
{
    /// <summary>
    /// The nullable return lets an implementation report no result as null instead of returning a
    /// default TextPosition.
    /// </summary>
    TextPosition? TryFind(IEditorLine line);
}

public interface IEditorView
{
    int VisibleLines { get; }
    int VisibleColumns { get; }
    int LineOffset { get; set; }
    void Update(VisibilityFlags flags);
    ITextBuffer CreateEmptyDocument(IViewFactory factory);
    /// <summary>
    /// Write-only: callers can set this flag through the interface but cannot read it back.
    /// </summary>
    bool HScrollVisible { set; }
    bool NeedsLineAttributes { get; }
    /// <summary>
    /// Also write-only, like HScrollVisible, so callers that need the current value must track it
    /// themselves.
    /// </summary>
    bool HideCursor { set; }
    void RequestForcibleCursorUpdating();
    void ClearSelection(bool keepCaret);
    void OnLineLengthIncreased(int length);
    void MoveCaret(SourceCoordinates position);
    void Beep();
    /// <summary>
    /// Returns an IDisposable, so callers can wrap the tracking period in a using block and end it
    /// by disposing.
    /// </summary>
    IDisposable BeginTrackingMouse();
}

public interface IValueConverter2
{
    object Value { get; }
    string ToText(object value);
    object[] ToArray(object value);
    SourceCoordinates ToCoordinates(object value);
}

public interface IEditFilterHost : IRuleChecker
{
    NamedPair Filter { get; }
    event EventHandler Filtered;
    bool IsActive();
    void Reset();
    /// <summary>
    /// The bool? result gives three outcomes: true, false, and null for neither.
    /// </summary>
    bool? Evaluate(IPrompt prompt);
}

public interface IDocumentLoader
{
    LineRange3 Load(IEditorLine line);
    /// <summary>
    /// Comparison can yield null as well as an ordering value, so callers must handle a missing
    /// result before using the sign.
    /// </summary>
    int? Compare(double first, double second);
    /// <summary>
    /// Follows the Try pattern: the bool reports success and the two pieces come back through out
    /// parameters, which must be assigned on every return path.
    /// </summary>
    bool TryResolve(TextRange range, out TextRange before, out TextRange after);
}

public interface IDocumentPathResolver
{
    DocumentPath GetPath(int index);
}

public interface IEditorHost
{
    IRuleChecker EditFilter { get; set; }
    ZalmeZa.Editor.IUndoStateReference CreateUndoStateReference();
    /// <summary>
    /// position is an optional nullable argument; omitting it passes null rather than a default
    /// SourceCoordinates.
    /// </summary>
    void ShowContentAsPopup(PopupContent content, SourceCoordinates? position = default);
    void ShowContentAsOverlay(DefaultKind kind, IPresentableItem item);
    void SynthesizeCharEvent(char c);
    void InvalidateEverything();
}

public interface ITokenizer
{
    /// <summary>
    /// state is passed by ref, so each call can replace it and the caller can feed the updated
    /// value into the next call.
    /// </summary>
    IEnumerable<LexToken> TokenizeLine(DocumentReference request, ref IMatchableNode state);
}

public interface IViewFactory
{
    ParseResult.Entry CreateView(int index);
    void Configure(int line, int column, int length, ParseResult.Kind kind);
}

/// <summary>
/// Combines eight base interfaces with its own events, so one object serves as text editor,
/// extractor, locator and source document at once.
/// </summary>
public interface IEditorEvents : IRangeDescriber, ITextEditor, ITextExtractor, IOutlineNode, IOffsetConverter, ILineLocator, IScopeFactory2, ISourceDocument
{
    event Action<SourceCoordinates> CaretMoved;
    event EventHandler<ModeChangedEventArgs> TextChanged;
    event EventHandler<OutcomeEventArgs> SelectionChanged;
    ReviewStatus Mode { get; }
}

public interface ILanguageService2
{
    ITokenizer Tokenizer { get; }
    SourceRange GetWordExtents(SourceCoordinates position, CustomKind filter);
    /// <summary>
    /// The StringOrValue return lets an implementation answer with either a string or an
    /// EditingHandler from the same call.
    /// </summary>
    StringOrValue<EditingHandler> HandleSmartIndentation(SourceCoordinates position, string text, ZalmeZa.Editor.Interfaces.EditingParameters parameters);
    DocumentReference CreateTokenizationRequestTemplate();
    void HandleClickWithModifiers(KeyCommandEventArgs args);
}

public interface IEditorLine
{
    LineAttributes Attributes { get; set; }
    string Text { get; }
    ZalmeZa.Editor.Interfaces.TextLineStatusKind Status { get; }
    Severity2 Owner { get; }
    /// <summary>
    /// includeHidden selects whether the returned tokens also cover ones the caller would otherwise
    /// not see.
    /// </summary>
    IEnumerable<LineToken> GetTokens(bool includeHidden);
    /// <summary>
    /// Next returns another IEditorLine, so lines can be walked as a chain by following it
    /// repeatedly.
    /// </summary>
    IEditorLine Next { get; }
    TextPosition Split(int position, ExpandMode mode);
}

public interface IDiffLine
{
    ZalmeZa.Editor.Interfaces.DiffLineStatus Status { get; }
    string GetText();
}

public interface ITextTransformer
{
    string Transform(string text);
    void Apply(IAgentUploader target);
}

public interface IEditingParamsProvider
{
    ZalmeZa.Editor.Interfaces.EditingParameters GetParameters(DocumentPath path);
}

public interface ITextBlockSource
{
    MeldeTia.Text.ColoredTextBlockCollection GetBlocks();
    event EventHandler Changed;
}

public interface ICompletionHost
{
    void ShowCompletionPopup(AnchorSource anchor);
}

public interface ICharMatcher
{
    /// <summary>
    /// bool? again gives a third answer, null, next to a plain match or no-match.
    /// </summary>
    bool? Match(string text, int position, char c);
}

public interface IFocusable
{
    void Invalidate();
    void RequestFocus();
}

public interface ISessionManager : IDisposable
{
    void Open(int line, LineToken token);
    /// <summary>
    /// Second overload of Open: the same token can be opened against an IPositionMapper instead of
    /// a line number.
    /// </summary>
    void Open(IPositionMapper mapper, LineToken token);
    void Register(IDisposable item);
    void Navigate(ISelectionManager selection, SourceCoordinates position, IOptionNode options);
    void Close(IDocumentLoader loader);
    /// <summary>
    /// active defaults to true; the returned IDisposable ends the scope when disposed, which fits a
    /// using block.
    /// </summary>
    IDisposable BeginScope(bool active = true);
    void SetOptions(ReadOptions options);
    IFullSession GetState();
    void Resize(int width, int height);
}

public interface IDocumentResolver
{
    /// <summary>
    /// create is passed through to the implementation along with the path and text; what it changes
    /// depends on the resolver.
    /// </summary>
    DocumentEntry Resolve(DocumentPath path, string text, bool create);
    string Normalize(string path);
}

/// <summary>
/// As a struct it is copied field by field on assignment, but Content is an array reference, so
/// copies share the same byte array and a change through one copy shows in the other.
/// </summary>
public struct DocumentEntry
{
    public DocumentPath Path;
    public byte[] Content;
    public IRawBytesSource Metadata;
}

/// <summary>
/// Builds keyboard handlers from outline nodes; Flush is separate from Dispose, so pending work can
/// be pushed out while the builder stays usable.
/// </summary>
public interface IOutlineBuilder : IDisposable
{
    IKeyboardHandler Build(ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode node);
    void Flush();
}

public interface IOutlineProvider : IDisposable
{
    ZalmeZa.Parsing.SemanticOutline.WrappedSemanticOutline GetOutline(DocumentPath path);
    /// <summary>
    /// Takes a line number and an array of scopes and returns an array of OutlineDocument, so one
    /// call can answer for several scopes.
    /// </summary>
    OutlineDocument[] GetScopes(int line, ZalmeZa.Parsing.SemanticOutline.PersistentScope[] scopes);
    /// <summary>
    /// The strategy argument selects how the given scopes are merged into the returned MergeSet.
    /// </summary>
    MergeSet MergeCode(ZalmeZa.Parsing.SemanticOutline.CodeMergingStrategy strategy, ZalmeZa.Parsing.SemanticOutline.PersistentScope[] scopes);
}
