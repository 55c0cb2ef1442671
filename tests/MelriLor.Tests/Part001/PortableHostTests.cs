using System.IO;
using System.Linq;
using Dravidor.ProjectSystem.VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Interfaces;
using Xunit;

namespace MelriLor.Tests.Part001
{
	[Collection("Part001 shell")]
	[Trait("Needs", "WPF")]
	public class PortableHostTests
	{
		[Fact]
		public void TheShellCreatesTheHostWhichRegistersItsToolWindowsCommandTargetAndCppDriver()
		{
			using (var fixture = new ShellFixture())
			{
				var manager = fixture.Shell.Services.ToolWindowManager;
				Assert.Equal(new object[] { PortableVisualGDBDebugToolWindowType.GDBSession, PortableVisualGDBDebugToolWindowType.PeripheralRegisters, PortableVisualGDBToolWindowType.CombinedOutput, PortableVisualGDBToolWindowType.XSCTSession }, manager.RegisteredTypes.Cast<object>().ToArray());
				var target = Assert.IsType<PortableHost.DebugCommandTargetImpl>(Assert.Single(manager.SystematicNode.Targets));
				Assert.Equal(VisualCommandStatus.HiddenUnconditionally, target.CanShowToolWindow(PortableVisualGDBToolWindowType.XSCTSession));
				var bridge = (DebugHostBridge)fixture.Host.GetHost();
				bridge.ShowGdbSessionWindow(null);
				Assert.True(manager.IsOpen(PortableVisualGDBDebugToolWindowType.GDBSession));
				Assert.NotNull(bridge.Progress);
				var launch = new XSCTLaunchOptions();
				bridge.AttachSessionAsync(launch);
				Assert.Equal(VisualCommandStatus.Enabled, target.CanShowToolWindow(PortableVisualGDBToolWindowType.XSCTSession));
				Assert.Same(launch, manager.RunOpeningHandler<PortableVisualGDBToolWindowType, VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl>(PortableVisualGDBToolWindowType.XSCTSession, OpeningReason.UserActivation, null).AttachedSession);
				Assert.IsType<CppLanguageService>(fixture.Host.cppDriver);
				Assert.Same(fixture.Host, HostHelpers.CurrentHost);
				Assert.False(fixture.Host.HasLicense);
			}
		}

		[Fact]
		public void TheConfigureLogWritesToTheBuildLogAndReportsTheResult()
		{
			using (var fixture = new ShellFixture())
			{
				var project = fixture.OpenProject();
				var log = (IConfigurationLog)fixture.Host.GetHost().GetTextEditorFor(new RerunRequest(fixture.SettingsFile));
				log.WriteLine("configuring");
				using (var scope = log.BeginScope(new ZalmeZa.Commands.CommandLineAction { Command = "cmake" }, "cmake"))
					scope.WriteScopedLine("-- Configuring done");
				log.MarkFailed();
				log.Dispose();

				var session = fixture.Shell.Services.IDE.GetBuildManager().Sessions.GetAll().Single();
				var engine = (SimpleVGDBCMakeOperationController)session.GetSource();
				var lines = engine.Outputs.Single().Lines.Select(l => l.Text.Text).ToArray();
				Assert.Equal(3, lines.Length);
				Assert.Equal("configuring", lines[0]);
				Assert.StartsWith("cmake: cmake", lines[1]);
				Assert.Equal("-- Configuring done", lines[2]);
				Assert.Equal(false, session.Operations.Single().Succeeded);
				Assert.Equal(ToolWindowTypes.Errors, engine.VisibleOutputType);
				Assert.Same(session, fixture.Shell.Services.IDE.GetBuildManager().Sessions.Selected);
				Assert.Equal("reload", session.PostBuildLinks.Single().ID);
			}
		}

		class RerunRequest : IRerunActionDescriptor
		{
			public RerunRequest(string projectFile)
			{
				ProjectToBuild = projectFile;
			}

			public string ProjectToBuild { get; }
			public string ProjectFile => ProjectToBuild;
			public string SourceDirectory => Path.GetDirectoryName(ProjectToBuild);
		}
	}
}
