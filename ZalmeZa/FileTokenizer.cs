/*
 * Splits a file's text into tokens separated by whitespace or stray backslashes; a double-quoted
 * run becomes one token without its quotes. Escapes are undone afterwards, and as an iterator it
 * reads the file only on first enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public static class FileTokenizer
{
	public static IEnumerable<string> ReadTokens(string path)
	{
		var text = File.ReadAllText(path);
		for(int i = 0; i < text.Length; )
		{
			while(i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == '\\'))
				i++;

			if(i >= text.Length)
				break;

			bool hasSpaces = false;
			bool hasHashes = false;
			bool hasDollars = false;

			var startIndex = i;
			if(text[i] == '\"')
			{
				startIndex = ++i;
				while(i < text.Length && text[i] != '\"')
					i++;
			}
			else
			{
				int prevCnt = 0;
				while(i < text.Length)
				{
					if(char.IsWhiteSpace(text[i]))
					{
						// A tab or newline always ends the token; a space ends it unless an odd
						// number of backslashes precedes it, so "a\ b" stays one token, "a b".
						if(text[i] != ' ' || prevCnt % 2 != 1)
							break;
						hasSpaces = true;
					}
					else if(text[i] == '#')
						hasHashes = true;
					else if(text[i] == '$')
						hasDollars = true;

					if(text[i] == '\\')
						prevCnt++;
					else
						prevCnt = 0;
					i++;
				}
			}

			var substr = text.Substring(startIndex, i - startIndex);

			if (hasSpaces)
				substr = substr.Replace("\\ ", " ");
			if (hasHashes)
				substr = substr.Replace("\\#", "#");
			if (hasDollars)
				substr = substr.Replace("$$", "$");
			// Drops a backslash at index 1 before a colon, so "C\:x" becomes "C:x".
			if (substr.Length > 3 && substr[1] == '\\' && substr[2] == ':')
				substr = substr.Remove(1,1);
			yield return substr;

			if(i < text.Length && text[i] == '\"')
				i++;
		}
	}
}
