/*
 * Turns raw build output lines into stored log lines and parsed messages. ProcessLine works under
 * one lock: optional filters may rewrite or drop a line or report progress, and the line is routed
 * to one of two OutputChannels in a ChannelPair belonging to its scope. DetectCommand then updates
 * the active command parser and scope. The channel's current parser either accepts the line or is
 * completed and replaced by the first output mapping whose source resolves a parser. StoreLine
 * builds the OutputLineData for the coordinator and turns plain Error, Info and Warning lines into
 * messages when no parser owns the channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.BuildLog;

/// <summary>Processes the output lines of a build and turns them into log lines and messages</summary>
public class BuildOutputSession : IDisposable
{
	private EventWaitHandle _completionEvent;
	private readonly IBuildCoordinator _coordinator;
	/// <summary>
	/// Only OutputChannel.CompleteChannel increments this, for completed messages of type Error;
	/// CompleteBuild treats any nonzero count as a failure.
	/// </summary>
	private int _errorCount;
	private string _outputRoot;
	private List<IReaderState> _lineFilters;
	/// <summary>
	/// Set once a filter has reported progress, so Dispose knows to send the final
	/// ReportProgress(null, -1, 0).
	/// </summary>
	private bool _progressReported;
	/// <summary>
	/// Passed by ref to every rule's ReadRegister, so a rule can update it and later lines see the
	/// change.
	/// </summary>
	protected ItemLabel configContext;
	private ICommandParser _activeParser;
	/// <summary>
	/// Size of the rule that produced _activeParser, or 0 when no parser is active; DetectCommand
	/// compares rule sizes against it.
	/// </summary>
	private int _activeRulePriority;
	private IBuildScope _activeScope;
	/// <summary>
	/// Created lazily for lines that have neither an explicit scope nor an active one.
	/// </summary>
	private ChannelPair _defaultChannels;
	private bool _isActive;
	protected readonly List<OutputMapping> outputMappings = new List<OutputMapping>();
	protected readonly List<IRegisterReader> buildRules = new List<IRegisterReader>();
	private readonly object _syncRoot = new object();

	public BuildOutputSession(IBuildCoordinator coordinator, EventWaitHandle completionEvent)
	{
		_completionEvent = completionEvent;
		_coordinator = coordinator;
	}

	public void AddOutputMapping(IPriorityResolver source)
	{
		outputMappings.Add(new OutputMapping(this, source));
		// Sorted ascending by Source.Priority; ProcessLine takes the first mapping that resolves a
		// parser, so lower values are tried first.
		outputMappings.Sort((a, b) => a.Source.Priority.CompareTo(b.Source.Priority));
	}

	public void AddBuildRule(IRegisterReader rule)
	{
		buildRules.Add(rule);
		// Sorted ascending by Size; DetectCommand visits every rule in one pass, so a larger rule
		// that accepts the line replaces a smaller one in that same pass.
		buildRules.Sort((a, b) => a.Size.CompareTo(b.Size));
	}

	public void AddLine(string line, OutputLineType type = OutputLineType.Raw, CommandLineAction action = null)
	{
		AddLine(line, type, null, action);
	}

	public void AddLineFilter(IReaderState filter)
	{
		if (_lineFilters == null)
			_lineFilters = new List<IReaderState>();
		_lineFilters.Add(filter);
	}

	public void AddCommandLine(string prefix, CommandLineAction action)
	{
		AddCommandLine(prefix, action, null);
	}

	public void AddCommandLine(string prefix, CommandLineAction action, IBuildScope scope)
	{
		// Example: prefix "Link" and CommandLine "ld a.o" give "Link: ld a.o"; a null or empty
		// prefix leaves the command line alone.
		string line = string.IsNullOrEmpty(prefix) ? action.CommandLine : prefix + ": " + action.CommandLine;
		AddLine(line, OutputLineType.Raw, scope, action);
	}

	public void AddLine(string line, OutputLineType type, IBuildScope scope, CommandLineAction action = null)
	{
		ProcessLine(line, type, scope, action, null);
	}

	public OutputLineData ProcessLine(string line, OutputLineType type, IBuildScope scope, CommandLineAction action = null, IPathResolver pathResolver = null)
	{
		// Filters, channel parsers and the active command state are shared across calls, so
		// concurrent calls are processed one at a time.
		lock (_syncRoot)
		{
			line = line.TrimEnd('\r', '\n');
			if (_lineFilters != null)
			{
				// Each filter may change both the line and options. A filter that sets the line to
				// null stops the chain.
				ViewOptions2 options = default(ViewOptions2);
				foreach (IReaderState filter in _lineFilters)
				{
					filter.Read(ref line, ref options);
					if (line == null)
						break;
				}
				if (options.IsVisible)
				{
					// Scale is mapped onto a total of 1000; for example, 0.25 is reported as 250
					// of 1000. A negative Scale reports nothing.
					if (options.Scale >= 0)
					{
						ReportProgress(options.Label ?? "Building...", (int)(options.Scale * 1000), 1000);
						_progressReported = true;
					}
					// An editable result or a dropped line returns an empty OutputLineData, and
					// nothing is stored.
					if (options.IsEditable || line == null)
						return default(OutputLineData);
				}
				if (line == null)
					return default(OutputLineData);
			}

			// An explicit scope wins over the scope created by the last detected command.
			IBuildScope effectiveScope = scope ?? _activeScope;
			// The ChannelPair is cached in the scope's Resource, so lines of the same scope keep
			// their parser state across calls. A Resource of any other type is replaced.
			ChannelPair channels = effectiveScope != null ? effectiveScope.Resource as ChannelPair : null;
			if (channels == null && effectiveScope != null)
				effectiveScope.Resource = channels = new ChannelPair(this);
			if (channels == null)
				channels = _defaultChannels ?? (_defaultChannels = new ChannelPair(this));

			// RawStderr and Error lines use the error channel and all others the output channel,
			// so the two streams keep separate parser sessions.
			OutputChannel channel = channels.SelectChannel(type);
			line = LineSanitizer.Sanitize(line);
			OnLineReceived(line);

			CommandLineAction detectedAction;
			// Runs before message parsing, so a command found on this line already affects
			// _activeParser and the scope used by later lines.
			DetectCommand(line, out detectedAction);

			BuildMessageSlot slot = default(BuildMessageSlot);
			MessageSpan span = default(MessageSpan);
			StyleFlags flags = StyleFlags.None;
			int lineCount = 0;

			// The parser already owning this channel gets the first chance at the line.
			if (channel.ActiveSession != null)
				flags = channel.ActiveSession.Parse(line, ref channel.Recorder, pathResolver ?? channel.Mapping, ref slot, out span, out lineCount);

			// A clear Underline bit means the current parser does not continue with this line: it
			// is completed with the reported lineCount, and a new parser is sought starting at
			// this line.
			if ((flags & StyleFlags.Underline) == 0)
			{
				if (channel.ActiveSession != null)
					channel.CompleteChannel(lineCount);

				foreach (OutputMapping mapping in outputMappings)
				{
					IParser parser = mapping.Source.Resolve(line, _activeParser);
					if (parser != null)
					{
						channel.ActiveSession = parser;
						channel.Mapping = mapping;
						// The pending message is created before the new parser sees the line. If
						// that parser also leaves Underline clear, the message is cancelled and
						// the channel is freed.
						channel.PendingMessage = _coordinator?.CreatePendingMessage(effectiveScope);
						break;
					}
				}

				if (channel.ActiveSession != null)
				{
					slot = default(BuildMessageSlot);
					flags = channel.ActiveSession.Parse(line, ref channel.Recorder, pathResolver ?? channel.Mapping, ref slot, out span, out lineCount);
					if ((flags & StyleFlags.Underline) == 0)
					{
						channel.ActiveSession = null;
						channel.PendingMessage?.Cancel();
					}
				}
				else
				{
					flags = StyleFlags.None;
					span = default(MessageSpan);
				}
			}

			// A span is kept only from a parse that set Underline.
			if ((flags & StyleFlags.Underline) == 0)
				span = default(MessageSpan);

			// Otherwise the raw line becomes a normal span, and Bold is cleared because no parsed
			// span exists.
			if (span.Text == null)
			{
				span = new MessageSpan(line, LogLineKind.Normal, default(SourceLocation));
				flags &= ~StyleFlags.Bold;
			}

			// An action passed in by the caller takes precedence over one found by DetectCommand.
			return StoreLine(type, flags, slot, span, action ?? detectedAction, effectiveScope, channel);
		}
	}

	protected virtual void ReportProgress(string text, int done, int total)
	{
	}

	public void SetOutputRoot(string root)
	{
		_outputRoot = root;
	}

	private void DetectCommand(string line, out CommandLineAction action)
	{
		action = null;
		// When the active parser reports Completed, the command ends: its scope is disposed and
		// the priority drops to 0, so any rule may start a new command on this same line.
		if (_activeParser?.Parse(line, out action) == ProfileKind.Completed)
		{
			_activeParser = null;
			_activeScope?.Dispose();
			_activeScope = null;
			_activeRulePriority = 0;
		}

		foreach (IRegisterReader rule in buildRules)
		{
			// While a parser is active, only strictly larger rules may take over. Example: with
			// active Size 2 and rules of Size 1, 2 and 3, only the Size 3 rule is consulted.
			if (_activeParser == null || rule.Size > _activeRulePriority)
			{
				ICommandParser parser = rule.ReadRegister(line, ref configContext);
				// A rule's parser is kept only if it accepts the very line that triggered it.
				if (parser != null && parser.Parse(line, out action) != ProfileKind.Accepted)
					parser = null;
				if (parser != null)
				{
					// The previous command's scope is disposed before the new one replaces it.
					_activeScope?.Dispose();
					_activeParser = parser;
					_activeScope = _coordinator?.CreateBuildScope(parser.LastDiagnostic);
					_activeRulePriority = rule.Size;
				}
			}
		}
	}

	private bool TryCreateMessage(string text, OutputLineType type, ref MessageSpan span, out BuildMessage2 message)
	{
		// Null, empty or whitespace-only text never yields a message.
		if (string.IsNullOrEmpty(text?.Trim()))
		{
			message = default(BuildMessage2);
			return false;
		}

		BuildMessage2 result = new BuildMessage2 { Message = text };
		switch (type)
		{
			case OutputLineType.Error:
				result.MessageType = ParsedBuildMessageType.Error;
				span = new MessageSpan(text, LogLineKind.Error, default(SourceLocation));
				break;
			case OutputLineType.Info:
				result.MessageType = ParsedBuildMessageType.Note;
				span = new MessageSpan(text, LogLineKind.Normal, default(SourceLocation));
				break;
			case OutputLineType.Warning:
				result.MessageType = ParsedBuildMessageType.Warning;
				span = new MessageSpan(text, LogLineKind.Warning, default(SourceLocation));
				break;
			// Raw, RawStderr and any other types yield no message and leave the span unchanged.
			default:
				message = default(BuildMessage2);
				return false;
		}

		message = result;
		return true;
	}

	private OutputLineData StoreLine(OutputLineType type, StyleFlags flags, BuildMessageSlot slot, MessageSpan span, CommandLineAction action, IBuildScope scope, OutputChannel channel)
	{
		OutputLineData data;
		BuildMessage2 message;
		// Plain lines become standalone messages only when no parser session owns the channel; the
		// message is completed immediately with a line count of 0.
		if (channel.ActiveSession == null && !string.IsNullOrEmpty(span.Text) && TryCreateMessage(span.Text, type, ref span, out message))
		{
			slot.Set(message.MessageType, span.Text, default(SourceLocation));
			IPendingMessage pending = _coordinator?.CreatePendingMessage(scope);
			data = new OutputLineData(span, pending, scope, null, slot, message);
			_coordinator?.StoreLogLine(data);
			if (pending != null)
				pending.Complete(message, 0);
		}
		else
		{
			BuildMessage2 parsed = default(BuildMessage2);
			// Overline with an active parser attaches a snapshot from Create(false) without ending
			// the session.
			if ((flags & StyleFlags.Overline) != 0 && channel.ActiveSession != null)
				parsed = channel.ActiveSession.Create(false);

			// Lines the parser continues with carry the channel's pending message; all other lines
			// carry the command action instead.
			if ((flags & StyleFlags.Underline) != 0)
				data = new OutputLineData(span, channel.PendingMessage, scope, null, slot, parsed);
			else
				data = new OutputLineData(span, null, scope, action, slot, parsed);

			_coordinator?.StoreLogLine(data);
			// Strikethrough ends the session right after this line is stored.
			if ((flags & StyleFlags.Strikethrough) != 0)
				channel.CompleteChannel(0);
		}
		return data;
	}

	protected virtual void OnLineReceived(string line)
	{
	}

	public bool IsActive
	{
		get { return _isActive; }
		protected set { _isActive = value; }
	}

	protected virtual string MapPath(string path, IPriorityResolver source)
	{
		// Plain concatenation after stripping leading slashes: root "C:/out/" and "/src/a.c" give
		// "C:/out/src/a.c". Without a root the result is null.
		if (_outputRoot != null)
			return _outputRoot + path.TrimStart('/');
		return null;
	}

	public EventWaitHandle GetCompletionHandle()
	{
		return _completionEvent;
	}

	public void ReportMessage(string text, OutputLineType type, IBuildScope scope = null)
	{
		// With no coordinator there is nowhere to store the message, so it is dropped.
		if (_coordinator == null)
			return;

		MessageSpan span = new MessageSpan(text, LogLineKind.Normal, default(SourceLocation));
		IBuildScope effectiveScope = scope ?? _activeScope;
		BuildMessage2 message;
		if (TryCreateMessage(text, type, ref span, out message))
		{
			IPendingMessage pending = _coordinator.CreatePendingMessage(effectiveScope);
			_coordinator.StoreLogLine(new OutputLineData(span, pending, effectiveScope, null, default(BuildMessageSlot), message));
			if (pending != null)
				pending.Complete(message, 0);
		}
		else
		{
			_coordinator.StoreLogLine(new OutputLineData(span, null, effectiveScope, null, default(BuildMessageSlot), default(BuildMessage2)));
		}
	}

	public void Dispose()
	{
		_defaultChannels?.Dispose();
		_activeScope?.Dispose();
		// Sends a final ReportProgress(null, -1, 0) only if progress was reported during the
		// session.
		if (_progressReported)
			ReportProgress(null, -1, 0);
	}

	public void CompleteBuild(VirtualProjectBuildType buildType, bool failed)
	{
		// Only the default channels are flushed here; ChannelPairs cached in scope Resources are
		// not touched.
		_defaultChannels?.FlushChannels();
		_coordinator?.OnBuildCompleted(buildType, failed || _errorCount > 0);
	}

	public IBuildScope CreateScope(string file, string message, string code, ProcessStartInfo startInfo)
	{
		// startInfo must be non-null; its file name, arguments and working directory become the
		// diagnostic's action.
		CompilerDiagnostic diagnostic = new CompilerDiagnostic
		{
			File = file,
			Message = message,
			Code = code,
			Action = new CommandLineAction
			{
				Command = startInfo.FileName,
				Arguments = startInfo.Arguments,
				WorkingDirectory = startInfo.WorkingDirectory
			}
		};
		return _coordinator?.CreateBuildScope(diagnostic);
	}

	protected class OutputMapping : IPathResolver
	{
		public readonly IPriorityResolver Source;
		private readonly BuildOutputSession _session;

		public OutputMapping(BuildOutputSession session, IPriorityResolver source)
		{
			_session = session;
			Source = source;
		}

		public DocumentPath ToDocumentPath(string path)
		{
			// Backslashes become forward slashes before normalizing, and the result goes to the
			// session's MapPath, which may return null.
			return new DocumentPath(_session.MapPath(PathHelper.Normalize(path.Replace('\\', '/')), Source), null, default(bool?));
		}
	}

	private class OutputChannel : IDisposable
	{
		public IParser ActiveSession;
		public IPendingMessage PendingMessage;
		public OutputMapping Mapping;
		private BuildOutputSession _session;
		public BuildMessageBase Recorder;

		public OutputChannel(BuildOutputSession session)
		{
			_session = session;
		}

		public void Dispose()
		{
			CompleteChannel(0);
		}

		/// <summary>
		/// Builds the final message from the parser. Empty text cancels the pending message;
		/// otherwise the message is completed, and Error messages raise the session's error count.
		/// The parser and pending message are cleared even when nothing was pending.
		/// </summary>
		public void CompleteChannel(int lineCount = 0)
		{
			if (ActiveSession != null && PendingMessage != null)
			{
				BuildMessage2 message = ActiveSession.Create(true);
				Recorder?.Reset(message);
				if (string.IsNullOrEmpty(message.Message))
					PendingMessage.Cancel();
				else
				{
					PendingMessage.Complete(message, lineCount);
					if (message.MessageType == ParsedBuildMessageType.Error)
						_session._errorCount++;
				}
			}
			PendingMessage = null;
			ActiveSession = null;
		}
	}

	private class ChannelPair : IDisposable
	{
		private readonly OutputChannel _outputChannel;
		private readonly OutputChannel _errorChannel;

		public ChannelPair(BuildOutputSession session)
		{
			_outputChannel = new OutputChannel(session);
			_errorChannel = new OutputChannel(session);
		}

		public void Dispose()
		{
			_outputChannel?.Dispose();
			_errorChannel?.Dispose();
		}

		public OutputChannel SelectChannel(OutputLineType type)
		{
			// This choice is what keeps the two streams' multi-line parsers apart.
			if (type == OutputLineType.RawStderr || type == OutputLineType.Error)
				return _errorChannel;
			return _outputChannel;
		}

		public void FlushChannels()
		{
			_outputChannel?.CompleteChannel(0);
			_errorChannel?.CompleteChannel(0);
		}
	}
}
