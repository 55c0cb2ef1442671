// Stand-in for the C# project host program, the server that CSharpProjectLoader (CSharpProject) starts with a pipe name
// as its only argument. It answers the messages of RequestReply.cs (CSharp) over that named pipe, each framed as
// a 4-byte length in the machine's byte order followed by the XML body, and does the work with Roslyn: it reads the
// .csproj, compiles its files, reports the compiler's messages and resolves symbols in the compilation.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: CSharpProjectHost <pipe name>");
			return 1;
		}

		var host = new ProjectHost();
		// The client drops its pipe after a failed test and connects again to the same process, so
		// the host waits for the next connection until it is killed.
		for (;;)
		{
			using (var pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut, 1))
			{
				pipe.WaitForConnection();
				host.Serve(pipe);
			}
		}
	}
}

class ProjectHost
{
	static readonly XmlSerializer RequestSerializer = new XmlSerializer(typeof(RemoteProjectRequest));
	static readonly XmlSerializer ReplySerializer = new XmlSerializer(typeof(RemoteProjectReply));

	readonly List<LoadedProject> _Projects = new List<LoadedProject>();
	readonly List<RemoteProjectRequest.MSBuildMessage> _Messages = new List<RemoteProjectRequest.MSBuildMessage>();

	public void Serve(Stream pipe)
	{
		for (;;)
		{
			var length = new byte[4];
			if (!ReadBytes(pipe, length))
				return;
			var body = new byte[BitConverter.ToInt32(length, 0)];
			if (!ReadBytes(pipe, body))
				return;

			RemoteProjectReply reply;
			try
			{
				using (var stream = new MemoryStream(body))
					reply = Handle((RemoteProjectRequest)RequestSerializer.Deserialize(stream));
			}
			catch (Exception ex)
			{
				reply = new RemoteProjectReply.RemoteException { SummaryText = ex.Message, StackTrace = (ex.StackTrace ?? "").Split('\n') };
			}

			using (var stream = new MemoryStream())
			{
				ReplySerializer.Serialize(stream, reply);
				var bytes = stream.ToArray();
				pipe.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
				pipe.Write(bytes, 0, bytes.Length);
				pipe.Flush();
			}
		}
	}

	static bool ReadBytes(Stream pipe, byte[] target)
	{
		for (int done = 0; done < target.Length;)
		{
			int read = pipe.Read(target, done, target.Length - done);
			if (read <= 0)
				return false;
			done += read;
		}
		return true;
	}

	RemoteProjectReply Handle(RemoteProjectRequest request)
	{
		switch (request)
		{
			case RemoteProjectRequest.TestConnection test:
				return new RemoteProjectReply.TestReply { UniqueString = test.UniqueString };
			case RemoteProjectRequest.LoadProject load:
				return Load(load.FilePath);
			case RemoteProjectRequest.ResolveSymbols resolve:
				return Resolve(resolve);
			case RemoteProjectRequest.LoadNewMessages _:
				var reply = new RemoteProjectReply.MessagesLoaded { Messages = _Messages.ToArray() };
				_Messages.Clear();
				return reply;
			default:
				throw new NotSupportedException("Unsupported request: " + request.Summary);
		}
	}

	RemoteProjectReply Load(string path)
	{
		var project = new LoadedProject(Path.GetFullPath(path));
		// Loading a project again replaces it under its old index.
		int index = _Projects.FindIndex(p => string.Equals(p.FilePath, project.FilePath, StringComparison.OrdinalIgnoreCase));
		if (index < 0)
		{
			index = _Projects.Count;
			_Projects.Add(project);
		}
		else
			_Projects[index] = project;

		_Messages.Add(new RemoteProjectRequest.MSBuildMessage(RemoteProjectRequest.MSBuildMessageKind.Info, string.Format("{0}: {1} source files", project.FilePath, project.Files.Length)));
		foreach (var diagnostic in project.Compilation.GetDiagnostics().Where(d => d.Severity >= DiagnosticSeverity.Warning))
			_Messages.Add(new RemoteProjectRequest.MSBuildMessage(diagnostic.Severity == DiagnosticSeverity.Error ? RemoteProjectRequest.MSBuildMessageKind.Error : RemoteProjectRequest.MSBuildMessageKind.Warning, diagnostic.ToString()));

		return new RemoteProjectReply.ProjectLoaded { ProjectIndex = index, Files = project.Files, ReferencedProjects = project.ReferencedProjects };
	}

	RemoteProjectReply Resolve(RemoteProjectRequest.ResolveSymbols request)
	{
		if (request.ProjectIndex < 0 || request.ProjectIndex >= _Projects.Count)
			throw new ArgumentException("No project loaded with index " + request.ProjectIndex);
		var project = _Projects[request.ProjectIndex];
		foreach (var update in request.UpdatedFiles ?? new RemoteProjectRequest.RequestedFileUpdate[0])
			project.Update(update.FullPath, update.UnsavedContents);

		var model = project.Compilation.GetSemanticModel(project.GetTree(request.Path));
		var groups = new List<RemoteProjectReply.ResolvedSymbolGroup>();
		for (int i = 0; i < (request.Requests?.Length ?? 0); i++)
		{
			var symbols = new List<RemoteProjectReply.ResolvedSymbol>();
			foreach (var offset in request.Requests[i].offsets ?? new int[0])
			{
				var symbol = SymbolAt(model, offset);
				if (symbol != null)
					symbols.AddRange(new SymbolQuery(project.Compilation, symbol, offset).Run(request.Requests[i].Kind));
			}
			groups.Add(new RemoteProjectReply.ResolvedSymbolGroup(i, symbols.ToArray()));
		}
		return new RemoteProjectReply.SymbolsResolved { Symbols = groups.ToArray() };
	}

	/// <summary>
	/// The symbol that the token at the offset declares or names, or null.
	/// </summary>
	internal static ISymbol SymbolAt(SemanticModel model, int offset)
	{
		var root = model.SyntaxTree.GetRoot();
		if (offset < 0 || offset >= root.FullSpan.End)
			return null;
		var token = root.FindToken(offset);
		for (var node = token.Parent; node != null; node = node.Parent)
		{
			var info = model.GetSymbolInfo(node);
			var symbol = model.GetDeclaredSymbol(node) ?? info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
			if (symbol != null)
				return symbol.OriginalDefinition;
			// A name may stand inside a qualified name; anything else ends the search.
			if (!(node is NameSyntax))
				return null;
		}
		return null;
	}
}

/// <summary>
/// The answer to one request kind for the symbol at one offset.
/// </summary>
class SymbolQuery
{
	readonly Compilation _Compilation;
	readonly ISymbol _Symbol;
	readonly int _Offset;

	public SymbolQuery(Compilation compilation, ISymbol symbol, int offset)
	{
		_Compilation = compilation;
		_Symbol = symbol;
		_Offset = offset;
	}

	public IEnumerable<RemoteProjectReply.ResolvedSymbol> Run(RemoteProjectRequest.ResolveSymbolRequestKind kind)
	{
		switch (kind)
		{
			case RemoteProjectRequest.ResolveSymbolRequestKind.LookupSymbolNamesAndKinds:
				return new[] { Describe(_Symbol, null) };
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitions:
				return new[] { Describe(_Symbol, Definitions(_Symbol)) };
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitionsResolvingToFunctionBodies:
				var body = (_Symbol as IMethodSymbol)?.PartialImplementationPart ?? _Symbol;
				return new[] { Describe(body, Definitions(body)) };
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolReferences:
				return new[] { Describe(_Symbol, Definitions(_Symbol).Concat(References()).ToArray()) };
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolOverrides:
				return SourceTypes().SelectMany(t => t.GetMembers()).Where(Overrides).Select(m => Describe(m, Definitions(m)));
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateChildClasses:
				var baseType = _Symbol as INamedTypeSymbol;
				if (baseType == null)
					return Enumerable.Empty<RemoteProjectReply.ResolvedSymbol>();
				return SourceTypes().Where(t => DerivesFrom(t, baseType)).Select(t => Describe(t, Definitions(t)));
			case RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolTypeDeclaration:
				var type = TypeOf(_Symbol);
				return type == null ? Enumerable.Empty<RemoteProjectReply.ResolvedSymbol>() : new[] { Describe(type, Definitions(type)) };
			default:
				throw new NotSupportedException("Unsupported request kind: " + kind);
		}
	}

	RemoteProjectReply.ResolvedSymbol Describe(ISymbol symbol, RemoteProjectReply.SymbolReference[] references)
	{
		return new RemoteProjectReply.ResolvedSymbol(_Offset, symbol.ToDisplayString(), symbol.Kind, references);
	}

	static RemoteProjectReply.SymbolReference MakeReference(RemoteProjectReply.ReferenceKind kind, Location location)
	{
		var position = location.GetLineSpan().StartLinePosition;
		return new RemoteProjectReply.SymbolReference(kind, location.SourceTree.FilePath, location.SourceSpan.Start, position.Line, position.Character);
	}

	static RemoteProjectReply.SymbolReference[] Definitions(ISymbol symbol)
	{
		return symbol.Locations.Where(l => l.IsInSource).Select(l => MakeReference(RemoteProjectReply.ReferenceKind.Definition, l)).ToArray();
	}

	IEnumerable<RemoteProjectReply.SymbolReference> References()
	{
		// A constructor is named after its type in the source.
		var method = _Symbol as IMethodSymbol;
		string name = method != null && (method.MethodKind == MethodKind.Constructor || method.MethodKind == MethodKind.StaticConstructor) ? method.ContainingType.Name : _Symbol.Name;
		foreach (var tree in _Compilation.SyntaxTrees)
		{
			var model = _Compilation.GetSemanticModel(tree);
			foreach (var token in tree.GetRoot().DescendantTokens().Where(t => t.IsKind(SyntaxKind.IdentifierToken) && t.ValueText == name))
			{
				var info = model.GetSymbolInfo(token.Parent);
				var found = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
				if (found != null && SymbolEqualityComparer.Default.Equals(found.OriginalDefinition, _Symbol))
					yield return MakeReference(RemoteProjectReply.ReferenceKind.Reference, token.GetLocation());
			}
		}
	}

	IEnumerable<INamedTypeSymbol> SourceTypes()
	{
		foreach (var tree in _Compilation.SyntaxTrees)
		{
			var model = _Compilation.GetSemanticModel(tree);
			foreach (var declaration in tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
				if (model.GetDeclaredSymbol(declaration) is INamedTypeSymbol type)
					yield return type;
		}
	}

	bool Overrides(ISymbol member)
	{
		for (var overridden = OverriddenMember(member); overridden != null; overridden = OverriddenMember(overridden))
			if (SymbolEqualityComparer.Default.Equals(overridden.OriginalDefinition, _Symbol))
				return true;
		// An implementation of an interface member counts as an override of it.
		return _Symbol.ContainingType?.TypeKind == TypeKind.Interface && !member.ContainingType.Equals(_Symbol.ContainingType, SymbolEqualityComparer.Default) &&
			SymbolEqualityComparer.Default.Equals(member.ContainingType.FindImplementationForInterfaceMember(_Symbol), member);
	}

	static ISymbol OverriddenMember(ISymbol member)
	{
		switch (member)
		{
			case IMethodSymbol m: return m.OverriddenMethod;
			case IPropertySymbol p: return p.OverriddenProperty;
			case IEventSymbol e: return e.OverriddenEvent;
			default: return null;
		}
	}

	static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol baseType)
	{
		for (var t = type.BaseType; t != null; t = t.BaseType)
			if (SymbolEqualityComparer.Default.Equals(t.OriginalDefinition, baseType))
				return true;
		return type.AllInterfaces.Any(i => SymbolEqualityComparer.Default.Equals(i.OriginalDefinition, baseType));
	}

	static ITypeSymbol TypeOf(ISymbol symbol)
	{
		switch (symbol)
		{
			case ITypeSymbol t: return t;
			case ILocalSymbol l: return l.Type;
			case IFieldSymbol f: return f.Type;
			case IPropertySymbol p: return p.Type;
			case IParameterSymbol p: return p.Type;
			case IEventSymbol e: return e.Type;
			case IMethodSymbol m: return m.ReturnType;
			default: return null;
		}
	}
}

/// <summary>
/// A .csproj read with its compile items (an SDK project takes every .cs file below it that is
/// not under bin or obj), project references and assembly references, compiled by Roslyn.
/// </summary>
class LoadedProject
{
	public readonly string FilePath;
	public readonly string[] Files;
	public readonly string[] ReferencedProjects;
	public Compilation Compilation;

	public LoadedProject(string filePath)
	{
		FilePath = filePath;
		var directory = Path.GetDirectoryName(filePath);
		var root = XDocument.Load(filePath).Root;
		var items = root.Descendants().Where(e => e.Parent?.Name.LocalName == "ItemGroup").ToArray();
		var all = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(f => Relative(directory, f)).ToArray();

		var files = new List<string>();
		bool sdk = root.Attribute("Sdk") != null || root.Elements().Any(e => e.Name.LocalName == "Sdk");
		bool defaults = !root.Descendants().Any(e => e.Name.LocalName == "EnableDefaultCompileItems" && e.Value.Trim().ToLowerInvariant() == "false");
		if (sdk && defaults)
			files.AddRange(all.Where(f => f.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) && !f.StartsWith("bin/") && !f.StartsWith("obj/")));
		foreach (var item in items.Where(e => e.Name.LocalName == "Compile"))
		{
			var include = (string)item.Attribute("Include");
			var remove = (string)item.Attribute("Remove");
			if (include != null)
				files.AddRange(Match(all, include).Where(f => !files.Contains(f)));
			if (remove != null)
				files.RemoveAll(new HashSet<string>(Match(all, remove)).Contains);
		}
		Files = files.Select(f => Path.Combine(directory, f.Replace('/', Path.DirectorySeparatorChar))).ToArray();
		ReferencedProjects = items.Where(e => e.Name.LocalName == "ProjectReference").Select(e => (string)e.Attribute("Include")).Where(p => p != null).ToArray();

		var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
		var references = new List<MetadataReference> { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) };
		foreach (var name in new[] { "System", "System.Core" }.Concat(items.Where(e => e.Name.LocalName == "Reference").Select(e => ((string)e.Attribute("Include"))?.Split(',')[0].Trim())).Distinct())
		{
			var hint = items.FirstOrDefault(e => e.Name.LocalName == "Reference" && ((string)e.Attribute("Include"))?.Split(',')[0].Trim() == name)?.Elements().FirstOrDefault(e => e.Name.LocalName == "HintPath")?.Value;
			var path = hint != null ? Path.Combine(directory, hint.Replace('\\', Path.DirectorySeparatorChar)) : Path.Combine(runtime, name + ".dll");
			if (File.Exists(path))
				references.Add(MetadataReference.CreateFromFile(path));
		}
		Compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(filePath), Files.Select(f => Parse(f, File.ReadAllText(f))), references,
			new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
	}

	static SyntaxTree Parse(string path, string text)
	{
		return CSharpSyntaxTree.ParseText(text, path: path, encoding: Encoding.UTF8);
	}

	static string Relative(string directory, string file)
	{
		return file.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
	}

	/// <summary>
	/// The files that an item pattern names: "**" stands for any folders, "*" and "?" for part of one name.
	/// </summary>
	static IEnumerable<string> Match(string[] files, string pattern)
	{
		var regex = new Regex("^" + Regex.Escape(pattern.Trim().Replace('\\', '/')).Replace(@"\*\*/", "(.*/)?").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$", RegexOptions.IgnoreCase);
		return files.Where(f => regex.IsMatch(f));
	}

	public SyntaxTree GetTree(string path)
	{
		var tree = Compilation.SyntaxTrees.FirstOrDefault(t => string.Equals(t.FilePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
		if (tree == null)
			throw new ArgumentException(path + " is not a file of " + FilePath);
		return tree;
	}

	/// <summary>
	/// Unsaved contents replace the file's text; none reads it again from disk. A file outside the
	/// project is passed over.
	/// </summary>
	public void Update(string path, byte[] unsavedContents)
	{
		var tree = Compilation.SyntaxTrees.FirstOrDefault(t => string.Equals(t.FilePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
		if (tree == null)
			return;
		var text = unsavedContents == null ? File.ReadAllText(tree.FilePath) : Encoding.UTF8.GetString(unsavedContents);
		Compilation = Compilation.ReplaceSyntaxTree(tree, Parse(tree.FilePath, text));
	}
}
