using System.Text;

/// <summary>
/// Makes a build output line plain text before it is parsed and shown: terminal escape sequences
/// (such as the colours of a compiler's messages) are dropped, and other control characters except
/// tabs become spaces.
/// </summary>
public static class LineSanitizer
{
	public static string Sanitize(string line)
	{
		if (line == null)
			return null;
		StringBuilder result = null;
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			if (c == '\t' || !char.IsControl(c))
			{
				result?.Append(c);
				continue;
			}
			if (result == null)
				result = new StringBuilder(line, 0, i, line.Length);
			if (c == '\x1b' && i + 1 < line.Length && line[i + 1] == '[')
			{
				// A CSI sequence ends with its first character in the range '@'..'~'.
				i += 2;
				while (i < line.Length && (line[i] < '@' || line[i] > '~'))
					i++;
			}
			else if (c != '\x1b')
				result.Append(' ');
		}
		return result?.ToString() ?? line;
	}
}
