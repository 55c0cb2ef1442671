/*
 * Pairs a command name with its JSON arguments, which request messages read back when building
 * their payload.
 */
using ZalmeZa.FileFormats;

public class CommandRequest
{
    public readonly string Command;
    private readonly JSONObject _arguments;

    public CommandRequest(string command, JSONObject arguments)
    {
        Command = command;
        _arguments = arguments;
    }

    public JSONObject GetArguments()
    {
        return _arguments;
    }
}
