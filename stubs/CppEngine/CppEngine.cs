// Stand-in for the C/C++ code-intelligence engine (the CppProjectEngine library and its
// VisualGdbLanguageService) that part 006 is built on. The engine is outside code that no package
// serves; this file holds only the members that 006 calls, so that the CMake driver and the C/C++
// language service can be built and run. It parses and indexes nothing: the indexer keeps the
// settings it is given, the tracked documents keep their reparse state, and the dispatcher runs
// calls at once on the calling thread.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Tools;

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// What the component registry hands to a code services driver's constructor.
	/// </summary>
	public class VisualGdbLanguageServiceProps
	{
		public CppProject Project;
		public CppProjectEngine.CLion.CLionLikeWorkspaceSettings WorkspaceSettings;
		public int ConfigurationIndex;
		public DocumentLifetimes DocumentLifetimes;
	}

	/// <summary>
	/// The project as the language service reaches it.
	/// </summary>
	public interface IProjectServices
	{
	}

	public interface IMainWindowProvider
	{
		object GetMainWindow();
	}

	public interface IWindowOwner
	{
	}

	public class DocumentLifetimes
	{
	}

	public interface IIndexingSettings
	{
	}

	/// <summary>
	/// The engine's language service: it keeps the project and the settings it runs with.
	/// </summary>
	public abstract class VisualGdbLanguageService : ICodeOrganizationService, IDisposable
	{
		protected readonly IProjectServices Project;
		protected readonly ISettingsHolder Settings;
		protected readonly IWindowOwner MainWindow;

		protected VisualGdbLanguageService(IProjectServices project, DocumentLifetimes lifetimes, IWindowOwner mainWindow, ISettingsHolder settings)
		{
			Project = project;
			MainWindow = mainWindow;
			Settings = settings;
		}

		public abstract string LanguageId { get; }

		public string DisplayName => LanguageId;

		public Type TokenType => null;

		public ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineParser OutlineParser => null;

		public ILanguageService2 CreateDocumentDriver(SessionContext context, ICodeScanner scanner) => null;

		public virtual void Dispose()
		{
		}
	}

	public interface ISettingsHolder
	{
		object GetCurrent();
		void AddChangeHandler(Action handler);
	}

	/// <summary>
	/// Holds the current value of one settings type; Set runs every change handler.
	/// </summary>
	public class SettingsHolder<T> : ISettingsHolder where T : new()
	{
		T _Current = new T();
		readonly List<Action> _Handlers = new List<Action>();

		public object GetCurrent() => _Current;

		public void AddChangeHandler(Action handler) => _Handlers.Add(handler);

		public void Set(T value)
		{
			_Current = value;
			foreach (var handler in _Handlers.ToArray())
				handler();
		}
	}

	public interface IServiceHost
	{
		SettingsHolder<T> GetSettings<T>() where T : new();
	}

	public class ServiceHost : IServiceHost
	{
		readonly Dictionary<Type, object> _Settings = new Dictionary<Type, object>();

		public SettingsHolder<T> GetSettings<T>() where T : new()
		{
			if (!_Settings.TryGetValue(typeof(T), out var holder))
				_Settings[typeof(T)] = holder = new SettingsHolder<T>();
			return (SettingsHolder<T>)holder;
		}
	}

	public interface IUIDispatcher
	{
		T InvokeSync<T>(Func<T> func);
	}

	public class CallingThreadDispatcher : IUIDispatcher
	{
		public T InvokeSync<T>(Func<T> func) => func();
	}

	public interface IProjectConfiguration
	{
	}

	public interface IProjectModel
	{
		IEnumerable<object> AllDocuments { get; }
	}

	public class ProjectModel : IProjectModel
	{
		public readonly List<object> Documents = new List<object>();

		public IEnumerable<object> AllDocuments => Documents;
	}

	public class ProjectDocumentLink
	{
		public SessionContext AttachedSourceContext;
	}

	public interface IProjectIndex
	{
		bool IsUpToDate();
	}

	public class ProjectIndex : IProjectIndex
	{
		public bool UpToDate;

		public bool IsUpToDate() => UpToDate;
	}

	public interface IFileItemCollection
	{
	}

	public interface IProjectFile
	{
	}

	public interface IDocumentEditor
	{
	}

	public interface IWorkspaceDocument
	{
	}

	public static class WorkspaceActivation
	{
		public enum ActivationReason
		{
			None,
			UserAction,
		}
	}

	public class ActivationTracker
	{
		public void OnActivationChanged(IWorkspaceDocument document, ActivationState state)
		{
		}
	}

	/// <summary>
	/// Keeps the settings the language service last applied; disposing the returned handle takes
	/// them back.
	/// </summary>
	public class Indexer
	{
		public IIndexingSettings CurrentSettings { get; private set; }

		public IDisposable ApplySettings(IIndexingSettings settings)
		{
			CurrentSettings = settings;
			return new AppliedSettings(this, settings);
		}

		class AppliedSettings : IDisposable
		{
			readonly Indexer _Indexer;
			readonly IIndexingSettings _Settings;

			public AppliedSettings(Indexer indexer, IIndexingSettings settings)
			{
				_Indexer = indexer;
				_Settings = settings;
			}

			public void Dispose()
			{
				if (_Indexer.CurrentSettings == _Settings)
					_Indexer.CurrentSettings = null;
			}
		}
	}

	public class DocumentState
	{
	}

	public class ReparseableDocumentState : DocumentState
	{
		public bool IsValid { get; private set; } = true;

		public void Invalidate() => IsValid = false;
	}

	public class TrackedDocument
	{
		readonly DocumentState _State;

		public TrackedDocument(DocumentState state)
		{
			_State = state;
		}

		public DocumentState GetState() => _State;
	}

	public class FileTracker : IFileItemCollection
	{
		readonly Indexer _Indexer = new Indexer();
		public readonly List<TrackedDocument> Documents = new List<TrackedDocument>();

		public Indexer GetIndexer() => _Indexer;

		public IFileItemCollection GetSnapshot() => this;

		public IEnumerable<TrackedDocument> GetTrackedDocuments() => Documents;
	}

	/// <summary>
	/// A project as the engine sees it: its files, index, settings and the window it runs in.
	/// </summary>
	public class CppProject : IProjectServices, IMainWindowProvider, IProjectConfiguration
	{
		readonly string _FilePath;
		readonly IServiceHost _ServiceHost = new ServiceHost();
		readonly IUIDispatcher _Dispatcher = new CallingThreadDispatcher();
		readonly ActivationTracker _ActivationTracker = new ActivationTracker();
		readonly object _MainWindow;
		public readonly FileTracker FileTracker = new FileTracker();
		public readonly ProjectModel ProjectModel = new ProjectModel();
		public readonly ProjectIndex Index = new ProjectIndex();

		public CppProject(string filePath, object mainWindow)
		{
			_FilePath = filePath;
			_MainWindow = mainWindow;
		}

		public IServiceHost GetServiceHost() => _ServiceHost;

		public IProjectConfiguration GetProjectConfiguration() => this;

		public string GetFileName() => System.IO.Path.GetFileName(_FilePath);

		public string GetFilePath() => _FilePath;

		public IUIDispatcher GetDispatcher() => _Dispatcher;

		public object GetMainWindow() => _MainWindow;

		public ActivationTracker GetActivationTracker() => _ActivationTracker;
	}

	public class NavigationRequest
	{
	}

	public class NavigationSymbol
	{
		public readonly string Name;
		public readonly GeneralizedSymbolType Kind;

		public NavigationSymbol(string name, GeneralizedSymbolType kind)
		{
			Name = name;
			Kind = kind;
		}
	}

	/// <summary>
	/// A place that a go-to request can lead to.
	/// </summary>
	public class CodeNavigationTarget
	{
		public readonly NavigationSymbol Symbol;
		public readonly string FilePath;
		public readonly int Line;

		public CodeNavigationTarget(NavigationSymbol symbol, string filePath, int line)
		{
			Symbol = symbol;
			FilePath = filePath;
			Line = line;
		}

		public string GetDisplayText() => $"{Symbol.Name} ({System.IO.Path.GetFileName(FilePath)}:{Line + 1})";
	}

	public static class SymbolIcons
	{
		public static object GetIcon(GeneralizedSymbolType kind) => kind;
	}

	public interface ISelectionDialogItem
	{
		Enum Icon { get; }
		string Text { get; }
	}

	/// <summary>
	/// Asks the user to pick one item from a list; null when the dialog is closed without a choice.
	/// </summary>
	public static class ItemSelectionDialog
	{
		public static T SelectItem<T>(IWindowOwner owner, string title, string prompt, T[] items) where T : class, ISelectionDialogItem
		{
			var list = new ListBox { ItemsSource = items, DisplayMemberPath = nameof(ISelectionDialogItem.Text), Height = 200, SelectedIndex = 0 };
			var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(0, 8, 8, 0) };
			var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(0, 8, 0, 0) };
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
			var panel = new StackPanel { Margin = new Thickness(8), Children = { new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 8) }, list, buttons } };
			var window = new Window { Title = title, Content = panel, Width = 400, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner as Window };
			ok.Click += (s, e) => window.DialogResult = true;
			list.MouseDoubleClick += (s, e) => window.DialogResult = true;
			return window.ShowDialog() == true ? list.SelectedItem as T : null;
		}
	}
}

namespace CppProjectEngine.Settings
{
	/// <summary>
	/// The settings the C/C++ language service pushes to the engine's indexer.
	/// </summary>
	public class CppLanguageServiceSettings : IIndexingSettings
	{
	}
}

namespace CppProjectEngine.CLion
{
	/// <summary>
	/// The documents of a workspace, each with one entry per project configuration.
	/// </summary>
	public class CLionLikeWorkspaceSettings
	{
		readonly Dictionary<string, WorkspaceDocument> _Documents = new Dictionary<string, WorkspaceDocument>(StringComparer.OrdinalIgnoreCase);

		public void AddDocument(string path, WorkspaceDocument document) => _Documents[path] = document;

		public WorkspaceDocument FindDocument(DocumentPath path) => _Documents.TryGetValue(path.FullPath, out var document) ? document : null;
	}

	public class WorkspaceDocument
	{
		public readonly object[] Configurations;

		public WorkspaceDocument(params object[] configurations)
		{
			Configurations = configurations;
		}

		public object ForConfiguration(int index) => index >= 0 && index < Configurations.Length ? Configurations[index] : null;
	}

	public class CodeFileDocument
	{
		readonly IDocumentEditor _Editor;

		public CodeFileDocument(IDocumentEditor editor)
		{
			_Editor = editor;
		}

		public IDocumentEditor GetEditor() => _Editor;
	}
}
