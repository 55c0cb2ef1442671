using System.IO;
using System.Linq;
using Xunit;
using ZalmeZa.Documents;

namespace MelriLor.Tests.Part001
{
	[Collection("Part001 shell")]
	[Trait("Needs", "WPF")]
	public class ProjectTests
	{
		[Fact]
		public void TheProjectLoadsItsSettingsShowsItsTreeAndConfigurationsAndBuilds()
		{
			using (var fixture = new ShellFixture())
			{
				var project = fixture.OpenProject();
				Assert.True(project.HasProvider);
				Assert.IsType<VisualGDBProjectSettingsImpl>(project.BuildService);

				Assert.Equal(new[] { "CMakeLists.txt", "main.c" }, project.Node.GetChildren(ChildQueryOptions.Default).Select(n => n.Name).ToArray());
				var main = new DocumentPath(Path.Combine(fixture.ProjectDirectory, "main.c"));
				Assert.Equal(new[] { "main.c" }, project.FindDocument(main).Names);
				Assert.Equal(2000, project.GetOrderHint(main));
				Assert.False(project.FindDocument(new DocumentPath(fixture.SettingsFile)).IsValid());

				Assert.Equal(new[] { "Debug", "Release" }, project.Configurations.Select(c => c.Name).ToArray());
				Assert.Equal(true, project.Build(false));
				Assert.True(File.Exists(Path.Combine(fixture.ProjectDirectory, "build", "Debug", "demo")));
				Assert.Equal(new[] { "CMakeLists.txt", "main.c" }, project.Node.GetChildren(ChildQueryOptions.Default).Select(n => n.Name).ToArray());

				var site = (ProjectHosts.ConnectedHost)project.Host;
				int changes = site.ChangeCount;
				((ProjectNode)project.Node).Node.GetChildCollection().Clear();
				Assert.Empty(project.Node.GetChildren(ChildQueryOptions.Default));
				Assert.Equal(changes + 1, site.ChangeCount);
			}
		}

		[Fact]
		public void AConfigurationsBuildOperationReportsACompileErrorAsAFailedBuild()
		{
			using (var fixture = new ShellFixture())
			{
				var project = fixture.OpenProject();
				File.WriteAllText(Path.Combine(fixture.ProjectDirectory, "main.c"), "int main(void) { return missing; }\n");
				var log = new BuildLog();
				var release = project.Configurations.Single(c => c.Name == "Release");
				using (var operation = release.CreateOperation(new BuildActivityExecutionOptions { BuildType = ZalmeZa.Building.VirtualProjectBuildType.Build }, log))
					Assert.False(operation.TryExecute(null));
				Assert.Contains(log.Lines, l => l.Contains("missing"));
				Assert.Equal("Build failed", log.Lines.Last());
				Assert.False(File.Exists(Path.Combine(fixture.ProjectDirectory, "build", "Release", "demo")));
			}
		}

		class BuildLog : IBuildLogger
		{
			public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

			public void WriteLine(string line)
			{
				lock (Lines)
					Lines.Add(line);
			}
		}

		[Fact]
		public void ABrokenSettingsFileLeavesAnErrorOnTheRootNode()
		{
			using (var fixture = new ShellFixture())
			{
				fixture.OpenProject().Dispose();
				File.WriteAllText(fixture.SettingsFile, "<VisualGDBProjectSettings2><Build>");
				var project = (VisualGDBProject)fixture.Shell.OpenProject(fixture.SettingsFile);
				Assert.False(project.HasProvider);
				Assert.Equal("demo.vgdbproj", project.Node.Name);
				Assert.Equal(MeldeTia.StatusReportType.Error, project.Node.Image.Icon);
				Assert.True(project.Node.ActivateDefault());
				Assert.Single(fixture.Shell.MessageBoxes.Messages);
			}
		}
	}
}
