using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using static ZalmeZa.Editor.TextDocumentCommands;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A command node that holds command targets and gives shortcut maps over them.
	/// </summary>
	public interface ISystematicNodeHandle
	{
		IObjectRegistry GetObjectRegistry();
	}

	public interface IObjectRegistry
	{
		KeyboardShortcutHandler CreateShortcutMap(FrameworkElement element);
	}

	/// <summary>
	/// Handles the key chords of one element until it is disposed; true when a chord was handled.
	/// </summary>
	public interface KeyboardShortcutHandler : IDisposable
	{
		bool ProcessShortcut(KeyPress shortcut);
	}

	/// <summary>
	/// The editor's link to the command node that its document's host gives it (ISystematicHolder
	/// .SystematicNode). Written from AdvancedEditorPresenter's calls: the editor makes its own
	/// node below the document's, registers its command target there and takes its key chords
	/// from the node's shortcut map, which hands them to the registered targets in priority order.
	/// </summary>
	public static class EditorServices
	{
		/// <summary>
		/// The context that editor commands run in: the document's node when it runs commands.
		/// </summary>
		public static ICommandExecutor GetSelectionContext(ISystematicHolder holder) => holder?.SystematicNode as ICommandExecutor;

		/// <summary>
		/// A failure in code that the document's host plugged in; the editor keeps going.
		/// </summary>
		public static void ReportPluginException(ISystematicHolder holder, Exception ex, string description)
		{
			Trace.TraceError("{0}: {1}: {2}", holder, description, ex);
		}

		public static ICommandSource CreateChild(ICommandSource parent, string name) => new EditorCommandNode(parent, name);

		public static IDisposable RegisterCommandTarget(ISystematicNodeHandle node, ISystematicCommandTarget target, CommandTargetPriority priority)
		{
			return ((EditorCommandNode)node).Register(target, priority);
		}

		/// <summary>
		/// The editor's node: commands, queries and log settings go to the parent node, as for the
		/// panes' own nodes; the command targets registered here take the key chords.
		/// </summary>
		class EditorCommandNode : ICommandSource, ISystematicNodeHandle, IObjectRegistry
		{
			readonly ICommandSource _Parent;
			readonly string _Name;
			readonly List<KeyValuePair<ISystematicCommandTarget, CommandTargetPriority>> _Targets = new List<KeyValuePair<ISystematicCommandTarget, CommandTargetPriority>>();

			public EditorCommandNode(ICommandSource parent, string name)
			{
				_Parent = parent;
				_Name = name;
			}

			public ISystematicHolder Owner => _Parent.Owner;
			public ICommandContext Source => _Parent.Source;
			public ILogContext Parent => _Parent;
			public LogSeverity Level => _Parent.Level;
			public ICommandHost Properties => _Parent.Properties;
			public IAttachable Run(string command, ICommandHost host = null) => _Parent.Run(command, host);
			public IScopedLogContext Query(string command, ICommandHost host = null) => _Parent.Query(command, host);

			public IObjectRegistry GetObjectRegistry() => this;

			public IDisposable Register(ISystematicCommandTarget target, CommandTargetPriority priority)
			{
				var entry = new KeyValuePair<ISystematicCommandTarget, CommandTargetPriority>(target, priority);
				_Targets.Add(entry);
				return new DisposeHelper(() => _Targets.Remove(entry));
			}

			public KeyboardShortcutHandler CreateShortcutMap(FrameworkElement element) => new ShortcutMap(this);

			public override string ToString() => _Name;

			class ShortcutMap : KeyboardShortcutHandler
			{
				EditorCommandNode _Node;

				public ShortcutMap(EditorCommandNode node)
				{
					_Node = node;
				}

				public bool ProcessShortcut(KeyPress shortcut)
				{
					if (_Node == null)
						return false;
					foreach (var target in _Node._Targets.OrderByDescending(t => t.Value).Select(t => t.Key).OfType<IEditableDocument>().ToArray())
						if (KeyboardHandler.TryHandleKey(shortcut, target))
							return true;
					return false;
				}

				public void Dispose()
				{
					_Node = null;
				}
			}
		}
	}
}
