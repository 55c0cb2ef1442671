/*
 * Ties VisualGDB settings into the host's settings store. It has two parts: a settings class whose
 * Save goes through the editable value it holds, and a loader that builds that class from a
 * tree-based chunk. Under a Visual Studio host, the loader reads and writes the settings through
 * the registry methods instead of the tree file. A small provider also builds the 16x16 icon pack
 * definition from a layout rule file and the install directory.
 */
namespace Dravidor.ProjectSystem.VisualGDB
{
    [Compiled(typeof(ManagedVisualGDBSettings.Loader))]
    [MeldeTia.Text.ObservableSettingsPage("VisualGDB", MeldeTia.Text.ObservableSettingsPageKind.AutoHide)]
    public class ManagedVisualGDBSettings : global::VisualGDB.VisualGDBSettings
    {
        /// <summary>
        /// Set by the loader when it creates the chunk. It stays null for instances built any other
        /// way, and Save then does nothing.
        /// </summary>
        public IEditableValue<ManagedVisualGDBSettings> Chunk { get; internal set; }

        public ManagedVisualGDBSettings() : base(false) { }

        public override void Save()
        {
            // Marking the chunk unsaved first makes the save-if-dirty call that follows write it,
            // even when no change was recorded through it.
            Chunk?.MarkUnsaved();
            Chunk?.TrySaveIfDirty();
        }

        public class Loader : MeldeTia.Settings.TreeBasedChunkLoader<ManagedVisualGDBSettings>
        {
            public Loader() : base("VisualGDBSettings.tree", "VisualGDB") { }

            /// <summary>
            /// Hands the editable value to the new instance, so that its Save can reach back into
            /// this chunk.
            /// </summary>
            protected override ManagedVisualGDBSettings CreateEmptyChunk(IEditableValue<ManagedVisualGDBSettings> dependencies)
                => new ManagedVisualGDBSettings { Chunk = dependencies };

            protected override void DoLoadChunk(string settingName, ManagedVisualGDBSettings target, MeldeTia.Settings.ReflectedSettingChunkWrapper frontEnd)
            {
                // Under Visual Studio the registry is the store and the base tree-file path is
                // skipped entirely. DoSaveChunk below makes the same choice, so load and save
                // agree.
                if (HostEnvironment.Kind == HostKind.VisualStudio)
                { target.DoLoadFromRegistry(); return; }
                base.DoLoadChunk(settingName, target, frontEnd);
            }
            protected override void DoSaveChunk(string settingName, ManagedVisualGDBSettings source, MeldeTia.Settings.ReflectedSettingChunkWrapper frontEnd)
            {
                if (HostEnvironment.Kind == HostKind.VisualStudio)
                { source.DoSaveToRegistry(); return; }
                base.DoSaveChunk(settingName, source, frontEnd);
            }
        }
    }
}

public class SmallIconsLayoutProvider : IIconPackSource
{
    /// <summary>
    /// The icon directory is the install directory plus Icons/16x16, and it ends with a slash.
    /// </summary>
    public RuleBasedIconPackDefinition GetSmallIconsLayout()
        => new RuleBasedIconPackDefinition(ResourceLocator.GetDataFile("Rules/Layout/SmallIcons.tree"),
            $"{ResourceLocator.GetInstallDirectory()}/Icons/16x16/");
}
