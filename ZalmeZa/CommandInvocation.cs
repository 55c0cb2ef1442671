/*
 * Holds a plain copy of a parsed command: its name and its arguments with quoted flags, detached
 * from any tokens. A default instance has a null name, so HasName is false.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

public struct CommandInvocation
{
    public readonly string Name;
    public readonly CommandArgument[] Arguments;

    public bool HasName => Name != null;

    public CommandInvocation(string name, CommandArgument[] arguments)
    {
        Name = name;
        Arguments = arguments;
    }

    public bool NameEquals(string name)
    {
        // Uses an ordinal comparison that ignores case, as CMake command names do.
        return string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString()
    {
        // Null Arguments prints as empty parentheses.
        return $"{Name}({string.Join(" ", Arguments?.ArraySelect(q => q.ToString()) ?? new string[0])})";

    }

    public struct CommandArgument
    {
        public readonly string Text;
        public readonly bool IsQuoted;

        public CommandArgument(string text, bool isQuoted)
        {
            Text = text;
            IsQuoted = isQuoted;
        }

        public override string ToString()
		{
			// Example: a quoted argument with text a b prints as "a b".
			return IsQuoted ? $"\"{Text}\"" : Text;
        }
    }
}
