/*
 * Shows an AdvancedBuildLog in an editor view. Each Updated event re-syncs the log into document
 * lines. Line records, scrollbar highlight blocks and message navigation are forwarded to the log.
 */
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Editor.Interfaces;

public class BuildLogView : EditorViewBase
{
	readonly AdvancedBuildLog _BuildLog;
	/// <summary>
	/// Passed by ref to every SynchronizeToDocument call and handed to GetLineRecord, so lookups
	/// use the same sync state.
	/// </summary>
	AdvancedBuildLog.DocumentSyncContext _SyncContext;

	public BuildLogView(ICommandSource source, IEnumValueHandler<Capability> undoHistory, AdvancedBuildLog buildLog)
		: base(source, undoHistory)
	{
		_BuildLog = buildLog;
		buildLog.Updated += OnBuildLogUpdated;
	}

	protected override void RebuildLines()
	{
		// With no Scroll attached the update is skipped; setting Scroll later calls RebuildLines
		// and catches up.
		if (Scroll == null)
			return;
		var generatedLines = _BuildLog.SynchronizeToDocument(ref _SyncContext, null);
		ReplaceLines(generatedLines.TrimLimit, generatedLines.Lines.Select(q => q.Content.Text));
	}

	public override LineRecord GetLineRecord(int line)
	{
		return _BuildLog.GetLineRecord(line, _SyncContext);
	}
	public override IEnumerable<EnumRange<ScrollBarTagType>> GetHighlightBlocks2()
	{
		return _BuildLog.ComputeMessageHighlightBlocks();
	}
	public override int LocateNextMessage(NavigationDirection direction, int line)
	{
		return _BuildLog.LocateNextMessage(direction, line);
	}
	public override int LocateSpecificMessage(IAttachableMessage message)
	{
		return _BuildLog.LocateSpecificMessage(message);
	}

	void OnBuildLogUpdated(object sender, System.EventArgs e)
	{
		RebuildLines();
	}
}
