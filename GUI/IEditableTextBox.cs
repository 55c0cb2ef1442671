/*
 * Layered contracts for editable text: IEditingState exposes IsEditing with change notification,
 * IEditableText adds a settable Text, and two further interfaces add Flag or IsSelected.
 */
using System.ComponentModel;

public interface IEditingState : INotifyPropertyChanged
{
	bool IsEditing { get; }
}

public interface IEditableText : IEditingState, INotifyPropertyChanged
{
	string Text { get; set; }
}

public interface IFlaggedEditable : IEditableText, IEditingState, INotifyPropertyChanged
{
	bool Flag { get; set; }
}

public interface ISelectableText : IEditableText, IEditingState, INotifyPropertyChanged
{
	bool IsSelected { get; set; }
}
