/*
 * Implements IPortableProjectCore on top of a PortableHost by forwarding most requests to the
 * host's services, workspace and tool window manager. It keeps its own map of open VisualGDB
 * projects keyed by project path, filled through SetDocumentRegistered and read by
 * GetTextEditorFor, GetDocumentItem and FindDocumentItem. Several members return null, false or do
 * nothing. The nested DocumentSource lists build items of the workspace's VisualGDB projects, and
 * DocumentTextEditor exposes an opened text document as ISourceCodeDocument, turning line
 * operations into range edits on the editor buffer. Progress follows whichever GDB session model
 * was last passed to BindProgressModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.ProjectSystem.VisualGDB;
using DravidorDevGUI.Debugging.ToolWindows;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using VisualGDBExtensibility.LiveWatch;

internal class DebugHostBridge : IPortableProjectCore
{
    private readonly PortableHost _Host;
    /// <summary>
    /// Keyed by ProjectPath, so registering a second project with the same path replaces the first
    /// entry.
    /// </summary>
    private Dictionary<ZalmeZa.Documents.DocumentPath, VisualGDBProject> _OpenProjects = new Dictionary<ZalmeZa.Documents.DocumentPath, VisualGDBProject>();

    /// <summary>
    /// Registers an open project under its ProjectPath, or removes that key when isOpen is false;
    /// removing a path that was never registered leaves the map unchanged.
    /// </summary>
    public void SetDocumentRegistered(VisualGDBProject project, bool isOpen)
    {
        if (isOpen)
            _OpenProjects[project.ProjectPath] = project;
        else
            _OpenProjects.Remove(project.ProjectPath);
    }

    public DebugHostBridge(PortableHost host)
    {
        _Host = host;
        DocumentSourceProvider = new DocumentSource(host);
    }

    IProgressSource _Progress;
    public IProgressSource Progress { get => _Progress; private set => _Progress = value; }

    public IEmbeddedEngineWrapper DocumentSourceProvider { get; }

    public IBSPGuiSession CurrentDocument => null;

    /// <summary>
    /// Queried from the session manager on every read rather than cached.
    /// </summary>
    public bool HasActiveSession => _Host.Workspace.GetSessionManager().HasActiveSessions();

    public event ThreadStart SessionStarting;
    public event ThreadStart SessionStopping;
    public event ThreadStart SessionResumed;

    /// <summary>
    /// Goes through the opening handler that PortableHost registers for GDBSession, whose factory
    /// also binds this bridge's Progress to the new model.
    /// </summary>
    public void ShowGdbSessionWindow(VisualGDB.GUI.Portable.Debugging.GDBSessionActivationReason? reason)
    {
        _Host.services.ToolWindowManager.RunOpeningHandler<PortableVisualGDBDebugToolWindowType, VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>(PortableVisualGDBDebugToolWindowType.GDBSession, OpeningReason.UserActivation, null);
    }

    /// <summary>
    /// Only two menu kinds are handled: MainMenu gives the default main menu,
    /// PeripheralRegisterMenu gives an opener for the Live Watch window with a preset; any other
    /// value throws NotSupportedException.
    /// </summary>
    public object GetToolWindowContent(PortableDebugMenu a)
    {
        if (a == PortableDebugMenu.MainMenu)
            return _Host.services.ToolWindowManager.GetMainMenu(MainMenuKind.Default);
        else if (a == PortableDebugMenu.PeripheralRegisterMenu)
            return _Host.services.ToolWindowManager.GetOpener(PortableDebugToolWindowType.LiveWatch, OpeningReason.UserActivation, "preset:Live Watch");
        else
            throw new NotSupportedException();
    }

    /// <summary>
    /// Derives signedness and bit width from the scalar type and submits plain-text expression
    /// metadata as a live watch update tagged "HistoricalScalar".
    /// </summary>
    public void AddHistoricalScalarWatch(string variableName, string value, ulong watchId, VisualGDBExtensibility.LiveWatch.ScalarVariableType type)
    {
        bool isSigned;
        // Only the four IntN types count as signed; unsigned, enum, Float and Double types are all
        // treated as unsigned.
        switch (type)
        {
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int8:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int16:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int32:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int64:
                isSigned = true;
                break;

            default:
                isSigned = false;
                break;
        }
        int bits;
        // Width follows the type's size, for example Enum16 gives 16 bits and Double gives 64; any
        // type not listed falls back to 32 bits.
        switch (type)
        {
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.UInt8:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int8:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Enum8:
                bits = 8;
                break;
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.UInt16:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int16:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Enum16:
                bits = 16;
                break;
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.UInt32:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int32:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Enum32:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Float:
                bits = 32;
                break;
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.UInt64:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Int64:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Enum64:
            case VisualGDBExtensibility.LiveWatch.ScalarVariableType.Double:
                bits = 64;
                break;
            default:
                bits = 32;
                break;
        }

        var request = ExpressionValue2.CreatePlainTextExpressionMetadata(variableName, watchId, bits, isSigned);
        _Host.services.TryUpdateLiveWatchItem(request, "HistoricalScalar");
    }

    public ISymbolReference FindSymbol(string project, string configuration, bool buildIfMissing = false)
    {
        return null;
    }

    /// <summary>
    /// Looks up the open project for errors.ProjectToBuild, first by the exact path and then by its
    /// directory, and returns the Scope of a new BuildWindowController for it, or null when neither
    /// lookup finds a registered project.
    /// </summary>
    public IRebuildWithAutoFixActionDescriptor GetTextEditorFor(IRerunActionDescriptor errors)
    {
        var doc = _OpenProjects.GetOrDefault(new ZalmeZa.Documents.DocumentPath(errors.ProjectToBuild, default, default));
        // The directory fallback covers a project registered under its folder rather than its file
        // path, and is skipped when ProjectToBuild is null.
        if (errors.ProjectToBuild != null && doc == null)
            doc = _OpenProjects.GetOrDefault(new ZalmeZa.Documents.DocumentPath(System.IO.Path.GetDirectoryName(errors.ProjectToBuild), default, default));
        if (doc == null)
            return null;

        return new BuildWindowController(_Host.services, errors, doc).Scope;
    }

    /// <summary>
    /// The caller owns the returned IDisposable from SetLoggingContext.
    /// </summary>
    public IDisposable BeginUndoGroup(string dir)
    {
        return _Host.services.SetLoggingContext(dir);
    }

    public void ExecuteCommand(string command)
    {
        _Host.services.GetCommandProcessor().ExecuteCommand(command, null);
    }

    /// <summary>
    /// Runs the command the same way as ExecuteCommand.
    /// </summary>
    public void ExecuteCommandLine(string command, int line, int column)
    {
        _Host.services.GetCommandProcessor().ExecuteCommand(command, null);
    }

    public void ClearState()
    {
    }

    public GDBEngineCoverageSet GetDocumentItem(string path)
    {
        // Exact path match only; yields null when no project is registered under that path.
        return _OpenProjects.GetOrDefault(new ZalmeZa.Documents.DocumentPath(path, default, default))?.Profile;
    }

    public void AddWatchExpression(string expression)
    {
        _Host.services.Workspace.DebugEnvironment.GetWatchManager().AddWatch(new WatchExpressionRequest(expression), null, null);
    }

    public string[] GetDocumentPaths()
    {
        // Returns the full path string of every document in the workspace document pool.
        return _Host.Workspace.DocumentPool.AllDocuments.ArraySelect(v => v.FullPath.FullPath);
    }

    public CppLanguageService GetCppDriver()
    {
        return _Host.cppDriver;
    }

    public void ForwardCommand(string command, string argument)
    {
        _Host.services.ForwardCommand(command, argument);
    }

    public IStatusSource GetStatusSource()
    {
        return _Host.services.Workspace.DebugEnvironment.StatusSource;
    }

    public void AttachSessionAsync(XSCTLaunchOptions launchOptions, bool interactive = false)
    {
        // Set before the GUI work is scheduled, so CanShowToolWindow in PortableHost stops hiding
        // the XSCT Session window right away.
        _Host.XsctAttached = true;
        // Interactive calls open the window as a user activation, others as an enumeration;
        // AttachSession is skipped when the opening handler returns null.
        HostHelpers.BeginInvokeOnGUI(() => _Host.services.ToolWindowManager.RunOpeningHandler<PortableVisualGDBToolWindowType, VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl>(PortableVisualGDBToolWindowType.XSCTSession, interactive ? OpeningReason.UserActivation : OpeningReason.Enumeration, null)?.AttachSession(launchOptions));
    }

    public IOutputView CreateOutputView(OutputViewKind kind, bool activate = true)
    {
        return null;
    }

    public void OpenDocuments(string[] documents)
    {
        // A null array is treated as empty, so nothing is opened.
        foreach (var doc in documents ?? Array.Empty<string>())
            _Host.services.OpenDocument(new ZalmeZa.Documents.DocumentPath(doc, default, default), null, DocumentOpenFlags.None);
    }

    /// <summary>
    /// Returns null when IsExact is set; otherwise opens the file and wraps it only if the opened
    /// object is a text document, returning null for any other kind.
    /// </summary>
    public ISourceCodeDocument GetTextBuffer(string file, int line = -1, int column = -1, HighlightLocationFlags flags = HighlightLocationFlags.None)
    {
        if (flags.HasFlag(HighlightLocationFlags.IsExact))
            return null;

        if (_Host.services.OpenDocument(new ZalmeZa.Documents.DocumentPath(file, default, default), null, DocumentOpenFlags.None) is ITextDocumentObject to)
            return new DocumentTextEditor(to);

        return null;
    }

    public string ResolveMacro(string text)
    {
        return _Host.services.Workspace.DebugEnvironment.ExpandMacros(text);
    }

    public bool TryRunAction(ThreadStart action, string title, string description, bool modal, ThreadStart onCancel)
    {
        return false;
    }

    public void SaveState(GUIFrameRenderedActions actions)
    {
        // Timestamps are refreshed on every call, while NuGet reconfiguration only runs when the
        // ReconfigureNuGetDependencies flag is present.
        _Host.services.RefreshTimestampsOnLoadTimeChanges(null);
        if (actions.HasFlag(GUIFrameRenderedActions.ReconfigureNuGetDependencies))
            _Host.services.ReconfigurePendingNuGetProjects();
    }

    public void Refresh()
    {
    }

    public void ShowOutputWindow()
    {
        _Host.services.ToolWindowManager.ShowToolWindow(CommonToolWindowType.Output, OpeningReason.UserActivation);
    }

    public void Log(string message)
    {
    }

    public GDBEngineCoverageSet FindDocumentItem(string path)
    {
        // Same exact-path lookup as GetDocumentItem.
        return _OpenProjects.GetOrDefault(new ZalmeZa.Documents.DocumentPath(path, default, default))?.Profile;
    }

    /// <summary>
    /// Points Progress at the newest model; the Disposed handler clears it only if it still holds
    /// that model's Progress, so disposing an older model does not wipe a newer one's.
    /// </summary>
    internal void BindProgressModel(VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl model)
    {
        Progress = model.Progress;
        model.Disposed += (sender, e) =>
        {
            if (Progress == model.Progress)
                Progress = null;
        };
    }

    /// <summary>
    /// Supplies GDBEngineCoverageSet items taken from the build services of the workspace's
    /// VisualGDB projects.
    /// </summary>
    private class DocumentSource : IEmbeddedEngineWrapper
    {
        private PortableHost _Host;

        public DocumentSource(PortableHost host)
        {
            _Host = host;
        }

        public ISymbolSource FindSymbolSource(SymbolQuery query)
        {
            return null;
        }

        /// <summary>
        /// Projects without a BuildService and build items of any other type are dropped by the
        /// final OfType; the query is deferred, so the workspace is re-read each time the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<GDBEngineCoverageSet> EnumerateDocuments(bool includeAll = false)
        {
            return _Host.Workspace.Documents.GetAllDocuments()
                .OfType<VisualGDBProject>()
                .Select(p => p.BuildService?.GetBuildItem())
                .OfType<GDBEngineCoverageSet>();
        }
    }

    /// <summary>
    /// Adapts an opened text document to ISourceCodeDocument; every edit goes through ApplyEdits
    /// with MatchStartLine line-break handling.
    /// </summary>
    private class DocumentTextEditor : ISourceCodeDocument
    {
        private ITextDocumentObject _Document;

        public DocumentTextEditor(ITextDocumentObject document)
        {
            _Document = document;
        }

        /// <summary>
        /// Fetched anew on each access rather than stored, so it follows the document's current
        /// editor.
        /// </summary>
        private IEditorTextBuffer Buffer => _Document.GetEditor().GetBuffer();

        /// <summary>
        /// Replaces from column 0 to the end of the line's text, so the line break after it is
        /// kept.
        /// </summary>
        public void SetLineText(int line, string text)
        {
            var lineEnd = new SourceCoordinates(line, Buffer.GetLine(line).GetLength());
            Buffer.ApplyEdits(null, new[] { new TextEdit(new SourceRange(new SourceCoordinates(line, 0), lineEnd), text, LineBreakHandling.MatchStartLine) });
        }

        public string[] GetLines()
        {
            return Buffer.GetAllLines(false);
        }

        public string GetText()
        {
            // Lines are rejoined with Environment.NewLine, whatever breaks the buffer itself uses.
            return string.Join(Environment.NewLine, GetLines());
        }

        public string GetLineContent(int line)
        {
            return TextBufferHelpers.GetText(Buffer, new SourceRange(new SourceCoordinates(line, 0), new SourceCoordinates(line, Buffer.GetLine(line).GetLength())));
        }

        public void InsertLine(int line, string text)
        {
            if (line >= Buffer.GetLineCount())
            {
                int lastLine = Math.Max(0, Buffer.GetLineCount() - 1);
                var position = new SourceCoordinates(lastLine, Buffer.GetLine(lastLine).GetLength());
                Buffer.ApplyEdits(null, new[] { new TextEdit(new SourceRange(position, position), Environment.NewLine + text, LineBreakHandling.MatchStartLine) });
            }
            else
            {
                var position = new SourceCoordinates(line, 0);
                Buffer.ApplyEdits(null, new[] { new TextEdit(new SourceRange(position, position), text + Environment.NewLine, LineBreakHandling.MatchStartLine) });
            }
        }

        public void ReplaceLines(int firstLine, int count, string[] lines)
        {
            var start = new SourceCoordinates(firstLine, 0);
            int lastLine = firstLine + count - 1;
            var end = new SourceCoordinates(lastLine, Buffer.GetLine(lastLine).GetLength());
            Buffer.ApplyEdits(null, new[] { new TextEdit(new SourceRange(start, end), string.Join(Environment.NewLine, lines), LineBreakHandling.MatchStartLine) });
        }

        public void ReplaceLine(int line, string text)
        {
            var range = new SourceRange(new SourceCoordinates(line, 0), new SourceCoordinates(line, Buffer.GetLine(line).GetLength()));
            Buffer.ApplyEdits(null, new[] { new TextEdit(range, text, LineBreakHandling.MatchStartLine) });
        }

        public void Save()
        {
            _Document.DocumentObject.Save(default(ZalmeZa.Documents.DocumentPath));
        }
    }
}
