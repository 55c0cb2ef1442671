/*
 * Holds the records that carry parsed build-log messages, source locations, matched text spans,
 * code snippets and outline events, plus a few helpers built on them. A parsed BuildMessage2 can
 * be copied into a BuildMessageSlot, turned into an ActionableReference, or printed with its
 * related locations and notes. BuildCounters tallies message types and formats one summary line
 * for a build step. AttachMetadata keeps only the snippets whose JSON metadata parses into a
 * dictionary and pairs each snippet with that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalmeZa.Parsing.BuildLog;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Commands;
using MeldeTia;
using MeldeTia.Tools;
using JSONObject = ZalmeZa.FileFormats.JSONObject;

/// <summary>
/// Pairs a parser with an array of PlannedQuote nodes; the ISourceProvider Source getter returns
/// null, so callers get no report sink from a binding.
/// </summary>
public class ParserBinding : ISourceProvider
{
	public readonly ISemanticOutlineParser Parser;
	public readonly PlannedQuote[] Nodes;
	public ParserBinding(ISemanticOutlineParser parser, PlannedQuote[] nodes)
	{
		Parser = parser;
		Nodes = nodes;
	}
	public IReportSink Source {
		get {
			return null;
		}
	}
}
public class ActionStore
{
	/// <summary>
	/// Appends without checking for an existing equal entry, so duplicates are kept in the order
	/// they were recorded.
	/// </summary>
	public void Record(string languageId, DriverSpecificSymbolID symbolId, PanelLayoutKind action)
	{
		Actions.Add(new StoredAction(languageId, symbolId, action));
	}
	public readonly List<StoredAction> Actions = new List<StoredAction>();
	public ActionStore()	{ }
	/// <summary>
	/// Value type with equality over all three members; GetHashCode mixes the same three fields in
	/// order, so values that are equal also hash equal.
	/// </summary>
	public struct StoredAction : IEquatable<StoredAction>
	{
		public StoredAction(string languageId, DriverSpecificSymbolID symbolId, PanelLayoutKind action)
		{
			this.LanguageId = languageId;
			SymbolId = symbolId;
			Action = action;
		}
		public string LanguageId { get; set; }
		public DriverSpecificSymbolID SymbolId { get; set; }
		public PanelLayoutKind Action { get; set; }
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("StoredAction");
			sb.Append(" { ");
			// printMembers always returns true, so the text always ends with a space before the
			// closing brace, as in "StoredAction { LanguageID = x, ID = y, Action = z }".
			if (printMembers(sb))
				sb.Append(' ');
			sb.Append('}');
			return sb.ToString();
		}
		private bool printMembers(StringBuilder builder)
		{
			builder.Append("LanguageID = ");
			// The object overload is used, and a null LanguageId adds nothing after "LanguageID =
			// ".
			builder.Append((object)LanguageId);
			builder.Append(", ID = ");
			builder.Append(SymbolId.ToString());
			builder.Append(", Action = ");
			builder.Append(Action.ToString());
			return true;
		}
		public static bool IsNotEqual(StoredAction left, StoredAction right)		{ return !AreEqual(left, right); }
		public static bool AreEqual(StoredAction left, StoredAction right)		{ return left.Equals(right); }
		public override int GetHashCode()		{ return (EqualityComparer<string>.Default.GetHashCode(LanguageId) * -1521134295 + EqualityComparer<DriverSpecificSymbolID>.Default.GetHashCode(SymbolId)) * -1521134295 + EqualityComparer<PanelLayoutKind>.Default.GetHashCode(Action); }
		public override bool Equals(object obj)		{ return obj is StoredAction && Equals((StoredAction)obj); }
		/// <summary>
		/// The string comparer is case-sensitive and treats two null LanguageIds as equal.
		/// </summary>
		public bool Equals(StoredAction other)		{ return EqualityComparer<string>.Default.Equals(LanguageId, other.LanguageId) && EqualityComparer<DriverSpecificSymbolID>.Default.Equals(SymbolId, other.SymbolId) && EqualityComparer<PanelLayoutKind>.Default.Equals(Action, other.Action); }
		public void Deconstruct(out string languageId, out DriverSpecificSymbolID symbolId, out PanelLayoutKind action)
		{
			languageId = this.LanguageId;
			symbolId = this.SymbolId;
			action = this.Action;
		}
	}
}

public struct NamePair
{
	public readonly string Key;
	public readonly string Value;
	public NamePair(string key, string value)
	{
		Key = key;
		Value = value;
	}
}

public class OutlineException : Exception
{
	public OutlineException(string message) : base(message)		{ }
}

[Serializable]
public struct CompilerDiagnostic
{
	public string File;
	public string Message;
	public CommandLineAction Action;
	public string Code;
	public Options Context;
	/// <summary>
	/// Returns Message only when Code is exactly "GCCLD" (case-sensitive); any other code,
	/// including null, gives null.
	/// </summary>
	public string Detail   {
		get {
			if (Code == "GCCLD")
				return Message;
			return null;
		}
	}
}

public struct BuildMessageSlot
{
	public ParsedBuildMessageType MessageType;
	public string Text;
	public SourceLocation Location;
	public void Set(ParsedBuildMessageType type, string message, SourceLocation fileLocation)
	{
		this.MessageType = type;
		Text = message;
		Location = fileLocation;
	}
	public void SetFrom(BuildMessage2 message)
	{
		Set(message.MessageType, message.Message, message.Location);
	}
}
public struct LocationNote : IPresentableLocationRecord
{
	public PriorityLevel Role;
	public SourceLocation Location;
	public string Detail;
	public string Symbol;
	/// <summary>
	/// Each phrase ends with a space so ToString can concatenate it directly; Role In with Detail
	/// "foo" gives "in foo", and an unlisted role gives just the Detail.
	/// </summary>
	public string Prefix   {
		get {
			switch (Role)
			{
			case PriorityLevel.RequiredFrom  :
				return "required from ";
			case PriorityLevel.In  :
				return "in ";
			case PriorityLevel.FirstDeclared  :
				return "first declared ";
			default  :
				return "";
			}
		}
	}
	public string Describe()
	{
		// Prints the Role enum name rather than Prefix, so this is the verbose form used by
		// BuildMessage2.AppendTo.
		return string.Format("{0} {1} {2} {3}", Role, Location.ToLocationString(), Symbol, Detail);
	}
	public override string ToString()
	{
		return Prefix + Detail;
	}
}
[Serializable]
public struct BuildMessage2
{
	public ParsedBuildMessageType MessageType;
	public TraceOptions Source;
	public string Message;
	public string Project;
	public string Subcategory;
	public SourceLocation Location;
	public SourceLocation[] Related;
	public LocationNote[] Notes;
	public override string ToString()
	{
		return string.Format("[{0}] {1}", MessageType, Message);
	}
	/// <summary>
	/// Note and any other message type map to Info; only Error and Warning keep their own level.
	/// </summary>
	public LogLineKind Severity	{
		get {
			switch (MessageType)
			{
			case ParsedBuildMessageType.Error  :
				return LogLineKind.Error;
			case ParsedBuildMessageType.Warning  :
				return LogLineKind.Warning;
			default  :
				return LogLineKind.Info;
			}
		}
	}
	/// <summary>
	/// Copies only the primary location and text; Related and Notes are not carried over, and any
	/// type other than Error or Warning becomes Unknown.
	/// </summary>
	public ActionableReference ToReference()
	{
		var value = new ActionableReference();
		value.Path = Location.Path;
		value.Location = Location.Coordinates;
		value.Text = Message;
		switch (MessageType)
		{
		case ParsedBuildMessageType.Error  :
			value.Kind = ActionableReferenceKind.Error;
			break;
		case ParsedBuildMessageType.Warning  :
			value.Kind = ActionableReferenceKind.Warning;
			break;
		default  :
			value.Kind = ActionableReferenceKind.Unknown;
			break;
		}
		return value;
	}
	public void AppendTo(StringBuilder sb)
	{
		// The header line is followed by one tab-indented line per related location and then one
		// per note.
		sb.AppendLine(string.Format("[{0} {1} {2} {3}] {4}", MessageType, Project, Subcategory, Location.ToLocationString(), Message));
		foreach (var v in MeldeTia.Tools.DataExtensions.EnsureNotNull(Related))
			sb.AppendLine("\t" + v.ToLocationString());
		foreach (var v in MeldeTia.Tools.DataExtensions.EnsureNotNull(Notes))
			sb.AppendLine("\t" + v.Describe());
	}
}
[Serializable]
public struct SourceLocation : IPresentableLocationRecord
{
	public readonly DocumentPath Path;
	public readonly string Label;
	public readonly SourceCoordinates Coordinates;
	/// <summary>
	/// Validity rests on Path alone; Label and Coordinates are not checked.
	/// </summary>
	public bool IsValid	{
		get {
			return Path.IsValid;
		}
	}
	public SourceLocation(DocumentPath path, string label, int line, int pos = 0)
	{
		Path = path;
		Label = label;
		Coordinates = new SourceCoordinates(line, pos);
	}
	public string ToLocationString()
	{
		return string.Format("{0}:{1}:{2}", Path.FullPath, Coordinates.Line, Coordinates.CharOffset);
	}
	public override string ToString()
	{
		return string.Format("{0}:{1}", Path.FileName, Coordinates.Line + 1);
	}
}
[Serializable]
public struct MessageSpan
{
	public readonly string Text;
	public LogLineKind Severity;
	public SourceLocation Location;
	public int Start;
	public int Length;
	public string Describe()
	{
		return string.Format("[{0} {1} {2}..{3}] {4}", Severity, Location.ToLocationString(), Start, Start + Length, Text);
	}
	public MessageSpan(string txt, LogLineKind level = LogLineKind.Info, SourceLocation file = default(SourceLocation))
	{
		// Null text becomes an empty string, so Describe and ToString never return null from Text.
		Text = txt ?? "";
		Severity = level;
		Location = file;
		Start = Length = 0;
	}
	/// <summary>
	/// Start and Length come from the one regex group, so the span covers exactly that match.
	/// </summary>
	public MessageSpan(string txt, LogLineKind level, SourceLocation file, BasicRegexGroup m) : this (txt, level, file)
	{
		Start = m.Index;
		Length = m.Length;
	}
	/// <summary>
	/// Stretches Length to the end of the last non-empty group among the next additionalGroups
	/// after groupStart; with group 1 at Index 4 Length 3 and group 2 at Index 10 Length 2, Length
	/// becomes 8, and an empty group 3 leaves it there. The array must hold at least groupStart +
	/// additionalGroups + 1 groups.
	/// </summary>
	public MessageSpan(string txt, LogLineKind level, SourceLocation file, BasicRegexGroup[] groups, int groupStart, int additionalGroups) : this (txt, level, file, groups[groupStart])
	{
		for (var i = 0; i < additionalGroups; i++)
			if (groups[groupStart + 1 + i].Length > 0)
				Length = groups[groupStart + 1 + i].Index + groups[groupStart + 1 + i].Length - Start;
	}
	public override string ToString()
	{
		return Text;
	}
}
public class BuildMessageBase
{
	public List<SourceLocation> Locations;
	public List<LocationNote> Notes;
	/// <summary>
	/// Assigns null instead of clearing, so anything still holding the old lists keeps their
	/// contents.
	/// </summary>
	public virtual void Reset(BuildMessage2 parsedMessage)
	{
		Locations = null;
		Notes = null;
	}
}
public struct ParseTables
{
	public readonly IPriorityResolver[] Scopes;
	public readonly IRegisterReader[] Symbols;
	public ParseTables(IPriorityResolver[] scopes, IRegisterReader[] symbols)
	{
		this.Scopes = scopes;
		Symbols = symbols;
	}
}
/// <summary>
/// The readonly fields stop reassignment only; the Extras list and the arrays are shared references
/// whose contents can still change.
/// </summary>
public struct SourceSnapshot
{
	public readonly Snippet[] Snippets;
	public readonly int Depth;
	public readonly List<Snippet> Extras;
	public readonly PersistentScope[] Scopes;
	public SourceSnapshot(Snippet[] snippets, int depth, List<Snippet> extras, PersistentScope[] scopes)
	{
		Snippets = snippets;
		Depth = depth;
		Extras = extras;
		Scopes = scopes;
	}
}
/// <summary>
/// Immutable once built; Error defaults to null when no exception is passed.
/// </summary>
public class ParseRequest
{
	public readonly DocumentPath SourcePath;
	public readonly ISourceProvider Owner;
	public readonly string Description;
	public readonly string[] Tags;
	public readonly bool IsCached;
	public readonly int Priority;
	public readonly Exception Error;
	public readonly string Name;
	public ParseRequest(DocumentPath sourcePath, ISourceProvider owner, string name, string description, string[] tags, bool isCached, int priority, Exception error = null)
	{
		SourcePath = sourcePath;
		Owner = owner;
		Name = name;
		Description = description;
		Tags = tags;
		IsCached = isCached;
		Priority = priority;
		Error = error;
	}
}
public struct Snippet
{
	public string Name;
	public string Extension;
	public string[] Lines;
	public ParseRequest Source;
	public int[] Offsets;
	public string MetadataJson;
	public string Kind;
	public override string ToString()
	{
		return Name;
	}
}
/// <summary>
/// Equality compares the Snippet struct by its default field-wise equality, in which the Lines and
/// Offsets arrays and the Source reference match only when they are the same instances.
/// </summary>
public struct SnippetWithMetadata : IEquatable<SnippetWithMetadata>
{
	private Snippet snippet;
	private JSONObject.Dictionary metadata;
	public SnippetWithMetadata(Snippet snippet, JSONObject.Dictionary metadata)
	{
		this.snippet = snippet;
		this.metadata = metadata;
	}
	public Snippet Snippet	{
		get {
			return snippet;
		}
		set {
			snippet = value;
		}
	}
	public JSONObject.Dictionary Metadata	{
		get {
			return metadata;
		}
		set {
			metadata = value;
		}
	}
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("SnippetWithMetadata");
		sb.Append(" { ");
		if (printMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}
	private bool printMembers(StringBuilder builder)
	{
		builder.Append("Snippet = ");
		builder.Append(Snippet.ToString());
		builder.Append(", Dict = ");
		// The object overload calls the dictionary's ToString, and a null Metadata adds nothing
		// after "Dict = ".
		builder.Append(Metadata);
		return true;
	}
	public static bool IsNotEqual(SnippetWithMetadata left, SnippetWithMetadata right)	{ return !AreEqual(left, right); }
	public static bool AreEqual(SnippetWithMetadata left, SnippetWithMetadata right)	{ return left.Equals(right); }
	public override int GetHashCode()	{ return EqualityComparer<Snippet>.Default.GetHashCode(snippet) * -1521134295 + EqualityComparer<JSONObject.Dictionary>.Default.GetHashCode(metadata); }
	public override bool Equals(object obj)	{ return obj is SnippetWithMetadata && Equals((SnippetWithMetadata)obj); }
	public bool Equals(SnippetWithMetadata other)	{ return EqualityComparer<Snippet>.Default.Equals(snippet, other.snippet) && EqualityComparer<JSONObject.Dictionary>.Default.Equals(metadata, other.metadata); }
	public void Deconstruct(out Snippet snippet, out JSONObject.Dictionary metadata)
	{
		snippet = this.Snippet;
		metadata = Metadata;
	}
}
public static class SnippetMetadataExtensions
{
	/// <summary>
	/// A lazy iterator, so the JSON is parsed again on every enumeration; a null sequence yields
	/// nothing, and input order is kept for the snippets that survive.
	/// </summary>
	public static IEnumerable<SnippetWithMetadata> AttachMetadata(IEnumerable<Snippet> snippets)
	{
		foreach (var v in snippets ?? new Snippet[0])
		{
			// Snippets without metadata text are dropped rather than paired with an empty
			// dictionary.
			if (v.MetadataJson == null)
				continue;
			JSONObject.Dictionary d = null;
			try
			{
				// A parse exception is swallowed and JSON whose root is not a dictionary leaves d
				// null, so both cases drop the snippet.
				if (JsonReader.Parse(v.MetadataJson) is JSONObject.Dictionary a)
					d = a;
			}
			catch
			{
			}
			if (d != null)
				yield return new SnippetWithMetadata(v, d);
		}
	}
}
public abstract class OutlineEventArgs : EventArgs
{
	protected OutlineEventArgs()	{ }
	public class ParseStartedArgs : OutlineEventArgs
	{
		public ParseStartedArgs()		{ }
	}
	/// <summary>
	/// Count returns the tick passed to the constructor and is not tied to Symbols.Length.
	/// </summary>
	public class SymbolsChangedArgs : OutlineEventArgs
	{
		private readonly int tick;
		private readonly IMessageRecord[] data;
		public SymbolsChangedArgs(int tick, IMessageRecord[] data)
		{
			this.tick = tick;
			this.data = data;
		}
		public int Count	{
			get {
				return tick;
			}
		}
		public IMessageRecord[] Symbols	{
			get {
				return data;
			}
		}
	}
}
/// <summary>
/// Category is fixed at construction, while the three type flags stay public and writable.
/// </summary>
public struct MessageFilter
{
	private readonly BuildLogCategory category;
	public bool IsError;
	public bool IsWarning;
	public bool IsNote;
	public BuildLogCategory Category	{
		get {
			return category;
		}
	}
	public MessageFilter(BuildLogCategory category, bool isError, bool isWarning, bool isNote)
	{
		this.category = category;
		IsError = isError;
		IsWarning = isWarning;
		IsNote = isNote;
	}
}
public struct BuildCounters
{
	public int ErrorCount;
	public int WarningCount;
	public int MessageCount;
	public string ErrorSummary	{
		get {
			return StringHelpers.PluralizeCount(ErrorCount, "error", StringHelpers.CountFormatOptions.None);
		}
	}
	public string WarningSummary	{
		get {
			return StringHelpers.PluralizeCount(WarningCount, "warning", StringHelpers.CountFormatOptions.None);
		}
	}
	public string MessageSummary	{
		get {
			return StringHelpers.PluralizeCount(MessageCount, "message", StringHelpers.CountFormatOptions.None);
		}
	}
	/// <summary>
	/// Types other than Error, Warning and Note are not counted at all.
	/// </summary>
	public void Tally(ParsedBuildMessageType type)
	{
		switch (type)
		{
		case ParsedBuildMessageType.Error  :
			ErrorCount++;
			break;
		case ParsedBuildMessageType.Warning  :
			WarningCount++;
			break;
		case ParsedBuildMessageType.Note  :
			MessageCount++;
			break;
		}
	}
	/// <summary>
	/// Zero counts are left out and parts are joined with ", "; messages appear only when asked
	/// for, and an empty string results when nothing qualifies.
	/// </summary>
	public string JoinSummaries(bool includeMessages)
	{
		var tail = new List<string>();
		if (ErrorCount > 0)
			tail.Add(ErrorSummary);
		if (WarningCount > 0)
			tail.Add(WarningSummary);
		if (includeMessages && MessageCount > 0)
			tail.Add(MessageSummary);
		return string.Join(", ", tail.ToArray());
	}
	/// <summary>
	/// Any counted error forces the result to failed even when succeeded is true; the elapsed time
	/// is measured from start to DateTime.Now.
	/// </summary>
	public string FormatResult(string buildStepName, DateTime start, bool succeeded)
	{
		if (ErrorCount > 0)
			succeeded = false;
		var duration = DateTime.Now - start;
		var prefix = succeeded ? "succeeded" : "failed";
		// Minutes are the floored total, so 125 seconds prints "02:05", and runs of 100 minutes or
		// more print three digits.
		var report = string.Format("{0} {1} in {2:d2}:{3:d2}", buildStepName, prefix, (int)Math.Floor(duration.TotalMinutes), duration.Seconds);
		if (ErrorCount > 0 || WarningCount > 0)
		{
			var summary = new List<string>();
			if (ErrorCount > 0)
				summary.Add(StringHelpers.PluralizeCount(ErrorCount, "error", StringHelpers.CountFormatOptions.None));
			if (WarningCount > 0)
				summary.Add(StringHelpers.PluralizeCount(WarningCount, "warning", StringHelpers.CountFormatOptions.None));
			// Unlike JoinSummaries, the parts are joined with " and " and messages are never
			// included.
			report += " with " + string.Join(" and ", summary.ToArray());
		}
		return report;
	}
}
