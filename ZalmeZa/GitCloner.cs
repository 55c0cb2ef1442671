/*
 * Builds a git clone command from a base ShellCommand and runs it through a scheduler, turning
 * output lines into progress fractions. CreateClone assembles the arguments and returns a
 * CloneOperation. Its Run passes the command, the handler and this cloner's progress parser to
 * CommandExtensions.RunCommand.
 */
using System;
using System.Text.RegularExpressions;

public class GitCloner
{
	readonly Regex ProgressRegex;
	readonly IScheduler Launcher;
	readonly ShellCommand CommandFactory;

	public GitCloner(IScheduler scheduler, ShellCommand commandFactory, string progressRegex = null)
	{
		ProgressRegex = new Regex(progressRegex ?? @":[ \t]+([0-9]+)%");
		Launcher = scheduler;
		CommandFactory = commandFactory;
	}

	/// <summary>
	/// With the default pattern, a line such as Receiving objects:  45% yields 0.45. A null line or
	/// one with no match gives unknown progress.
	/// </summary>
	ProgressInfo GetProgress(string str)
	{
		if (str == null)
			return ProgressInfo.FromPercent(null);
		var match = ProgressRegex.Match(str);
		if (match.Success)
			return ProgressInfo.FromPercent(int.Parse(match.Groups[1].Value) / 100.0);
		else
			return ProgressInfo.FromPercent(null);
	}

	/// <summary>
	/// Escapes inner quotes with a backslash and wraps the result in quotes. Null becomes an empty
	/// quoted string.
	/// </summary>
	static string QuoteArgument(string argument)
	{
		return "\"" + (argument ?? "").Replace("\"", "\\\"") + "\"";
	}

	/// <summary>
	/// Source repo, destination out, branch dev and recursive give clone "repo" "out" --progress -b
	/// "dev" --recursive.
	/// </summary>
	public CloneOperation CreateClone(string source, string destination, string branch = null, bool recursive = false)
	{
		string commandLine = "clone " + QuoteArgument(source) + " " + QuoteArgument(destination) + " --progress";
		if(!string.IsNullOrEmpty(branch))
			commandLine += " -b " + QuoteArgument(branch);
		if(recursive)
			commandLine += " --recursive";

		var factory = CommandFactory.WithArguments(commandLine, true);
		return new CloneOperation(this, factory, "Cloning " + source + "...");
	}

	public class CloneOperation
	{
		private GitCloner m_VCS;
		private ShellCommand m_Factory;

		public CloneOperation(GitCloner versionControlSystem, ShellCommand factory, string description)
		{
			m_VCS = versionControlSystem;
			m_Factory = factory;
		}

		public void Run(IPersistableEntry handler)
		{
			CommandExtensions.RunCommand(m_VCS.Launcher, m_Factory, handler, m_VCS.GetProgress, true, null);
		}
	}
}
