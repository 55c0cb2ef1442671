/*
 * Compares the starts of two lines through the cursor, using offset 0 and no anchor, and gives
 * null for a null cursor.
 */
using System;

public static class PositionMapperExtensions
{
	public static int? DistanceBetween(this IOutlineCursor cursor, IEditorLine start, IEditorLine end)
	{
		if (cursor == null)
			return null;
		return cursor.CompareTo(new TextPosition(start, null, 0), new TextPosition(end, null, 0));
	}
}
