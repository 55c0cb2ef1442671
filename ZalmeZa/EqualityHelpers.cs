/*
 * Compares two nodes or two presentable values with null handling: two nulls are equal, one null
 * is not, otherwise Matches or Equals decides.
 */
using System;
using Dravidor.ObjectSystem;

public static class EqualityHelpers
{
	public static bool AreEquivalent(IMatchableNode first, IMatchableNode second)
	{
		if (first == null || second == null)
		{
			return first == second;
		}
		
		return first.Matches(second);
	}
	
	public static bool AreValuesEqual(IPresentable first, IPresentable second)
	{
		if (first == null || second == null)
		{
			return first == second;
		}
		
		return first.Equals(second);
	}
}
