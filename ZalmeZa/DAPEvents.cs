/*
 * Event-argument types for process and command sessions, each nested under its base so handlers
 * switch on the subtype. ProcessEventArgs carry raw output bytes, exit codes, or a channel-only
 * notice that SubscribeOutput treats as the cue to flush that stream's pending text;
 * CommandEventArgs carry decoded text and exit codes.
 */
using System;

public class ProcessEventArgs : EventArgs
{
    public class OutputDataEventArgs : ProcessEventArgs
    {
        /// <summary>
        /// SubscribeOutput reads Array, Offset and Count from this segment, so only that slice is
        /// data.
        /// </summary>
        public readonly ByteSegment Data;
        public readonly OutputStreamKind Channel;

        public OutputDataEventArgs(ByteSegment data, OutputStreamKind channel)
        {
            Data = data;
            Channel = channel;
        }
    }

    public class ExitEventArgs : ProcessEventArgs
    {
        public int? ExitCode;

        public ExitEventArgs(int? exitCode)
        {
            ExitCode = exitCode;
        }
    }

    public class OutputTextEventArgs : ProcessEventArgs
    {
        public readonly OutputStreamKind Channel;

        public OutputTextEventArgs(OutputStreamKind channel)
        {
            Channel = channel;
        }
    }
}

public class CommandEventArgs : EventArgs
{
    public class CommandOutputEventArgs : CommandEventArgs
    {
        /// <summary>
        /// CaptureLines stores this text as received, from either channel.
        /// </summary>
        public readonly string Text;
        public readonly OutputStreamKind Channel;

        public CommandOutputEventArgs(string text, OutputStreamKind channel)
        {
            Text = text;
            Channel = channel;
        }
    }

    public class CommandExitEventArgs : CommandEventArgs
    {
        public int? ExitCode;

        public CommandExitEventArgs(int? exitCode)
        {
            ExitCode = exitCode;
        }
    }
}
