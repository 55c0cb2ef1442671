/*
 * Converts YesNoAsk to a nullable bool, with Ask mapped to null; any other value throws
 * ArgumentOutOfRangeException.
 */
using MeldeTia.Settings;

public static class YesNoAskExtensions
{
	public static bool? ToNullableBool(this YesNoAsk value)
	{
		switch (value)
		{
			case YesNoAsk.Ask:
				return null;
			case YesNoAsk.Yes:
				return true;
			case YesNoAsk.No:
				return false;
			default:
				throw new System.ArgumentOutOfRangeException("value", value, "Unexpected value: " + value);
		}
	}
}
