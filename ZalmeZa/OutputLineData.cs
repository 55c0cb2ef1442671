/*
 * Immutable value that bundles one output line with its optional pending message, build scope,
 * command action, slot options and parsed record; AppendTextLine builds one with null message and
 * scope and hands it to StoreLogLine.
 */
using ZalmeZa.Commands;

/// <summary>
/// Describes a single output line together with its associated message and scope.
/// </summary>
public struct OutputLineData
{
    public readonly MessageSpan Text;
    public readonly IPendingMessage Message;
    public readonly IBuildScope Scope;
    public readonly CommandLineAction Action;
    public readonly BuildMessageSlot Options;
    public readonly BuildMessage2 Record;

    /// <summary>
    /// Parameters after scope are optional, so a call with only text, message and scope leaves
    /// Action null and Options and Record at their default values.
    /// </summary>
    public OutputLineData(MessageSpan text, IPendingMessage message, IBuildScope scope, CommandLineAction action = null, BuildMessageSlot options = default(BuildMessageSlot), BuildMessage2 record = default(BuildMessage2))
    {
        Text = text;
        Message = message;
        Scope = scope;
        Action = action;
        Options = options;
        Record = record;
    }
}
