using MeldeTia.Text;
using System.IO;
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
		class Request : EditorContracts.IAnnotatedNode, DocumentPositions.IGoToRequest
		{
			public Request(ParseLocation details) { Details = details; }
			public IRangeDescriber Source => null;
			public ParseLocation Details { get; }
			public EditorContracts.NodeFlags Flags => default(EditorContracts.NodeFlags);
			public SeverityLevel CommandKind => default(SeverityLevel);
		}

		class OpenDocument : IParsedDocument
		{
			public OpenDocument(DocumentTarget outline) { Outline = outline; }
			public string Text => null;
			public DocumentTarget Outline { get; }
			public ISemanticOutlineParser Parser => null;
			public WrappedSemanticOutline WrapOutline(ICancellationFlag source) => null;
		}

		/// <summary>
		/// Two projects loaded in the shell: each document that the shell opens gets the colours and definitions
		/// of the project that holds it.
		/// </summary>
		[Fact]
		public void EachOpenDocumentGetsTheColouringAndDefinitionsOfItsOwnProject()
		{
			using (var fixture = new ProjectHostFixture())
			{
				fixture.Load("Other");
				foreach (var file in new[] { fixture.ShapesPath, Path.Combine(fixture.Root, "Other", "Code", "Shapes.cs") })
				{
					var path = new DocumentPath(file);
					var session = (SemanticEditorSession)fixture.Host.OpenDocument(Part004.Drivers.Registry, path).Session;
					var cache = (SemanticEditorSession.TokenCache)session.CreateTokenizationRequestTemplate().Kind;

					session.Configuration.CreateMatcher(new Request(new ParseLocation(path, ProjectHostFixture.Shapes, default(SourceCoordinates), 0, default(LexToken), null, cache))).Convert(null);
					Assert.Equal(CSharpTokenType.Type, cache.TokenTypes[new SourceCoordinates(12, 10)]);
					Assert.Equal(CSharpTokenType.Method, cache.TokenTypes[new SourceCoordinates(14, 12)]);

					var definition = (DocumentPositions.IDocumentPosition)session.Configuration.CreateSource(new Request(new ParseLocation(path, ProjectHostFixture.Shapes, new SourceCoordinates(14, 12), 14, default(LexToken), "Run", cache))).Convert(null);
					Assert.Equal(file, definition.Document.FullPath);
					Assert.Equal(new SourceCoordinates(4, 21), definition.Coordinates);
				}
			}
		}

		[Fact]
		public void ReferencesOverridesAndDerivedClassesComeFromTheProjectHost()
		{
			using (var fixture = new ProjectHostFixture())
			{
				var driver = new CSharpLanguageDriver(new DriverInitArgs(null, null));
				var path = new DocumentPath(fixture.ShapesPath);
				var cache = (SemanticEditorSession.TokenCache)fixture.Host.OpenDocument(Part004.Drivers.Registry, path).Session.CreateTokenizationRequestTemplate().Kind;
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
