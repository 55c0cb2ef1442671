using System;
using System.IO;
using System.Linq;
using Dravidor.IDE.Interfaces.ProjectSystem;
using ZalmeZa.Documents;
using Xunit;

namespace MelriLor.Tests.Part005
{
	public class CSharpProjectTests
	{
		[Fact]
		public void ProjectLoadsThroughTheHostWithItsTreeReferencesAndBuildMessages()
		{
			using (var fixture = new ProjectHostFixture())
			{
				var project = fixture.Project;
				Assert.True(project.IsReady);

				var top = project.Node.GetChildren(default(ChildQueryOptions));
				Assert.Equal(new[] { "Code", "Views", "Broken.cs" }, top.Select(n => n.Name).ToArray());
				Assert.Equal(new[] { "Main.xaml", "Main.xaml.cs" }, top[1].GetChildren(default(ChildQueryOptions)).Select(n => n.Name).ToArray());
				Assert.Equal(new[] { "Code", "Shapes.cs" }, project.FindDocument(new DocumentPath(fixture.ShapesPath)).Names);

				var root = ((DockedEditorBase)project.Node.ItemAdapter).SystematicNode.Targets.OfType<IRootProjectItem>().Single();
				Assert.Equal(Path.GetFullPath(Path.Combine(fixture.Root, "Lib", "Lib.csproj")), Path.GetFullPath(root.LoadProjectReferences().Single().Path.FullPath));

				Assert.Contains(fixture.Host.GetOutputPane("MSBuild").Lines, l => l.Contains("Broken.cs") && l.Contains("error CS1525"));
			}
		}
	}
}
