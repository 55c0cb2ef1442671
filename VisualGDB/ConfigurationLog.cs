using System;
using ZalmeZa.Commands;

/// <summary>
/// The log that a project's configure step writes to; disposing it ends the step.
/// </summary>
public interface IConfigurationLog : IRebuildWithAutoFixActionDescriptor, IDisposable
{
	IBuildMessageSource MessageSink { get; }
	void WriteLine(string Title, bool Final = false, CommandLineAction action = null);
	void ReportError(Exception ex, string description, bool createPendingMessage, BuildScope marker = null);
	void MarkFailed();
	void SetHeader(string header);
	IScopedBuildLog BeginScope(CommandLineAction action, string scopeGroupName = null);
}

/// <summary>
/// The lines of one command of a configure step.
/// </summary>
public interface IScopedBuildLog : IDisposable
{
	void WriteScopedLine(string line, bool modification = false);
}
