using System.ComponentModel;
using ZalmeZa.Documents;

/// <summary>
/// A document open in the IDE: its path, the project it was opened for, and whether it has
/// unsaved changes.
/// </summary>
public abstract class DocumentBase : IDocument, IOpenDocument, INotifyPropertyChanged
{
	readonly IAttachable _CommandOwner;

	protected DocumentBase()
	{
	}

	/// <summary>
	/// A document shown in a view of its own (such as disassembly) takes its commands from owner.
	/// </summary>
	protected DocumentBase(IAttachable owner)
	{
		_CommandOwner = owner;
	}

	public ICommandSource SystematicNode => _CommandOwner;

	public virtual void Dispose()
	{
	}

	public DocumentPath FullPath { get; protected set; }
	public IDocumentOwner Owner { get; internal set; }
	public bool IsUnsaved { get; protected set; }
	public IAttachedSourceContext AttachedSourceContext => null;

	public virtual ITextEditor GetTextEditor() => null;

	/// <summary>
	/// Writes the document; a default path saves to its current location.
	/// </summary>
	public virtual void Save(DocumentPath path)
	{
	}

	public event PropertyChangedEventHandler PropertyChanged;

	protected void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
