using System;
using System.IO;
using System.Text;
using MeldeTia.Settings;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class SettingsStoreTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-settings-" + Guid.NewGuid().ToString("N"));

		public SettingsStoreTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		public enum Theme
		{
			Light,
			Dark,
		}

		public struct Margins
		{
			public int Left, Right;
		}

		public class Profile
		{
			public int Speed;
		}

		[SerializableSettingsChunk("Editor/General")]
		public class EditorSettings
		{
			public int TabSize = 4;
			public string Font = "Mono";
			public bool ShowLineNumbers;
			public Theme Theme;
			public Margins Margin;
			[Expanded]
			public Profile Default = new Profile();
			[DictionarySetting]
			public System.Collections.Generic.Dictionary<string, Profile> Profiles = new System.Collections.Generic.Dictionary<string, Profile>();
		}

		[Fact]
		public void FileBackedSettingsSaveChunksAndReadThemBack()
		{
			string file = Path.Combine(root, "settings.txt");
			var settings = new FileBackedSettings(file, true);
			var chunk = settings.ProvideChunk<EditorSettings>();
			chunk.MarkUnsaved().TabSize = 8;
			chunk.Value.Theme = Theme.Dark;
			chunk.Value.Margin.Left = 7;
			chunk.Value.Default.Speed = 12;
			chunk.Value.Profiles["jtag"] = new Profile { Speed = 4000 };
			chunk.TrySaveIfDirty();

			var loaded = new FileBackedSettings(file, true).ProvideChunk<EditorSettings>();
			Assert.Equal(8, loaded.Value.TabSize);
			Assert.Equal(Theme.Dark, loaded.Value.Theme);
			Assert.Equal("Mono", loaded.Value.Font);
			Assert.Equal(7, loaded.Value.Margin.Left);
			Assert.Equal(12, loaded.Value.Default.Speed);
			Assert.Equal(4000, loaded.Value.Profiles["jtag"].Speed);

			loaded.MarkUnsaved().Font = "Fira Code";
			loaded.TrySaveIfDirty();
			var again = new FileBackedSettings(file, true).ProvideChunk<EditorSettings>().Value;
			Assert.Equal("Fira Code", again.Font);
			Assert.Equal(8, again.TabSize);
		}

		[Fact]
		public void SettingsTreeWritesIndentedTextAndResolvesLinks()
		{
			var tree = new SettingsTree();
			tree.SetValue("Colors/Base/Red", "#FF0000");
			tree.Root.RegisterElementRecursively("Colors/Error", SettingsTree.CreateElement("Colors/Base/Red", true), MeldeTia.VirtualFolder.ElementReplacementPolicy.Throw);
			tree.SetValue("Name", "a = b");
			string file = Path.Combine(root, "theme.txt");
			tree.SaveToFile(file, CaptureFlags.Enabled, "theme");

			Assert.Equal(new[] { "#theme", "Colors:", "\tBase:", "\t\tRed = #FF0000", "\tError => Colors/Base/Red", "Name = a = b" }, File.ReadAllLines(file));
			var loaded = SettingsTree.Load(file);
			Assert.Equal("#FF0000", new SettingsTree.SettingLinkResolver(loaded).Resolve("Colors/Error"));
			Assert.Equal("a = b", new SettingsTree.SettingLinkResolver(loaded).Resolve("Name"));

			var changed = SettingsTree.Load(file);
			changed.TransformValues(v => v == "a = b" ? "c" : v);
			var difference = changed.MergeWith(loaded);
			var text = new MemoryStream();
			difference.WriteTo(text);
			Assert.Equal("Name = c", Encoding.UTF8.GetString(text.ToArray()).Trim());

			File.WriteAllLines(file, new[] { "A:", "  x = 1", " y = 2" });
			Assert.Throws<ThemeParseException>(() => SettingsTree.Load(file));
			File.WriteAllLines(file, new[] { "A:", "\tB:", "C = 1" });
			Assert.Equal("1", new SettingsTree.SettingLinkResolver(SettingsTree.Load(file)).Resolve("C"));
		}

		public class Record
		{
			public string Name;
			public int[] Values;
		}

		[Fact]
		public void XmlHelperAndVersionedFilesRoundTrip()
		{
			string file = Path.Combine(root, "record.xml");
			XmlSerializationHelper.SaveFile(new Record { Name = "r", Values = new[] { 1, 2 } }, file);
			Assert.Equal(new[] { 1, 2 }, XmlSerializationHelper.LoadFile<Record>(file).Values);
			Assert.Equal("r", XmlSerializationHelper.FromXmlString<Record>(XmlSerializationHelper.ToXmlString(new Record { Name = "r" })).Name);

			IStreamProvider store = new VersionedFileStore(Path.Combine(root, "v", "data"));
			Assert.Null(store.OpenStream(7, SpinMode.None));
			// A failed earlier write left a longer temporary file behind.
			Directory.CreateDirectory(Path.Combine(root, "v"));
			File.WriteAllText(Path.Combine(root, "v", "data.007t"), "left by a failed write");
			foreach (var text in new[] { "first version", "second" })
			{
				store.Open(7);
				using (var writer = new StreamWriter(store.OpenStream(7, SpinMode.Spin)))
					writer.Write(text);
				store.Close(7);
				Assert.Equal(text, File.ReadAllText(Path.Combine(root, "v", "data.007")));
			}
			using (var reader = new StreamReader(store.OpenStream(7, SpinMode.None)))
				Assert.Equal("second", reader.ReadToEnd());
			Assert.True(File.Exists(Path.Combine(root, "v", "data.007")));
		}
	}
}
