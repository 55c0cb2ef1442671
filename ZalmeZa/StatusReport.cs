/*
 * Describes the outcome of an operation as a summary, a severity kind and optional details,
 * possibly tied to an exception. The setters are protected, so only subclasses can change these
 * values after construction.
 */
using System;
using MeldeTia;

public class StatusReport
{
	public readonly Exception Exception;

	private string _Summary;
	private string _DetailLine;
	private SummaryKind _Kind;
	private SimpleNamedLog[] _NamedLogs;

	public string Summary
	{
		get { return _Summary; }
		protected set { _Summary = value; }
	}

	public string DetailLine
	{
		get { return _DetailLine; }
		protected set { _DetailLine = value; }
	}

	public SummaryKind Kind
	{
		get { return _Kind; }
		protected set { _Kind = value; }
	}

	public SimpleNamedLog[] NamedLogs
	{
		get { return _NamedLogs; }
		protected set { _NamedLogs = value; }
	}

	public StatusReport(Exception exception, string summary, SummaryKind kind)
	{
		Exception = exception;
		Summary = summary;
		Kind = kind;
	}

	public StatusReport(Exception exception)
		: this(exception, exception != null ? exception.Message : null, exception != null ? SummaryKind.Error : SummaryKind.Info)
	{
	}

	public enum SummaryKind
	{
		Info,
		Warning,
		Error,
	}
}
