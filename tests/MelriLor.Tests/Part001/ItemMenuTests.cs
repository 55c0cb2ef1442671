using System.IO;
using System.Linq;
using Dravidor.IDE.Interfaces.ProjectSystem;
using VisualGDB.GUI.Portable.Common;
using Xunit;

namespace MelriLor.Tests.Part001
{
	[Collection("Part001 shell")]
	[Trait("Needs", "WPF")]
	public class ItemMenuTests
	{
		[Fact]
		public void ItemCommandsAddRenameAndDeleteAndThePropertiesEditorStoresASetting()
		{
			using (var fixture = new ShellFixture())
			{
				var project = fixture.OpenProject();
				var root = (ProjectNode)project.Node;
				var rootAdapter = (ProjectItemAdapter)root.ItemAdapter;
				IContextMenuItem[] menu = null;
				rootAdapter.ProvideChildren(ref menu);
				var projectItem = Assert.Single(menu);
				Assert.Equal("Project Item", projectItem.Label);
				Assert.Equal(new[] { "New Item...", "New Folder" }, projectItem.Children.Single().Children.Select(c => c.Label).ToArray());

				var target = (ProjectItemAdapter.TargetImpl)rootAdapter.PhysicalItem;
				Assert.Equal(AddItemStatus.Disabled, target.CanAddtem(AddableItemKind.ExistingFile));
				target.AddItem(null, AddableItemKind.NewFolder);
				Assert.True(Directory.Exists(Path.Combine(fixture.ProjectDirectory, "New Folder")));
				Assert.Equal(new[] { "New Folder", "CMakeLists.txt", "main.c" }, root.Children.Select(c => c.Name).ToArray());

				var main = root.FindChild(new[] { "main.c" }, 0);
				var mainItem = ((ProjectItemAdapter)main.ItemAdapter).PhysicalItem;
				Assert.Equal(Path.Combine(fixture.ProjectDirectory, "app.c"), mainItem.Rename("app.c").FullPath);
				Assert.True(File.Exists(Path.Combine(fixture.ProjectDirectory, "app.c")));
				Assert.Same(main, root.FindChild(new[] { "app.c" }, 0));
				mainItem.DeleteWithoutConfirmation(ItemDeleteMode.DeleteFromDisk);
				Assert.False(File.Exists(Path.Combine(fixture.ProjectDirectory, "app.c")));
				Assert.Null(root.FindChild(new[] { "app.c" }, 0));

				target.ShowProperties(null);
				var properties = (ProjectPropertiesPresenter)fixture.Shell.Services.OpenEditors.Single();
				var model = ((DockedProjectPropertiesWrapper)properties.EmbeddedPresenter).Model.InnerModel;
				model.Root.Find("Build/BinaryDirectory").Edit("out/$(ConfigurationName)");
				Assert.True(properties.IsUnsaved);
				properties.Save();
				Assert.False(properties.IsUnsaved);
				Assert.Contains("<BinaryDirectory>out/$(ConfigurationName)</BinaryDirectory>", File.ReadAllText(fixture.SettingsFile));
			}
		}
	}
}
