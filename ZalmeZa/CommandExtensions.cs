/*
 * Helpers that run commands and turn their raw output into lines. SubscribeOutput decodes stdout
 * and stderr bytes separately and hands each line to a callback. RunCommand uses it to log every
 * line, keep the last parsed percentage and report progress, then blocks until the channel
 * finishes and throws on cancellation or a nonzero Count. CaptureLines instead gathers the text
 * events of a runner session into an array.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

public static class CommandExtensions
{
    /// <summary>
    /// Calls Skip only when MoveNext returns false; RunCommand registers this method with the
    /// session.
    /// </summary>
    public static void KillIfRunning(this IStreamChannel channel)
    {
        if (!channel.MoveNext())
            channel.Skip();
    }

    public static void SubscribeOutput(this IStreamChannel channel, Action<OutputStreamKind, string> lineHandler)
    {
        // One buffer per stream, so a partial stdout line is never joined to stderr bytes; any
        // kind other than Stdout goes to the stderr buffer.
        var stderrDecoder = new LineBuffer();
        var stdoutDecoder = new LineBuffer();

        channel.DataReceived += (sender, e) =>
        {
            if (e is ProcessEventArgs.OutputDataEventArgs data)
            {
                var decoder = data.Channel == OutputStreamKind.Stdout ? stdoutDecoder : stderrDecoder;
                foreach (var line in decoder.Append(data.Data.Array, data.Data.Offset, data.Data.Count))
                    lineHandler(data.Channel, line);
            }

            if (e is ProcessEventArgs.OutputTextEventArgs done)
            {
                var decoder = done.Channel == OutputStreamKind.Stdout ? stdoutDecoder : stderrDecoder;
                // An OutputTextEventArgs for a stream hands over whatever that buffer still holds,
                // once, and only if it is nonempty.
                string rest = decoder.PendingText;
                if (!string.IsNullOrEmpty(rest))
                    lineHandler(done.Channel, rest);
            }
        };
    }

    public static void RunCommand(this IScheduler scheduler, CommandLineAction action, IPersistableEntry session, Func<string, ProgressInfo> progressParser = null, bool echoOutput = false, Action<OutputStreamKind, string> externalLineHandler = null)
    {
        scheduler.RunCommand(action.ToPortableProcessRequest(null), session, progressParser, echoOutput, externalLineHandler);
    }

    public static void RunCommand(this IScheduler scheduler, ShellCommand command, IPersistableEntry session, Func<string, ProgressInfo> progressParser = null, bool echoOutput = false, Action<OutputStreamKind, string> externalLineHandler = null)
    {
        // Last percentage any parser result carried; lines without one keep reporting it, and -1
        // is reported until the first one arrives.
        double? progress = null;
        session.Kind?.AppendLog(command.Command, RetryMode.Never);

        IStreamChannel channel = scheduler.Schedule(command, NodeFlags.ReadOnly);
        session.Subscribe(channel.KillIfRunning, false);

        channel.SubscribeOutput((kind, line) =>
        {
            if (line == null)
                return;

            // Stderr lines, and every line when echoOutput is set, are logged with
            // RetryMode.Never; plain stdout lines get RetryMode.Always.
            RetryMode mode = (kind != OutputStreamKind.Stdout || echoOutput) ? RetryMode.Never : RetryMode.Always;
            ProgressExtensions.ReportDebugLine2(session, line, mode);

            ProgressInfo info = progressParser?.Invoke(line) ?? default(ProgressInfo);
            if (info.Percent.HasValue)
                progress = info.Percent.Value;

            externalLineHandler?.Invoke(kind, line);
            // With no parser, info is default, so Percent and Message are null: the line "Building
            // x  " reports -1 with "Building x", cut to 80 characters by TruncateWithEllipsis.
            ProgressExtensions.ReportProgressRatio(session, progress.GetValueOrDefault(-1), info.Message ?? StringHelpers.TruncateWithEllipsis(line.TrimEnd(), 80));
        });

        channel.Reset();
        // A false result from TryRead(-1) becomes OperationCanceledException; after that, a
        // nonzero Count is put in the message as the exit code.
        if (!channel.TryRead(-1))
            throw new OperationCanceledException();

        if (channel.Count != 0)
            throw new Exception("Command exited with code " + channel.Count);
    }

    public static string[] CaptureLines(this ICommandRunner2 runner, CommandLineAction action, SingleOption errorMode, int timeout = -1)
    {
        using (ICommandRunner session = runner.StartSession(action, LayoutFlags2.None))
        {
            var lines = new List<string>();
            session.Finished += (sender, e) =>
            {
                // Standard output and standard error report from their own threads.
                if (e is CommandEventArgs.CommandOutputEventArgs output)
                    lock (lines)
                        lines.Add(output.Text);
            };

            session.Reset();
            if (!session.TryRead(timeout))
                session.Skip();

            // On failure only SingleOption.Throw is accepted: it throws CommandFailedException
            // with the lines captured so far and Count, and any other mode ends in
            // ArgumentException.
            if (session.Count != 0)
            {
                if (errorMode == SingleOption.Throw)
                    throw new CommandFailedException(action, runner.HostSettings, "Command failed", lines.ToArray(), session.Count);

                throw new ArgumentException("Invalid error handling mode");
            }

            return lines.ToArray();
        }
    }
}
