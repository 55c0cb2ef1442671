/*
 * ListPanelBase keeps appended items in a list and turns only the items not yet shown into
 * document lines. No lines carry highlights or message navigation. SimpleLogPanel supplies the
 * text and record for each LogLine.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Interfaces;

public abstract class ListPanelBase<T> : EditorViewBase
{
	/// <summary>
	/// Counts the items already passed to ReplaceLines; it only grows.
	/// </summary>
	int _ProcessedCount;
	protected abstract string GetLineText(T item);
	protected abstract LineRecord GetLineRecord(T item);
	protected readonly List<T> items = new List<T>();

	public ListPanelBase(ICommandSource source, IEnumValueHandler<Capability> undoHistory)
		: base(source, undoHistory)
	{
	}

	public override IEnumerable<EnumRange<ScrollBarTagType>> GetHighlightBlocks2()
	{
		return new EnumRange<ScrollBarTagType>[0];
	}
	public override LineRecord GetLineRecord(int line)
	{
		return GetLineRecord(DataExtensions.TryGet<T>(items, line));
	}
	public override int LocateNextMessage(NavigationDirection direction, int line)
	{
		return -1;
	}
	public override int LocateSpecificMessage(IAttachableMessage message)
	{
		return -1;
	}
	public void Append(IEnumerable<T> records)
	{
		items.AddRange(records);
		// Items appended before a Scroll is attached are only stored; attaching one runs
		// RebuildLines and shows them all.
		if (Scroll != null)
			RebuildLines();
	}
	protected override void RebuildLines()
	{
		if (_ProcessedCount < items.Count)
		{
			T[] newItems = DataExtensions.Slice<T>(items, _ProcessedCount, items.Count - _ProcessedCount);
			ReplaceLines(_ProcessedCount, newItems.Select(q => GetLineText(q)));
			_ProcessedCount = items.Count;
		}
	}
}

public class SimpleLogPanel : ListPanelBase<LogLine>
{
	public SimpleLogPanel(ICommandSource source, IEnumValueHandler<Capability> undoHistory)
		: base(source, undoHistory)
	{
	}

	protected override LineRecord GetLineRecord(LogLine line)
	{
		return line.ToLine();
	}

	protected override string GetLineText(LogLine line)
	{
		return line.Text;
	}
}
