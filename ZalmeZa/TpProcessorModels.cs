/*
 * Models a tracepoint lookup as a tree. A TracepointRequest for a token on a line owns
 * DocumentRequests, each owning SymbolRequests, each owning ResolvedLocations. Children are added
 * through the Add methods, and the Locations properties flatten the tree from any level down to
 * its resolved locations, which ToString uses to report counts. TracepointRequest also finds where
 * its token sits in a line of text, using its hint to choose among several matches.
 */
using System.Linq;
using System.Text;
using System;
using System.Collections.Generic;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;

public class TracepointRequest
{
	public readonly TokenKind Kind;
	public readonly string Token;
	public readonly DocumentPath Document;
	public readonly int LineIndex;
	public readonly string Hint;

	string error;

	public const string DeclarationOnly = "decl_only";
	public const string FunctionBody = "funcbody";

	public string Error
	{
		get { return error; }
		private set { error = value; }
	}

	public IEnumerable<DocumentRequest> Documents { get { return documents; } }
	/// <summary>
	/// A document whose Locations is null contributes nothing instead of breaking the flattening.
	/// </summary>
	public IEnumerable<ResolvedLocation> Locations { get { return System.Linq.Enumerable.SelectMany(Documents, _ => _.Locations ?? new ResolvedLocation[0]); } }

	public void SetError(string expr)
	{
		// A null argument keeps the current error, so this method cannot clear it. The SetError
		// methods on DocumentRequest and SymbolRequest overwrite unconditionally.
		Error = expr ?? Error;
	}

	public DocumentRequest AddDocument(DocumentRequest newdoc)
	{
		documents.Add(newdoc);
		return newdoc;
	}

	readonly List<DocumentRequest> documents = new List<DocumentRequest>();

	public TracepointRequest(TokenKind kind, string token, DocumentPath doc, int lineIndex, string hint)
	{
		Kind = kind;
		Token = token;
		Document = doc;
		LineIndex = lineIndex;
		Hint = hint;
	}

	public override string ToString()
	{
		// Reports the error first, then the location count. The number of document requests is
		// shown only when there are no locations.
		if (Error != null)
			return Token + " => error: " + Error;
		int cnt = Locations.Count();
		if (cnt > 0)
			return string.Format("{0} => {1} locations", Token, cnt);
		var scp = this.documents.Count;
		return string.Format("{0} => {1} anchored requests", Token, scp);
	}

	/// <summary>
	/// Returns the column of a whole-token match in line. A match counts only when the characters
	/// before and after it are absent or not accepted by DefaultCharClassifierForTracepoints. No
	/// match throws, a single match is returned directly, and several matches are ranked against
	/// the hint.
	/// </summary>
	public int FindTokenColumn(string line)
	{
		if (line == null)
			throw new Exception("Invalid/empty line");

		var candidates = new List<int>();
		// If the token is longer than the line, this loop never runs and the no-match exception
		// follows.
		for (int idx = 0; idx <= line.Length - this.Token.Length; ++idx)
		{
			if (line.Substring(idx, this.Token.Length) != this.Token)
				continue;
			bool bol = idx > 0 && CStyleTokenizer.DefaultCharClassifierForTracepoints(line[idx - 1]);
			bool eol = idx + this.Token.Length < line.Length && CStyleTokenizer.DefaultCharClassifierForTracepoints(line[idx + this.Token.Length]);
			if (!bol && !eol)
				candidates.Add(idx);
		}

		if (candidates.Count == 0)
			throw new Exception("Token '" + this.Token + "' not found in line. Line text: '" + line.Trim() + "'");

		if (candidates.Count == 1)
			return candidates[0];

		//We can filter duplicates at least by ignoring whitespace
		string ignoreWhitesPaceSig = NormalizeText(this.Hint ?? "");

		int multiDim = -1;
		int closest = int.MaxValue;
		foreach (var cand in candidates)
		{
			// The prefix runs from the line start through the end of the token. With hint "int x"
			// and line "x = x;", the normalized hint is "intx", the prefixes are "x" and "xx",
			// and the second (distance 2) is chosen.
			var line2 = NormalizeText(line.Substring(0, cand + this.Token.Length));
			if (line2 == ignoreWhitesPaceSig)
			{
				multiDim = cand;
				break;
			}
			var dist = Math.Abs(line2.Length - ignoreWhitesPaceSig.Length);
			// Strict less-than keeps the earlier candidate on a tie.
			if (dist < closest)
			{
				closest = dist;
				multiDim = cand;
			}
		}
		return multiDim;
	}

	/// <summary>
	/// Keeps only characters the classifier accepts; a null input returns null.
	/// </summary>
	internal static string NormalizeText(string str)
	{
		if (str == null)
			return null;
		var client = new StringBuilder();
		foreach (var c in str)
		{
			if (!CStyleTokenizer.DefaultCharClassifierForTracepoints(c)) //excludes whitespace
				continue;
			client.Append(c);
		}
		return client.ToString();
	}
}

public class DocumentRequest
{
	string error;
	public readonly DocumentPath Document;
	public readonly SourceCoordinates Position;
	public readonly string Text;
	readonly TokenKind kind;
	RefreshOptions flags;

	public string Error
	{
		get { return error; }
		private set { error = value; }
	}
	public TokenKind Kind
	{
		get { return kind; }
	}

	readonly List<SymbolRequest> symbols = new List<SymbolRequest>();

	public DocumentRequest(TokenKind type, DocumentPath path, SourceCoordinates location, string text)
	{
		kind = type;
		Document = path;
		Position = location;
		Text = text;
	}

	public IEnumerable<SymbolRequest> Symbols { get { return symbols; } }

	public IEnumerable<ResolvedLocation> Locations
	{
		get { return System.Linq.Enumerable.SelectMany(this.symbols, _ => _.Locations); }
	}

	public SymbolRequest AddSymbol(SymbolRequest symbol)
	{
		symbols.Add(symbol);
		return symbol;
	}

	public RefreshOptions Flags { get { return flags; } private set { flags = value; } }

	public void AddFlags(RefreshOptions options)
	{
		// Flags only accumulate: options are ORed in and no member here removes them.
		Flags |= options;
	}

	public void SetError(string error)
	{
		Error = error;
	}

	public override string ToString()
	{
		string name = Document.FileName + ": " + Position.ToString();
		if (Error != null)
			return name + " => error: " + Error;
		int cnt = Locations.Count();
		if (cnt > 0)
			return string.Format("{0} => {1} locations", name, cnt);
		int scp = symbols.Count;
		return string.Format("{0} => {1} pinned lookups", name, scp);
	}
}

public class SymbolRequest
{
	private readonly TokenKind kind;
	private CanonicalSymbolID symbolId;
	public string Name;
	public string Label;
	public string Source;
	private string error;
	private bool isPinned;
	private bool isDirty;
	public TokenKind Kind { get { return kind; } }
	public CanonicalSymbolID SymbolId
	{
		get { return symbolId; }
		set { symbolId = value; }
	}

	readonly List<ResolvedLocation> locations = new List<ResolvedLocation>(1);

	public SymbolRequest(TokenKind kind, string label, CanonicalSymbolID symbolId, string name)
	{
		this.kind = kind;
		Label = label;
		SymbolId = symbolId;
		Name = name;
	}
	public IEnumerable<ResolvedLocation> Locations
	{
		get { return locations; }
	}

	public string Error
	{
		get { return error; }
		private set { error = value; }
	}
	public bool HasLocations { get { return locations.Count > 0; } }
	public bool IsPinned
	{
		get { return isPinned; }
		private set
		{
			isPinned = value;
		}
	}
	public bool IsDirty
	{
		get { return isDirty; }
		private set { isDirty = value; }
	}
	public void Pin()
	{
		IsPinned = true;
	}

	public void SetError(string error)
	{
		Error = error;
	}

	/// <summary>
	/// Only locations added after Pin mark the request dirty, and nothing in this class clears
	/// IsPinned or IsDirty.
	/// </summary>
	public void AddLocation(ResolvedLocation val)
	{
		locations.Add(val);
		if (IsPinned)
			IsDirty = true;
	}

	public override string ToString()
	{
		// Falls back from Name to SymbolId.Value, then to a fixed placeholder when both are null.
		string name = Name ?? SymbolId.Value ?? "Unknown Symbol";
		if (Error != null)
			return name + " => error: " + Error;
		int cnt = locations.Count;
		return string.Format("{0} => {1} locations", name, cnt);
	}
}

public class ResolvedLocation
{
	public readonly DocumentPath Document;
	public readonly SourceCoordinates Position;
	public readonly string Text;
	PersistentScopeKey binding;

	/// <summary>
	/// Both the document and the position must be valid.
	/// </summary>
	public bool IsValid
	{
		get { return Document.IsValid && Position.Valid; }
	}
	public ResolvedLocation(DocumentPath path, SourceCoordinates sc, string text)
	{
		Document = path; Position = sc; Text = text;
	}
	/// <summary>
	/// Takes the node's PrimaryName as Text and binds the location to a scope key built from the
	/// path and the node.
	/// </summary>
	public ResolvedLocation(DocumentPath path, SourceCoordinates sc, VisitableNodeReference node)
		: this(path, sc, node.PrimaryName)
	{
		SetBinding(new PersistentScopeKey(path, node));
	}

	public DebuggerSourceLocation ToDebuggerLocation()
	{
		return new DebuggerSourceLocation(Document, Position.Line + 1);
	}

	public PersistentScopeKey Binding
	{
		get { return binding; }
		private set
		{
			binding = value;
		}
	}
	public bool IsResolved { get { return Binding.IsValid; } }
	public void SetBinding(PersistentScopeKey key)
	{
		Binding = key;
	}

	public override string ToString()
	{
		string n = string.Format("{0} ({1}, {2})", Document, Position.Line + 1, Position.CharOffset + 1);
		if (Binding.FilePath.IsValid)
			n += " => " + Binding.Node.ToString();
		return n;
	}
}
