/*
 * Holds a fixed position and forwards every Caret assignment to the callback given at
 * construction, without storing the caret itself.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public class CoordinateSink : ICounted, ICaretSetter
{
	private Action<SourceCoordinates> _setter;
	private readonly int _position;

	public CoordinateSink(int position, Action<SourceCoordinates> setter)
	{
		_position = position;
		_setter = setter;
	}

	public int Position
	{
		get { return _position; }
	}

	public SourceCoordinates Caret
	{
		set { _setter(value); }
	}
}
