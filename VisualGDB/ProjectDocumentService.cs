using System;

/// <summary>
/// What a project implementation asks of the project that hosts it: its items' names, documents
/// and editors.
/// </summary>
public interface IProjectDocumentService
{
	string GetDisplayName(ModelItemLocation item);
	IEditorView GetEditorView(ModelItemLocation item, bool activate = false);
	void OpenDocument(ModelItemLocation item, bool attachToProject = false);
	IDocumentState GetDocumentState(ModelItemLocation item);
	void SaveUnsavedDocuments(Func<IProjectModelNode, bool> filter);
	ITextEditor OpenTextEditor(ModelItemLocation item);
}

public interface IConfigDirectoryProvider
{
	string ConfigDirectory { get; }
}
