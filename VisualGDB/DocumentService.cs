/*
 * Maps project model item locations onto the host's document system. Each method first turns the
 * item into a document path through the project, then asks the host core to title, open, track or
 * save the document at that path. Opening can attach the project as the document owner. The
 * editor-view and text-editor methods open the document, look it up among the open documents, and
 * throw if no text editor has appeared. Saving walks every open document and saves the unsaved
 * ones, optionally only those whose path maps to a project node the filter accepts.
 */
using System;

internal class DocumentService : IProjectDocumentService, IConfigDirectoryProvider
{
    VisualGDBProject _Project;
    readonly HostServices _Services;

    public DocumentService(VisualGDBProject project, HostServices services)
    {
        _Project = project;
        _Services = services;
    }

    public string ConfigDirectory => _Services.Core.Shell.GetConfigurationDirectory().GetFullPath();

    public string GetDisplayName(ModelItemLocation item)
        => _Services.Core.GetDocumentTitle(_Project.CreateItemPath(item), -1);

    public IEditorView GetEditorView(ModelItemLocation item, bool activate = false)
    {
        ZalmeZa.Documents.DocumentPath path = _Project.CreateItemPath(item);
        // The factory is what GetOrCreateView calls to build a missing view. It opens the document
        // attached to the project and returns its text editor. A document that opened without
        // showing up as open makes it throw.
        return _Services.Core.GetEditorManager().GetOrCreateView(path, () =>
        {
            OpenDocument(item, true);
            ITextEditor editor = ((IOpenDocument)_Services.Core.Documents.PeekDocumentIfOpen(path))?.GetTextEditor();
            if (editor == null)
                throw new Exception(string.Format("{0} did not trigger the opened event", path));
            return editor;
        });
    }

    public void OpenDocument(ModelItemLocation item, bool attachToProject = false)
    {
        ZalmeZa.Documents.DocumentPath path = _Project.CreateItemPath(item);
        // Without attachToProject, the document opens with no owner.
        IDocumentOwner owner = null;
        if (attachToProject)
            owner = _Project;
        _Services.OpenFile(path, owner, DocumentOpenMode.Normal);
    }

    public IDocumentState GetDocumentState(ModelItemLocation item)
    {
        ZalmeZa.Documents.DocumentPath path = _Project.CreateItemPath(item);
        // Both callbacks are lambdas, so the title and the open check are computed each time the
        // state asks, not once here.
        return _Services.Core.GetEditorManager().CreateDocumentState(path,
            () => GetDisplayName(item),
            () => _Services.Core.Documents.PeekDocumentIfOpen(path) != null);
    }

    public void SaveUnsavedDocuments(Func<IProjectModelNode, bool> filter)
    {
        foreach (DocumentBase document in _Services.Core.Documents.AllDocuments)
        {
            if (!((IOpenDocument)document).IsUnsaved)
                continue;

            // A null filter saves every unsaved document, including ones outside this project.
            // With a filter, documents whose path has no project node are skipped.
            if (filter != null)
            {
                ProjectNode node = _Project.FindNode(((IOpenDocument)document).FullPath);
                if (node == null || !filter(node.Node))
                    continue;
            }
            document.Save(default(ZalmeZa.Documents.DocumentPath));
        }
    }

    public ITextEditor OpenTextEditor(ModelItemLocation item)
    {
        ZalmeZa.Documents.DocumentPath path = _Project.CreateItemPath(item);
        // Same sequence as the view factory in GetEditorView, minus the editor manager: the
        // document is opened attached to the project and its editor is read back at once.
        OpenDocument(item, true);
        ITextEditor editor = ((IOpenDocument)_Services.Core.Documents.PeekDocumentIfOpen(path))?.GetTextEditor();
        if (editor == null)
            throw new Exception(string.Format("{0} did not trigger the opened event", path));
        return editor;
    }
}
