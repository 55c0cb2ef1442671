/*
 * Tracks inline layout elements whose presenter is an IPresenterHost and shows each host's visual
 * as a child visual. SetWrapIndex drops every entry whose element was not laid out in the given
 * generation, removing its visual and detaching the element.
 */
using System.Collections.Generic;
using System.Windows.Media;

public class AttachedVisualHost : ChildVisualContainer, IInlineLayoutHost, LayoutDestination
{
	private List<AttachedEntry> _Entries = new List<AttachedEntry>();

	public AttachedVisualHost()
	{
	}

	bool IInlineLayoutHost.TryAttach(IInlineElementLayout element)
	{
		var host = element.Presenter as IPresenterHost;
		if (host == null)
			return false;

		// A null visual is still recorded so the element can be detached later.
		RenderOnceVisual visual = host.Context;
		_Entries.Add(new AttachedEntry(element, visual));
		if (visual != null)
			ChildVisuals.Add(host.Context);
		return true;
	}

	public void SetWrapIndex(int? generation)
	{
		// Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
		for (int i = _Entries.Count - 1; i >= 0; i--)
		{
			if (_Entries[i].Element.LastLayoutGeneration != generation)
			{
				if (_Entries[i].Visual != null)
					ChildVisuals.Remove(_Entries[i].Visual);
				_Entries[i].Element.DetachFromElement();
				_Entries.RemoveAt(i);
			}
		}
	}

	private struct AttachedEntry
	{
		public IInlineElementLayout Element;
		public Visual Visual;

		public AttachedEntry(IInlineElementLayout element, Visual visual)
		{
			Element = element;
			Visual = visual;
		}
	}
}
