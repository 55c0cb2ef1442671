using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A source offset queued while the outline is built; SourceText.ApplyPositions hands its
/// coordinates to the setter.
/// </summary>
class PendingSourcePosition : ICounted
{
	readonly Action<SourceCoordinates> _Setter;

	public PendingSourcePosition(int position, Action<SourceCoordinates> setter)
	{
		Position = position;
		_Setter = setter;
	}

	public int Position { get; }

	public SourceCoordinates Caret
	{
		set { _Setter(value); }
	}
}
