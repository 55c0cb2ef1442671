using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Debugging;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A node of a watch tree, as the tree control shows it.
	/// </summary>
	public interface WatchNode
	{
		string Name { get; }
		string StringValue { get; }
	}

	public interface IWatchChildren
	{
		WatchNode[] Items { get; }
		event EventHandler<ArrayChangeDescriptor> ChildrenChanged;
	}

	public enum GenericChangeType
	{
		Reset,
		PartiallyChanged,
	}

	public class ArrayChangeDescriptor : EventArgs
	{
		public readonly WatchNode[] Items;
		public readonly int Index;
		public readonly GenericChangeType Kind;
		public readonly object Details;

		public ArrayChangeDescriptor(WatchNode[] items, int index, GenericChangeType kind, object details)
		{
			Items = items;
			Index = index;
			Kind = kind;
			Details = details;
		}
	}

	/// <summary>
	/// A source of watch nodes beside the watched variables (the globals, plug-ins).
	/// </summary>
	public interface ILiveWatchSource : INotifyPropertyChanged
	{
		string SourceName { get; }
		WatchNode[] Nodes { get; }
		event EventHandler NodesChanged;
		LiveWatchActivation Activation { get; set; }
		bool IsActive { get; }
		IRunningTask RunningTask { get; }
		ICommandSet CommandSet { get; }
	}

	/// <summary>
	/// Set while a view shows a source; null when none does.
	/// </summary>
	public class LiveWatchActivation
	{
	}

	public interface ICommandSet
	{
		GlobalStatus GlobalStatus { get; }
		SourceCommand[] GlobalCommands { get; }
	}

	public interface ISourceCommandHost
	{
	}

	public abstract class SourceCommand
	{
		public abstract string Label { get; }
		public abstract void Execute();
	}

	public class UserFriendlyCommand : SourceCommand
	{
		readonly Enum _Icon;
		readonly string _Label;
		readonly Action _Action;

		public UserFriendlyCommand(Enum icon, string label, Action action)
		{
			_Icon = icon;
			_Label = label;
			_Action = action;
		}

		public override string Label => _Label;

		public override void Execute() => _Action();
	}

	public interface ILiveWatchManager
	{
		ILiveWatchSource Globals { get; }
		ILiveWatchSource Plugins { get; }
		bool IsMemoryAvailable { get; }
	}

	public interface ILiveExpressionEvaluator
	{
		WatchNode EvaluateExpression(WatchExpressionRequest expression, VariableFlags flags);
	}

	public class CompletionRequest
	{
		public char UserEnteredFilter;
		public string FilterString;
	}

	public class CompletionResult
	{
	}

	public class CompletionList : CompletionResult
	{
		public readonly List<CompletionItem> Items;

		public CompletionList(List<CompletionItem> items)
		{
			Items = items;
		}
	}

	public interface ISymbolCompletionProvider
	{
		CompletionResult GetCompletions(CompletionRequest request);
	}

	public static class CodeHelpers
	{
		public static bool IsIdentifier(char c) => char.IsLetterOrDigit(c) || c == '_';
	}

	/// <summary>
	/// A watched memory range written as 0xADDRESS or 0xADDRESS:BITS (8, 16, 32 or 64 bits,
	/// little-endian).
	/// </summary>
	public partial struct ExpressionValue2
	{
		public string Expression;
		public ulong BaseAddress;
		public int BitCount;

		public bool IsLittleEndian() => true;

		public static ExpressionValue2? Create(WatchExpressionRequest request)
		{
			string text = (request.EvaluatableExpression ?? "").Trim();
			if (!text.StartsWith("0x"))
				return null;
			string[] parts = text.Split(':');
			int bits = 32;
			if (!MIValue.TryParseULong(parts[0], out ulong address) || parts.Length > 2 || parts.Length == 2 && !int.TryParse(parts[1], out bits) || bits % 8 != 0 || bits <= 0 || bits > 64)
				return null;
			return new ExpressionValue2 { Expression = text, BaseAddress = address, BitCount = bits };
		}
	}

	/// <summary>
	/// Jobs that render a status on the GUI thread.
	/// </summary>
	public class TaskScheduler
	{
		readonly Dispatcher _Dispatcher;

		public TaskScheduler(Dispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		public Refresher CreateRenderingJob(Func<StatusMessage> render, int priority)
		{
			return new Refresher(_Dispatcher, render);
		}
	}

	/// <summary>
	/// Renders a status again when asked to.
	/// </summary>
	public class Refresher : IDisposable
	{
		readonly Dispatcher _Dispatcher;
		Func<StatusMessage> _Render;

		public Refresher(Dispatcher dispatcher, Func<StatusMessage> render)
		{
			_Dispatcher = dispatcher;
			_Render = render;
		}

		public StatusMessage Status { get; private set; }

		public void UpdateStatus()
		{
			Func<StatusMessage> render = _Render;
			if (render != null)
				Status = render();
		}

		public void Dispose()
		{
			_Render = null;
		}
	}

	/// <summary>
	/// The formatting settings of the expressions of a session.
	/// </summary>
	public class SettingsProvider
	{
		public PortableValueFormattingOptions ExpressionSpec = new PortableValueFormattingOptions { PrimaryRadix = 10 };

		public PortableValueFormattingOptions GetExpressionSpec() => ExpressionSpec;
	}

	public class SessionHost
	{
	}

	public class SettingsManager
	{
		public static readonly SettingsManager Instance = new SettingsManager();
		readonly Settings _Settings = new Settings();

		public Settings GetSettings() => _Settings;

		public class Settings
		{
			public readonly EmbeddedSettings Embedded = new EmbeddedSettings();
		}

		public class EmbeddedSettings
		{
			public readonly LiveVariableSettings LiveVariables = new LiveVariableSettings();
		}

		public class LiveVariableSettings
		{
			public bool TryELFSymbolsForExpressions = true;
			public int RecentlyChangedTimeout = 1000;
		}
	}

	public enum Feature
	{
		LiveWatchPlugins,
	}

	public static class FeatureSwitches
	{
		public static readonly HashSet<Feature> Enabled = new HashSet<Feature>();

		public static bool IsEnabled(Feature feature, bool defaultValue)
		{
			lock (Enabled)
				return Enabled.Contains(feature) || defaultValue;
		}
	}

	/// <summary>
	/// Live Watch plug-ins: the ILiveWatchPlugin types of the assemblies in the LiveWatchPlugins
	/// folder beside the program.
	/// </summary>
	public static class LiveWatchPluginLoader
	{
		public static IEnumerable<ILiveWatchPlugin> LoadPlugins(string moduleFile, uint checksum)
		{
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveWatchPlugins");
			if (!Directory.Exists(folder))
				yield break;
			foreach (string file in Directory.GetFiles(folder, "*.dll"))
			{
				foreach (Type type in Assembly.LoadFrom(file).GetTypes())
				{
					if (typeof(ILiveWatchPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
						yield return (ILiveWatchPlugin)Activator.CreateInstance(type);
				}
			}
		}
	}

	/// <summary>
	/// Where the live watch writes what goes wrong in the background.
	/// </summary>
	public class DiagnosticLog
	{
		public static readonly DiagnosticLog Instance = new DiagnosticLog();

		public void Log(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}

		public void LogException(Exception exception, string message)
		{
			System.Diagnostics.Trace.WriteLine((message ?? "error") + ": " + exception);
		}
	}

	public static class ArrayExtensions
	{
		public static bool EqualContents<T>(T[] left, T[] right, IEqualityComparer<T> comparer)
		{
			if (left == null || right == null)
				return left == right;
			return left.SequenceEqual(right, comparer ?? EqualityComparer<T>.Default);
		}

		public static bool AreEqual<T>(T[] left, T[] right, IEqualityComparer<T> comparer) => EqualContents(left, right, comparer);
	}

	public class FinalizableWrapper : IDisposable
	{
		Action _Action;

		public FinalizableWrapper(Action action)
		{
			_Action = action;
		}

		public void Dispose()
		{
			System.Threading.Interlocked.Exchange(ref _Action, null)?.Invoke();
		}
	}

	public enum WatchValueKind
	{
		Default,
		Scalar,
	}

	[Flags]
	public enum TreeItemDisplayFlags
	{
		None = 0,
		HasSubItems = 1,
		IsEditable = 2,
		CanNavigate = 4,
		StatusMessage = 8,
		IsEditIntercepted = 16,
	}

	[Flags]
	public enum TreeItemRequestedFields
	{
		None = 0,
		ItemVisible = 1,
		ItemOffscreen = 2,
		ChildrenRequested = 4,
	}

	public class TreeItemRepresentationUpdatedEventArgs : EventArgs
	{
		public enum ChangeKind
		{
			DisplayedValueChanged,
			RecentlyChangedStateChanged,
			HighlightChanged,
		}

		public readonly ChangeKind Kind;
		public readonly object Details;

		public TreeItemRepresentationUpdatedEventArgs(ChangeKind kind, object details)
		{
			Kind = kind;
			Details = details;
		}
	}

	public abstract class TreeItemValueBase
	{
		public readonly TreeItemDisplayFlags Flags;
		public readonly Enum Icon;
		public readonly TreeItemValueDecoration[] Decorations;

		protected TreeItemValueBase(TreeItemDisplayFlags flags, Enum icon, TreeItemValueDecoration[] decorations)
		{
			Flags = flags;
			Icon = icon;
			Decorations = decorations;
		}

		public abstract string Text { get; }
	}

	public class TreeItemValue : TreeItemValueBase
	{
		readonly string _Text;

		public TreeItemValue(string text, TreeItemDisplayFlags flags, Enum icon, TreeItemValueDecoration[] decorations)
			: base(flags, icon, decorations)
		{
			_Text = text;
		}

		public override string Text => _Text;
	}

	/// <summary>
	/// A value that its formatter resolved from the raw memory value.
	/// </summary>
	public class DebuggerValueTreeItemValue : TreeItemValueBase
	{
		public readonly object Value;

		public DebuggerValueTreeItemValue(object value, TreeItemDisplayFlags flags, Enum icon, TreeItemValueDecoration[] decorations)
			: base(flags, icon, decorations)
		{
			Value = value;
		}

		public override string Text => Value?.ToString();
	}

	public class TreeItemValueDecoration
	{
	}

	public class DebuggerValueDecoration : TreeItemValueDecoration
	{
	}

	/// <summary>
	/// Identifies a value formatter of a plug-in and turns raw values into what it shows.
	/// </summary>
	public class LiveFormatterID
	{
		readonly string _Key;
		readonly string _DisplayName;
		readonly Func<object, object> _Resolve;

		public LiveFormatterID(string key, string displayName, Func<object, object> resolve)
		{
			_Key = key;
			_DisplayName = displayName;
			_Resolve = resolve;
		}

		public string GetKey() => _Key;
		public string GetDisplayName() => _DisplayName;
		public object ResolveValue(object rawValue) => rawValue == null ? null : _Resolve(rawValue);

		public override bool Equals(object obj) => obj is LiveFormatterID other && other._Key == _Key;
		public override int GetHashCode() => _Key?.GetHashCode() ?? 0;
	}

	public class LiveWatchFormatterWrapper : ILiveWatchFormatter
	{
		readonly LiveFormatterID _ID;

		public LiveWatchFormatterWrapper(LiveFormatterID id)
		{
			_ID = id;
		}

		public string ID => _ID.GetKey();
		public string Name => _ID.GetDisplayName();
		public LiveFormatterID GetFormatterId() => _ID;
	}

	public interface IValueFormat
	{
		string Label { get; }
		string Key { get; }
	}

	public struct DebuggerValueRef
	{
		public readonly object Value;
		public readonly object Context;

		public DebuggerValueRef(object value, object context)
		{
			Value = value;
			Context = context;
		}
	}

	public interface IValueWatcher
	{
		bool AssignValue(WatchNode node, DebuggerValueRef value);
	}

	public abstract class AsyncOperation<T>
	{
		public abstract bool IsCompleted { get; }
		public abstract T Result { get; }
	}

	public class CompletedAsyncOperation<T> : AsyncOperation<T>
	{
		readonly T _Result;

		public CompletedAsyncOperation(T result)
		{
			_Result = result;
		}

		public override bool IsCompleted => true;
		public override T Result => _Result;
	}

	public class DetailedContentDescriptor<T>
	{
	}

	public interface SourceAnnotation
	{
	}

	public class FileAnnotations : Dictionary<string, List<SourceAnnotation>>
	{
	}

	/// <summary>
	/// Shows live values beside the source lines that declare the variables.
	/// </summary>
	public class SourceAnnotationTracker
	{
		readonly Dictionary<IPinnedVariable, SourceAnnotation[]> _Annotations = new Dictionary<IPinnedVariable, SourceAnnotation[]>();

		public void RegisterAnnotations(IPinnedVariable variable, SourceAnnotation[] annotations)
		{
			lock (_Annotations)
				_Annotations[variable] = annotations;
		}
	}

	public class ExpressionNameAnnotation
	{
	}

	public class EditorFilterText
	{
		public string Text;
		public object ViewFilter;
	}

	public enum FilterMatchKind
	{
		NoMatch,
		Neutral,
		Match,
	}

	public struct FilterMatchResult
	{
		public FilterMatchKind Kind;

		public static FilterMatchResult FromKind(FilterMatchKind kind) => new FilterMatchResult { Kind = kind };
	}

	public class LiveWatchLanguageFilterRequest : LiveWatchFilterRequest
	{
		public readonly string Language;

		public LiveWatchLanguageFilterRequest(string language, string text)
		{
			Language = language;
			Filter = text;
		}
	}

	/// <summary>
	/// A filter that starts with "lang:" (such as "c:", "cpp:") is written in that language.
	/// </summary>
	public static class FilterLanguageDetector
	{
		public static string Detect(string text)
		{
			int colon = text?.IndexOf(':') ?? -1;
			if (colon <= 0 || !text.Substring(0, colon).All(char.IsLetter))
				return null;
			return text.Substring(0, colon);
		}
	}

	public interface IEditableValue
	{
		void RequestValueChange(string value, Action<Exception> onError = null);
	}

	public interface IDefinitionSource
	{
		AsyncOperation<DebuggerSourceLocation> BeginLocatingDefinition();
	}

	public interface IFormattedWatchValue
	{
		IValueFormat[] SupportedFormats { get; }
		string SelectedFormat { get; set; }
	}

	public interface IFilterableWatchNode
	{
		FilterMatchResult? GetFilterResult(EditorFilterText data);
		bool? MatchesFilter(EditorFilterText data);
	}

	public interface IHighlightableNode
	{
		bool IsHighlighted { get; }
	}

	public interface ISuspendableNode
	{
		void SetSuspended(bool suspended);
	}

	public interface IWatchedValueProvider
	{
		IDisposable AddWatcher(IValueWatcher watcher);
	}
}
