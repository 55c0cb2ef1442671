/*
 * Keeps the entries of an editable list as typed Item objects, one subclass per ListType, and
 * turns them back into strings through each item's ToString. Every change ends in NotifyChanged,
 * which hands the whole current string array to the change handler once construction is over. That
 * covers adding, removing and moving items, and an item's own setter calling NotifyOwner. The view
 * reports its selection through SetSelection, and the remove, move and begin-edit operations act
 * on that stored selection, while ToString joins all values with the delimiter character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Dravidor.GUI.Portable.FilesAndLists;

public class ListEditorModel : INotifyPropertyChanged
{
	public ObservableCollection<Item> Items { get { return _Items; } }
	readonly ObservableCollection<Item> _Items = new ObservableCollection<Item>();
	private readonly ListType _Type;
	private readonly char _Delimiter;
	private readonly Action<string[]> _ItemsChangeHandler;
	/// <summary>
	/// Receives the current text and the wanted relative flag, and returns the converted path, or
	/// null to keep the text as it is.
	/// </summary>
	private readonly Func<string, bool, string> _RelativePathEvaluator;
	readonly Func<string, ListEditorModel, Item.CustomItemBase> _CustomHandler;
	/// <summary>
	/// Stays false while the constructor loads items, so their setters do not report the initial
	/// values as a change.
	/// </summary>
	private bool _IsInitialized;
	private int _SelectedIndex;
	/// <summary>
	/// Last selection reported by SetSelection; null until the first call.
	/// </summary>
	Item[] _SelectedItems;

	public ListEditorModel(string[] items, ListType type, char delimiter, Action<string[]> itemsChangeHandler, Func<string, bool, string> relativePathEvaluator, Func<string, ListEditorModel, Item.CustomItemBase> customHandler)
	{
		_Type = type;
		_Delimiter = delimiter;
		_ItemsChangeHandler = itemsChangeHandler;
		_RelativePathEvaluator = relativePathEvaluator;
		_CustomHandler = customHandler;

		if (items != null)
			foreach (var item in items)
				Items.Add(Item.Create(item, this));
		_IsInitialized = true;
	}

	/// <summary>
	/// Returns null when no evaluator was given, which callers treat as keeping the old text.
	/// </summary>
	private string ReevaluatePath(string text, bool relative)
	{
		if (_RelativePathEvaluator != null)
			return _RelativePathEvaluator(text, relative);
		return null;
	}

	private void NotifyChanged()
	{
		if (_IsInitialized)
			_ItemsChangeHandler?.Invoke(GetValues());
	}

	public string[] GetValues()
	{
		return Items.Select(i => i.ToString()).ToArray();
	}

	/// <summary>
	/// The new item's own constructor setters already call NotifyChanged before it is added, so
	/// this final call is the one whose values include it. An empty entry's string depends on the
	/// type: a StringWithFlag item yields "-", a plain string item yields "".
	/// </summary>
	internal void AddNewItem()
	{
		var item = Item.Create("", this);
		item.IsEditing = true;
		Items.Add(item);
		SelectedIndex = Items.Count - 1;
		NotifyChanged();
	}

	public override string ToString()
	{
		return string.Join(new string(_Delimiter, 1), GetValues());
	}

	/// <summary>
	/// lastIndex ends as the position of the last removal, counted in the list as it was at that
	/// moment. For example, [a,b,c,d] with b and c selected removes b at 1, then c at 1, leaving
	/// [a,d] and selecting d at index 1. If nothing was removed, index 0 is selected when the list
	/// is not empty, and the change handler is called either way.
	/// </summary>
	internal void RemoveSelected()
	{
		var lastIndex = 0;
		if (_SelectedItems != null)
			foreach (var item in _SelectedItems)
			{
				var index = Items.IndexOf(item);
				if (index != -1)
				{
					Items.RemoveAt(index);
					lastIndex = index;
				}
			}
		NotifyChanged();
		if (lastIndex < Items.Count)
			SelectedIndex = lastIndex;
	}
	/// <summary>
	/// Only the first item of the stored selection enters editing; the loop breaks after one.
	/// </summary>
	internal void BeginEditSelected()
	{
		if (_SelectedItems != null)
			foreach (var item in _SelectedItems)
			{
				item.IsEditing = true;
				break;
			}
	}

	/// <summary>
	/// forward true moves selected items one step toward index 0, and false moves them toward the
	/// end. An item only moves past an unselected neighbour, so a selected block keeps its order
	/// and stops at the list edge. Example forward: [a,b,c,d] with c and d selected becomes
	/// [a,c,b,d] and then [a,c,d,b].
	/// </summary>
	internal void MoveSelected(bool forward)
	{
		var hash = new HashSet<Item>();
		if (_SelectedItems == null)
			return;
		foreach (var item in _SelectedItems)
			hash.Add(item);

		if (forward)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				var cur = Items[i];
				if (hash.Contains(cur))
				{
					if (i > 0 && !hash.Contains(Items[i - 1]))
					{
						Items.Move(i, i - 1);
					}
				}
			}
		}
		else
		{
			// Starts one before the end because the last item has no later neighbour to swap with,
			// and runs backward so a moved item is not visited again.
			for (int i = Items.Count - 2; i >= 0; i--)
			{
				var cur = Items[i];
				if (hash.Contains(cur))
					if (i < Items.Count - 1 && !hash.Contains(Items[i + 1]))
					{
						Items.Move(i, i + 1);
					}
			}
		}
		NotifyChanged();
	}

	/// <summary>
	/// selected must not be null, since OfType throws on a null source. It replaces the stored
	/// selection entirely and drops non-Item entries, and items leaving the selection also leave
	/// editing mode.
	/// </summary>
	internal void SetSelection(IList selected, IList deselected)
	{
		_SelectedItems = selected.OfType<Item>().ToArray();
		if (deselected != null)
			foreach (Item item in deselected.OfType<Item>())
				item.IsEditing = false;
	}

	public bool IsRelativeFlagList { get { return _Type == ListType.FolderWithRelFlag; } }

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Raises PropertyChanged on every set, even when the value does not change.
	/// </summary>
	public int SelectedIndex
	{
		get
		{
			return _SelectedIndex;
		}
		set
		{
			_SelectedIndex = value;
			NotifyPropertyChanged("SelectedIndex");
		}
	}


	private void NotifyPropertyChanged(string property)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
	}


	/// <summary>
	/// Moves the given items to a target index. Each removed item that sat before the target lowers
	/// the target by one, so it still points at the same place in the shorter list. The target is
	/// then clamped to the list and the items are reinserted in their order in oldItems. Example:
	/// [a,b,c,d] moving a to 3 gives target 2 and [b,c,a,d]. Does nothing when no selection has
	/// been recorded.
	/// </summary>
	public void MoveItems(IList oldItems, int index)
	{
		var movedItems = new List<Item>();
		if (_SelectedItems == null)
			return;
		foreach (Item item in oldItems.OfType<Item>().ToArray())
		{
			var idx = Items.IndexOf(item);
			if (idx >= 0)
			{
				if (index > idx)
					index--;
				Items.RemoveAt(idx);
				movedItems.Add(item);
			}
		}

		if (index < 0)
			index = 0;
		if (index > Items.Count)
			index = Items.Count;


		foreach (var item in movedItems)
		{
			Items.Insert(index++, item);
		}
		NotifyChanged();
	}

	internal bool HasEditingItem()
	{
		foreach (var i in Items)
			if (i.IsEditing)
				return true;
		return false;
	}


	/// <summary>
	/// Base for list entries: it tracks the editing state for the view and lets subclasses report
	/// value changes to the owning model through NotifyOwner. Each subclass's ToString defines the
	/// entry's stored string form.
	/// </summary>
	public abstract class Item : IEditingState, INotifyPropertyChanged
	{
		bool _IsEditing;
		readonly ListEditorModel _Impl;

		public abstract override string ToString();
		public event PropertyChangedEventHandler PropertyChanged;


		protected Item(ListEditorModel parent)
		{
			_Impl = parent;
		}

		protected void OnPropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}

		public bool IsEditing
		{
			get
			{
				return _IsEditing;
			}
			set
			{
				_IsEditing = value;
				OnPropertyChanged("IsEditing");
			}
		}

		protected void NotifyOwner()
		{
			_Impl.NotifyChanged();
		}

		/// <summary>
		/// Chooses the subclass from the parent's list type; Custom defers to the handler given to
		/// the model, and any other value throws.
		/// </summary>
		public static Item Create(string text, ListEditorModel parent)
		{
			switch (parent._Type)
			{
				case ListType.String:
					return new PlainStringItem(parent, text);
				case ListType.Variable:
					return new KeyValueItem(parent, text);
				case ListType.File:
					return new FileItem(parent, text);
				case ListType.Folder:
					return new FolderItem(parent, text);
				case ListType.FolderWithRelFlag:
					return new FolderWithRelFlagItem(parent, text);
				case ListType.StringWithFlag:
					return new StringWithFlagItem(parent, text);
				case ListType.StringWithOptionalMinus:
					return new StringWithOptionalMinusItem(parent, text);
				case ListType.Custom:
					return parent._CustomHandler(text, parent);
			}
			throw new Exception("Invalid list type: " + parent._Type.ToString());
		}

		public void BeginEdit()
		{
			IsEditing = true;
		}

		public class PlainStringItem : TextItemBase, IExpandableListEditorPlainStringItem
		{
			public PlainStringItem(ListEditorModel parent, string text) : base(parent, text) { }
		}

		public class FileItem : TextItemBase, IExpandableListEditorFileItem
		{
			public FileItem(ListEditorModel parent, string text) : base(parent, text) { }
		}

		public class FolderItem : TextItemBase, IExpandableListEditorFolderItem
		{
			public FolderItem(ListEditorModel parent, string text) : base(parent, text) { }
		}

		public class FolderWithRelFlagItem : TextItemBase, IExpandableListEditorFolderWithRelFlagItem
		{
			private bool _RequestRelativePaths;

			public FolderWithRelFlagItem(ListEditorModel parent, string text) : base(parent, text)
			{
				if (!string.IsNullOrEmpty(text))
				{
					// Text counts as relative unless it starts with a slash or backslash or has a
					// colon as its second character. Examples: C:\x and \\server give false, while
					// sub\dir gives true. Empty text takes the list's IsRelativeFlagList instead.
					_RequestRelativePaths = !text.StartsWith("/") && !text.StartsWith("\\") && (text.Length < 2 || text[1] != ':');
				}
				else
					_RequestRelativePaths = parent.IsRelativeFlagList;
			}
			public bool RequestRelativePaths
			{
				get
				{
					return _RequestRelativePaths;
				}
				// Converting the text through the evaluator keeps path and flag consistent, and a
				// null result keeps the old text. Text is set before the flag, and its setter
				// already notifies the owner.
				set
				{
					if (value == _RequestRelativePaths)
						return;
					var oldText = Text;
					Text = _Impl.ReevaluatePath(oldText, value) ?? oldText;
					_RequestRelativePaths = value;
					OnPropertyChanged("RequestRelativePaths");
				}
			}
		}

		public class StringWithFlagItem : Item, IExpandableListEditorStringWithFlagItem, IFlaggedEditable, IEditableText
		{
			private string _Text;
			private bool _Flag;

			/// <summary>
			/// A leading + sets the flag and a leading - clears it, and both signs are stripped.
			/// Text without a prefix leaves the flag false, so x is written back as -x.
			/// </summary>
			public StringWithFlagItem(ListEditorModel parent, string text) : base(parent)
			{
				if (text.StartsWith("+"))
				{
					Text = text.Substring(1);
					Flag = true;
				}
				else if (text.StartsWith("-"))
				{
					Text = text.Substring(1);
					Flag = false;
				}
				else
					Text = text;
			}
			public string Text
			{
				get
				{
					return _Text;
				}
				set
				{
					_Text = value;
					OnPropertyChanged("Text");
					NotifyOwner();
				}
			}

			public bool Flag
			{
				get
				{
					return _Flag;
				}
				set
				{
					_Flag = value;
					OnPropertyChanged("Flag");
					NotifyOwner();
				}
			}
			/// <summary>
			/// Always writes an explicit sign, + or -, before the text.
			/// </summary>
			public override string ToString()
			{
				return (Flag ? "+" : "-") + Text;
			}
		}

		public class StringWithOptionalMinusItem : Item, IExpandableListEditorStringWithOptionalMinusItem, IFlaggedEditable, IEditableText
		{
			private string _Text;
			private bool _Flag;

			/// <summary>
			/// Only a leading - clears the flag; anything else, including a leading +, is kept as
			/// text with the flag set. ToString writes - only for a cleared flag, so -x, +x and x
			/// all round-trip unchanged.
			/// </summary>
			public StringWithOptionalMinusItem(ListEditorModel parent, string text) : base(parent)
			{
				if (text.StartsWith("-"))
				{
					Text = text.Substring(1);
					Flag = false;
				}
				else
				{
					Text = text;
					Flag = true;
				}
			}
			public string Text
			{
				get
				{
					return _Text;
				}
				set
				{
					_Text = value;
					OnPropertyChanged("Text");
					NotifyOwner();
				}
			}

			public bool Flag
			{
				get
				{
					return _Flag;
				}
				set
				{
					_Flag = value;
					OnPropertyChanged("Flag");
					NotifyOwner();
				}
			}
			public override string ToString()
			{
				return (Flag ? "" : "-") + Text;
			}
		}

		public class TextItemBase : Item, IEditableText
		{
			private string _Text;

			public string Text
			{
				get
				{
					return _Text;
				}
				set
				{
					_Text = value;
					OnPropertyChanged("Text");
					NotifyOwner();
				}
			}

			public TextItemBase(ListEditorModel parent, string text) : base(parent)
			{
				Text = text;
			}

			public override string ToString()
			{
				return Text;
			}
		}

		/// <summary>
		/// Base for items made by the custom handler; subclasses supply their own ToString and any
		/// change reporting.
		/// </summary>
		public abstract class CustomItemBase : Item, ICustomItem
		{
			public CustomItemBase(ListEditorModel parent) : base(parent) { }
		}

		public class KeyValueItem : Item, IExpandableListEditorKeyValueItem
		{
			private string _Key;
			private string _Value;

			public string Key
			{
				get
				{
					return _Key;
				}
				set
				{
					_Key = value;
					NotifyOwner();
					OnPropertyChanged("Key");
				}
			}

			public string Value
			{
				get
				{
					return _Value;
				}
				set
				{
					_Value = value;
					NotifyOwner();
					OnPropertyChanged("Value");
				}
			}

			/// <summary>
			/// Splits at the first =, so A=b=c gives key A and value b=c, and text without = leaves
			/// Value null. Because ToString drops an empty value, A= is written back as A.
			/// </summary>
			public KeyValueItem(ListEditorModel parent, string text)
				: base(parent)
			{
				var idx = text.IndexOf('=');
				if (idx == -1)
					Key = text;
				else
				{
					Key = text.Substring(0, idx);
					Value = text.Substring(idx + 1);
				}
			}

			public override string ToString()
			{
				if (string.IsNullOrEmpty(Value))
					return Key;
				return Key + "=" + Value;
			}
		}
	}
}
