/*
 * Supplies default key-handling answers: a space counts as a match in Match, any other character
 * is left undecided with null, and Matches reports false until overridden.
 */
using System.Windows;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

public class DefaultKeyHandler : IContentMatcher, ICharMatcher
{
	public virtual bool? Match(string text, int position, char character)
	{
		if (character == ' ')
		{
			return true;
		}
		
		return null;
	}
	
	public virtual bool Matches(KeyInputContext context)
	{
		return false;
	}
}
