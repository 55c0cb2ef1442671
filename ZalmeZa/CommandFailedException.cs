/*
 * Carries the failure of a command line action as an exception. The action, host settings,
 * captured output lines and exit code are fixed at construction. The message, details and summary
 * can be rewritten through UpdateDetails once the failure is reported. DisplayMessage gives a
 * one-line form, and BuildReport writes the action and its output between separators.
 */
using System;
using MeldeTia.Tools;
using ZalmeZa.Commands;

public class CommandFailedException : Exception
{
	public readonly RemoteHostSettings HostSettings;
	public readonly CommandLineAction Action;

	private string _errorMessage;

	public string ErrorMessage
	{
		get => _errorMessage;
		private set => _errorMessage = value;
	}

	private string _details;

	public string Details
	{
		get => _details;
		private set => _details = value;
	}

	public readonly string[] outputLines;
	public readonly int ExitCode;

	private bool _isReported;

	public bool IsReported
	{
		get => _isReported;
		private set => _isReported = value;
	}

	public string Summary;

	public void UpdateDetails(string summary, string errorMessage = null, string details = null)
	{
		// IsReported can only become true here, and nothing sets it back.
		IsReported = true;
		Summary = summary;
		// A null errorMessage keeps the message from the constructor or an earlier call, but a
		// null details always clears Details.
		ErrorMessage = errorMessage ?? ErrorMessage;
		Details = details;
	}

	public CommandFailedException(CommandLineAction action, RemoteHostSettings hostSettings, string message, string[] lines, int exitCode) : base(message)
	{
		Action = action;
		HostSettings = hostSettings;
		ErrorMessage = message;
		outputLines = lines;
		ExitCode = exitCode;
	}

	public virtual string DisplayMessage
	{
		get => $"{PathHelper.ShortenAndQuote(Action?.Command)} exited with code {ExitCode}";
	}

	public virtual string BuildReport()
	{
		var sb = new System.Text.StringBuilder();
		sb.AppendLine(Action?.ToString() ?? "(no details)");
		sb.AppendLine("--------------------------");

		foreach (var line in outputLines.EnsureNotNull())
			sb.AppendLine(line);

		sb.AppendLine("--------------------------");
		sb.AppendLine("Command exited with code " + ExitCode);

		return sb.ToString();
	}
}
