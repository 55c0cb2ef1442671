using System;
using System.Windows.Media;

public interface ColorSourceBase
{
	/// <summary>
	/// Rises when colours change, letting callers discard cached brushes.
	/// </summary>
	int Generation { get; }
	/// <summary>
	/// Null when the token has no colour of its own.
	/// </summary>
	Color? GetTokenColor(object token);
}

public interface IThemeBrushSource : ColorSourceBase
{
	IEnumBrushMap<T1> GetBrushProvider<T1>() where T1 : System.Enum;
}

public interface IEnumBrushMap<T1> where T1 : System.Enum
{
	Brush GetBrush(T1 value);
}

public interface IEnumBrushEditor<T1> : IEnumBrushMap<T1> where T1 : System.Enum
{
	void SetColor(T1 value, Color color);
}

public interface IIndexedBrushSource
{
	Brush GetBrush2(int index);
}
