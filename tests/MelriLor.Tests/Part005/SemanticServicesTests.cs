using MeldeTia.Text;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using Dravidor.LanguageDriver.CSharp;
using Xunit;

namespace MelriLor.Tests.Part005
{
	public class SemanticServicesTests
	{
		/// <summary>
		/// The editor's side of a document: its path and text.
		/// </summary>
		class EditorRequest : SessionContext, IParseRequest
		{
			readonly string _Path, _Text;

			public EditorRequest(string path, string text)
			{
				_Path = path;
				_Text = text;
			}

			public IEditorDocument Options => null;
			public IHasPosition Scope => null;
			public DocumentPath Path => new DocumentPath(_Path);
			public void Prepare(PermissionSet permissions = PermissionSet.None) { }
			public SearchOptions Settings { get; set; }
			public SimpleIndentationSettings Indentation => default(SimpleIndentationSettings);
			public string GetText() => _Text;
		}

		class Request : EditorContracts.IAnnotatedNode, DocumentPositions.IGoToRequest
		{
			public Request(ParseLocation details) { Details = details; }
			public IRangeDescriber Source => null;
			public ParseLocation Details { get; }
			public EditorContracts.NodeFlags Flags => default(EditorContracts.NodeFlags);
			public SeverityLevel CommandKind => default(SeverityLevel);
		}

		class OpenDocument : IOutlineProvider2
		{
			public OpenDocument(DocumentTarget outline) { Outline = outline; }
			public string Name => null;
			public DocumentTarget Outline { get; }
			public ISemanticOutlineParser Parser => null;
			public WrappedSemanticOutline WrapOutline(IHasFlag2 source) => null;
		}

		[Fact]
		public void ColouringAndDefinitionComeFromTheProjectHost()
		{
			using (var fixture = new ProjectHostFixture())
			{
				var driver = new CSharpLanguageDriver(new DriverInitArgs(null, null));
				var session = driver.CreateSession(new EditorRequest(fixture.ShapesPath, ProjectHostFixture.Shapes), driver.Subscribe(null, fixture.Host.Resolvers));
				var cache = (SemanticEditorSession.TokenCache)session.CreateTokenizationRequestTemplate().Kind;
				Assert.NotNull(cache.RemoteService);
				var path = new DocumentPath(fixture.ShapesPath);

				driver.OutlineParser.CreateMatcher(new Request(new ParseLocation(path, ProjectHostFixture.Shapes, default(SourceCoordinates), 0, default(LexToken), null, cache))).Convert(null);
				Assert.Equal(CSharpTokenType.Type, cache.TokenTypes[new SourceCoordinates(12, 10)]);
				Assert.Equal(CSharpTokenType.Method, cache.TokenTypes[new SourceCoordinates(14, 12)]);

				var definition = (DocumentPositions.IDocumentPosition)driver.OutlineParser.CreateSource(new Request(new ParseLocation(path, ProjectHostFixture.Shapes, new SourceCoordinates(14, 12), 14, default(LexToken), "Run", cache))).Convert(null);
				Assert.Equal(fixture.ShapesPath, definition.Document.FullPath);
				Assert.Equal(new SourceCoordinates(4, 21), definition.Coordinates);

			}
		}

		[Fact]
		public void ReferencesOverridesAndDerivedClassesComeFromTheProjectHost()
		{
			using (var fixture = new ProjectHostFixture())
			{
				var driver = new CSharpLanguageDriver(new DriverInitArgs(null, null));
				var session = driver.CreateSession(new EditorRequest(fixture.ShapesPath, ProjectHostFixture.Shapes), driver.Subscribe(null, fixture.Host.Resolvers));
				var cache = (SemanticEditorSession.TokenCache)session.CreateTokenizationRequestTemplate().Kind;
				var path = new DocumentPath(fixture.ShapesPath);
				var references = new TracepointRequest(TokenKind.References, "Run", path, 4, null);
				var overrides = new TracepointRequest(TokenKind.Overrides, "Run", path, 4, null);
				var derived = new TracepointRequest(TokenKind.ChildClasses, "Base", path, 2, null);
				driver.OutlineParser.CreatePartition(default(MultipleSymbolLookupContext), new[] { new NodeBatch(path, new[] { references, overrides, derived }, new OpenDocument(new DocumentTarget(path, cache))) }).Visit(null);
				Assert.Equal(new[] { 4, 14 }, references.Locations.Select(l => l.Position.Line).ToArray());
				Assert.Equal(new[] { 8 }, overrides.Locations.Select(l => l.Position.Line).ToArray());
				Assert.Equal(new[] { 6 }, derived.Locations.Select(l => l.Position.Line).ToArray());
			}
		}
	}
}
