/*
 * Describes one remote step, either as a shell command string or as a script body held as raw
 * bytes; each ToString gives a log line, decoding the script as UTF-8.
 */
using System.Text;

public abstract class RemoteOperation
{
	public class CommandOperation : RemoteOperation
	{
		public readonly string Command;
		public CommandOperation(string cmd) { Command = cmd; }
		public override string ToString() { return "Running remote command: " + Command; }
	}
	public class ScriptOperation : RemoteOperation
	{
		public readonly byte[] ScriptBytes;
		public ScriptOperation(byte[] body) { ScriptBytes = body; }
		public override string ToString() { return "Running remote script\n" + Encoding.UTF8.GetString(ScriptBytes); }
	}
}
