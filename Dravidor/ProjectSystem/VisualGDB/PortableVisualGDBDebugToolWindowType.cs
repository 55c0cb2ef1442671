/*
 * Lists the debug tool windows (GDB session and peripheral registers) under one icon group, each
 * tagged as a command limited to the IDE condition.
 */
namespace Dravidor.ProjectSystem.VisualGDB
{
    [MeldeTia.Settings.IconEnum("VisualGDB/Tool Windows/Debug", 16, CustomLoaderType = typeof(SmallIconsLayoutProvider))]
    public enum PortableVisualGDBDebugToolWindowType
    {
        [Dravidor.ObjectSystem.VisibleCommand("_GDB Session", GlobalConditionMask = Dravidor.ObjectSystem.GlobalConditions.IDE)]
        GDBSession = 1,
        [Dravidor.ObjectSystem.VisibleCommand("_Peripheral Registers", GlobalConditionMask = Dravidor.ObjectSystem.GlobalConditions.IDE)]
        PeripheralRegisters,
    }
}
