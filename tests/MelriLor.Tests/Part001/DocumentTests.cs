using System.IO;
using Xunit;

namespace MelriLor.Tests.Part001
{
	[Collection("Part001 shell")]
	[Trait("Needs", "WPF")]
	public class DocumentTests
	{
		[Fact]
		public void DocumentsOpenThroughTheProjectAreEditedByLineAndSaved()
		{
			using (var fixture = new ShellFixture())
			{
				var project = fixture.OpenProject();
				string path = Path.Combine(fixture.ProjectDirectory, "main.c");
				var documents = new DocumentService(project, fixture.Host.services);
				var editor = documents.OpenTextEditor(new ModelItemLocation(path));
				Assert.Equal("main.c", documents.GetDisplayName(new ModelItemLocation(path)));

				ISourceCodeDocument buffer = fixture.Host.GetHost().GetTextBuffer(path);
				buffer.ReplaceLine(0, "int main(int argc, char **argv)");
				buffer.InsertLine(2, "\tint unused = argc;");
				buffer.SetLineText(3, "\treturn 0; /* done */");
				Assert.Equal("int main(int argc, char **argv)", buffer.GetLines()[0]);
				Assert.Equal("\tint unused = argc;", buffer.GetLineContent(2));
				Assert.Equal(File.ReadAllText(path), "int main(void)\n{\n\treturn 0;\n}\n");

				documents.SaveUnsavedDocuments(node => node.GetShortName() == "main.c");
				Assert.Equal("int main(int argc, char **argv)\n{\n\tint unused = argc;\n\treturn 0; /* done */\n}\n", File.ReadAllText(path).Replace("\r\n", "\n"));
				Assert.Same(editor, ((IOpenDocument)fixture.Shell.Workspace.Documents.PeekDocumentIfOpen(new ZalmeZa.Documents.DocumentPath(path))).GetTextEditor());
			}
		}
	}
}
