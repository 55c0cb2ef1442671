/*
 * Describes one command line together with the target, working directory and environment it runs
 * under. It can write itself out as a batch or POSIX shell script, derive a variant with other
 * arguments, or become a CommandLineAction.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public struct ShellCommand
{
    public readonly string Command;
    public readonly string TargetId;
    public readonly string WorkingDirectory;
    public readonly ModifiedEnvirionment Environment;

    public ShellCommand(string command, DocumentPath workingDirectory, ModifiedEnvirionment environment = null)
        : this(command, workingDirectory.TargetID, workingDirectory.FullPath, environment)
    {
    }

    public ShellCommand(string command, string targetId, string workingDirectory, ModifiedEnvirionment environment = null)
    {
        Command = command;
        TargetId = targetId;
        WorkingDirectory = workingDirectory;
        Environment = environment;
    }

    public string Executable
    {
        get
        {
            // Executable is the first part SplitCommandLine yields, or null when it yields null or
            // nothing.
            List<string> parts = StringHelpers.SplitCommandLine(Command);
            if (parts == null)
                return null;
            return parts.FirstOrDefault();
        }
    }

    public DocumentPath Document => new DocumentPath(WorkingDirectory, TargetId, null);

    public void WriteScript(StreamWriter writer, bool windowsBatch)
    {
        string dir = WorkingDirectory;
        if (windowsBatch)
        {
            writer.WriteLine("@echo off");
            // Batch scripts get echo off and backslash paths; cd is written only for a nonempty
            // directory.
            dir = dir?.Replace('/', '\\');
        }

        if (!string.IsNullOrEmpty(dir))
            writer.WriteLine("cd \"" + dir + "\"");

        List<ModifiedEnvirionment.Record> records = Environment?.Records;
        if (records != null)
        {
            foreach (var record in records)
            {
                // Records without a name are skipped; batch writes set NAME=value unquoted, while
                // the shell form quotes the value in export.
                if (string.IsNullOrEmpty(record.VariableName))
                    continue;

                if (windowsBatch)
                    writer.WriteLine("set " + record.VariableName + "=" + record.Value);
                else
                    writer.WriteLine("export " + record.VariableName + "=\"" + record.Value + "\"");
            }
        }

        // The command comes last so it runs in that directory with those variables.
        writer.WriteLine(Command);
    }

    public override string ToString() => Command;

    public ShellCommand Clone() => (ShellCommand)MemberwiseClone();

    public ShellCommand WithArguments(string arguments, bool append)
    {
        // With append, "make" and "-j4" give "make -j4"; without it the arguments replace the
        // whole command.
        return new ShellCommand(append ? Command + " " + arguments : arguments, TargetId, WorkingDirectory, Environment);
    }

    public CommandLineAction ToAction()
    {
        string error;
        // Command stays null and the full line goes in Arguments; RemoteHost is parsed from
        // TargetId.
        return new CommandLineAction
        {
            Command = null,
            Arguments = Command,
            RemoteHost = RemoteHostSettings.TryParseURL(null, TargetId, out error),
            Environment = Environment?.ToCanonicalType(),
            WorkingDirectory = WorkingDirectory
        };
    }
}
