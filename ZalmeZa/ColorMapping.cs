/*
 * Wraps any value as an IPresentable with default view options. Equality and hashing go through
 * the wrapped value, so two wraps of equal values compare equal; PresenterCache is a free slot
 * that takes no part in equality.
 */
using System;

public static class ColorMapping
{
	public static IPresentable Wrap<T1>(T1 value)
	{
		return new ColorMappedValue<T1>(value);
	}
	
	private class ColorMappedValue<T1> : IPresentable
	{
		private T1 value;
		private object presenterCache;
		
		public ColorMappedValue(T1 value)
		{
			this.value = value;
		}
		
		public ViewOptions Flags => ViewOptions.Default;
		
		public object RawValueForColorMapping => value;
		
		public object PresenterCache
		{
			get
			{
				return presenterCache;
			}
			set
			{
				presenterCache = value;
			}
		}
		
		public override bool Equals(object obj)
		{
			// Only another wrapper of the same T1 can be equal.
			return (obj as ColorMappedValue<T1>)?.value.Equals(value) == true;
		}
		
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
	}
}
