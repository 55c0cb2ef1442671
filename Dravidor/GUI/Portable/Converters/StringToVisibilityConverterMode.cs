/*
 * Names three modes for turning a string into visibility: normal, inverted, list.
 */
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.Converters
{
	public enum StringToVisibilityConverterMode
	{
		Normal, Inverted, List,
	}
}
