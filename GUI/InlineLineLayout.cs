/*
 * Value types for placing a logical line and its wrapped sub-lines in pixels: per-sub-line end
 * values for a wrapped line, and an x offset plus a sub-line index whose top comes from a uniform
 * line height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MeldeTia.Tools;

public struct WrappedLineInfo
{
	private readonly int _singleLineHeight;
	private readonly int[] _runs;

	public int SubLineCount { get { return _runs != null ? _runs.Length : 1; } }

	public int GetSubLineEnd(int subLine)
	{
		if (_runs == null)
			return _singleLineHeight;
		return DataExtensions.TryGet2(_runs, subLine) ?? _singleLineHeight;
	}

	/// <summary>
	/// With runs, the array is the runs followed by singleLineHeight, and the first run becomes the
	/// fallback: runs [40,55] with 30 give [40,55,30], three sub-lines, and GetSubLineEnd(1) = 55.
	/// An empty non-null list throws at runs[0].
	/// </summary>
	public WrappedLineInfo(int singleLineHeight, List<int> runs)
	{
		_runs = null;
		if(runs == null)
		{
			_singleLineHeight = singleLineHeight;
			return;
		}

		_singleLineHeight = runs[0];
		_runs = new int[runs.Count + 1];
		for(int i = 0; i < runs.Count; i++)
			_runs[i] = runs[i];
		_runs[runs.Count] = singleLineHeight;
	}

	public override string ToString()
	{
		return string.Format("(#{0}) sub-lines", SubLineCount);
	}
}

public struct LinePosition
{
	public double X;
	public int LineIndex;
	public int LineHeight;

	/// <summary>
	/// Math.Round rounds halves to even, so 2.5 gives 2.
	/// </summary>
	public int RoundedX { get { return(int)Math.Round(X); } }

	public Vector PixelOffset { get { return new Vector(X, Top); } }

	/// <summary>
	/// Assumes every sub-line has the same height: index 2 at height 18 starts at 36.
	/// </summary>
	public int Top { get { return LineIndex * LineHeight; } }

	public LinePosition(double x, int lineIndex, int lineHeight)
	{
		X = x;
		LineIndex = lineIndex;
		LineHeight = lineHeight;
	}

	public LinePosition Shift(int horizontalOffsetInPixels)
	{
		return new LinePosition(X + horizontalOffsetInPixels, LineIndex, LineHeight);
	}
}
