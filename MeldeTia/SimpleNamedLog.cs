/*
 * Keeps text lines in memory in the order they were appended, under a settable title, and hands
 * them out by appending to a caller's list or as a new array.
 */
using System.Collections.Generic;
using MeldeTia;

namespace MeldeTia
{
	public class SimpleNamedLog
	{
		public string Title { get; set; }
		List<string> _Lines = new List<string>();

		public void Export(List<string> lines)
		{
			lines.AddRange(_Lines);
		}

		public void AppendLine(string line)
		{
			_Lines.Add(line);
		}

		public string[] ToArray()
		{
			return _Lines.ToArray();
		}
	}
}
