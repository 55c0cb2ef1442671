/*
 * Lists the other tool windows (combined output and XSCT session) as IDE-only commands, under an
 * icon group separate from the debug windows.
 */
namespace Dravidor.ProjectSystem.VisualGDB
{
    [MeldeTia.Settings.IconEnum("VisualGDB/Tool Windows/Other", 16, CustomLoaderType = typeof(SmallIconsLayoutProvider))]
    public enum PortableVisualGDBToolWindowType
    {
        [Dravidor.ObjectSystem.VisibleCommand("VisualGDB _Output", GlobalConditionMask = Dravidor.ObjectSystem.GlobalConditions.IDE)]
        CombinedOutput = 1,
        [Dravidor.ObjectSystem.VisibleCommand("_XSCT Session", GlobalConditionMask = Dravidor.ObjectSystem.GlobalConditions.IDE)]
        XSCTSession
    }
}
