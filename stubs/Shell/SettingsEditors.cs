// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its settings editors, which show an object's public fields as a tree of settings and write the
// values that the user changed back on Save, with only the members that 001 calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

public delegate void EventHandler2<T>(T sender, EventArgs e);

/// <summary>
/// A status that an editor shows while its content loads; a negative progress is indeterminate.
/// </summary>
public class GlobalStatus
{
	public readonly string Text;
	public readonly double Progress;

	public GlobalStatus(string text, double progress)
	{
		Text = text;
		Progress = progress;
	}

	public GlobalStatus(MeldeTia.StatusReportType kind, string text, object details)
	{
		Kind = kind;
		Text = text;
		Progress = -1;
	}

	public readonly MeldeTia.StatusReportType Kind;
}

public partial class SettingsTree
{
	/// <summary>
	/// One setting, or a group of settings, of an object shown in a settings editor.
	/// </summary>
	public class NodeBase
	{
		public readonly string Name;
		readonly object _Owner;
		readonly FieldInfo _Field;
		string _PendingValue;

		public NodeBase(string name, object owner, FieldInfo field, NodeBase[] children)
		{
			Name = name;
			_Owner = owner;
			_Field = field;
			Children = children;
		}

		public NodeBase[] Children { get; }

		public bool IsEditable => _Field != null && Children == null;

		public string Value => _PendingValue ?? _Field?.GetValue(_Owner)?.ToString();

		public bool IsModified => _PendingValue != null;

		public NodeBase Find(string path)
		{
			var node = this;
			foreach (var name in path.Split('/'))
				node = node?.Children?.FirstOrDefault(c => c.Name == name);
			return node;
		}

		/// <summary>
		/// The value is kept until the editor saves.
		/// </summary>
		public void Edit(string value)
		{
			if (!IsEditable)
				throw new InvalidOperationException(Name + " is not an editable setting");
			_PendingValue = value;
		}

		public void Apply()
		{
			if (_PendingValue != null)
			{
				_Field.SetValue(_Owner, TypeDescriptor.GetConverter(_Field.FieldType).ConvertFromInvariantString(_PendingValue));
				_PendingValue = null;
			}
			foreach (var child in Children ?? new NodeBase[0])
				child.Apply();
		}
	}
}

/// <summary>
/// Makes settings nodes from an object's public fields: a string, number, enum or boolean field is
/// a setting, and any other field holding an object is a group.
/// </summary>
public static class PropertyTreeBuilder
{
	public static SettingsTree.NodeBase BuildRoot(object root) => new SettingsTree.NodeBase(root?.GetType().Name, root, null, root == null ? new SettingsTree.NodeBase[0] : BuildChildren(root));

	public static SettingsTree.NodeBase[] BuildNodes(object[] items, bool expand) => items.Select(i => new SettingsTree.NodeBase(i.GetType().Name, i, null, expand ? BuildChildren(i) : null)).ToArray();

	static SettingsTree.NodeBase[] BuildChildren(object owner)
	{
		var nodes = new List<SettingsTree.NodeBase>();
		foreach (var field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			object value = field.GetValue(owner);
			if (IsSetting(field.FieldType))
				nodes.Add(new SettingsTree.NodeBase(field.Name, owner, field, null));
			else if (value != null && !(value is System.Collections.IEnumerable))
				nodes.Add(new SettingsTree.NodeBase(field.Name, value, field, BuildChildren(value)));
		}
		return nodes.ToArray();
	}

	static bool IsSetting(Type type)
	{
		type = Nullable.GetUnderlyingType(type) ?? type;
		return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid);
	}
}

/// <summary>
/// The children of a tree node that come from a settings source.
/// </summary>
public class ChildSourceBase
{
}

/// <summary>
/// The model of a settings editor as its view shows it.
/// </summary>
public class SettingsEditorModel
{
	public string Title;
	public GlobalStatus LoadStatus;
	public SettingsTree.NodeBase Root;
}

public class SettingsEditorView
{
	public readonly SettingsEditorModel Model = new SettingsEditorModel();

	public event EventHandler LocateItem;

	public void RequestLocateItem() => LocateItem?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// An editor that shows a tree of settings and writes the edited values back on Save.
/// </summary>
public abstract class SettingsTreeEditorBase : DockedEditorBase, IEmbeddedEditor
{
	protected SettingsTreeEditorBase(EditorContext context, object pageSelection) : base(context)
	{
	}

	public SettingsEditorView Editor { get; } = new SettingsEditorView();

	public string DocumentMoniker { get; protected set; }

	public abstract string Title { get; }

	protected void LoadTree(SettingsTree.NodeBase root) => Editor.Model.Root = root;

	public virtual void Save() => Editor.Model.Root?.Apply();
}
